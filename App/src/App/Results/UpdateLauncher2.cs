/*
 * Checks a downloaded update package and starts a separate helper process to install it.
 * StartUpdateHelper first checks the package's SHA-256 hash, the mode, and the file name pattern,
 * in that order, throwing before anything is launched. It then packs the install details into an
 * anonymous object. This is serialized to JSON and Base64-encoded twice before being passed on the
 * command line. ResolveInstallDirectory supplies the main folder and rejects layouts it does not
 * recognize.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using App.Strings;

namespace App.Results
{
    internal static class UpdateLauncher2
    {
        /// <summary>
        /// The executable must sit in a folder named like one of the two modes, compared
        /// case-insensitively. It returns that folder's parent. For example, Root\&lt;mode
        /// folder&gt;\app.exe yields Root. Any other folder name, including a drive root, throws.
        /// </summary>
        internal static string ResolveInstallDirectory(string mainExePath)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(mainExePath));
            string directoryName = Path.GetFileName(directory);
            if (!string.Equals(directoryName, StringTable.StringAt13(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(directoryName, StringTable.StringAt216(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(StringTable.StringAt266());
            }

            return Path.GetDirectoryName(directory);
        }

        /// <summary>
        /// Adds no escaping. The only caller passes Base64 text, which has no characters that need
        /// quoting.
        /// </summary>
        internal static string QuoteArgument(string value)
        {
            return StringTable.StringAt267() + value + StringTable.StringAt268();
        }

        internal static void StartUpdateHelper(
            string mode,
            string sourcePackage,
            string expectedSha256,
            string[] restart)
        {
            string packageHash;
            using (var stream = File.OpenRead(sourcePackage))
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                // BitConverter.ToString gives uppercase hex pairs with separators. The Replace
                // rewrites these before the case-insensitive compare with the expected hash.
                packageHash = BitConverter.ToString(hash.ComputeHash(stream)).Replace(StringTable.StringAt17(), StringTable.StringAt23());
            }
            if (!string.Equals(packageHash, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(StringTable.StringAt269());
            }
            if (mode != StringTable.StringAt13() && mode != StringTable.StringAt216())
            {
                throw new ArgumentException(StringTable.StringAt270());
            }
            // The mode is placed unescaped into the pattern. Group 1 of the match becomes the
            // protocol value sent to the helper.
            Match artifactMatch = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(sourcePackage), StringTable.StringAt271() + mode + StringTable.StringAt272());
            if (!artifactMatch.Success)
            {
                throw new InvalidDataException(StringTable.StringAt273());
            }
            Process current = Process.GetCurrentProcess();
            string updaterPath = Assembly.GetExecutingAssembly().Location;
            // The process ID and start time are passed together, so the pair names this exact
            // process instance. A null restart list becomes an empty array so the JSON never holds
            // null there.
            var arguments = new
            {
                mode,
                sourcePackage = Path.GetFullPath(sourcePackage),
                sourceSha256 = packageHash,
                protocol = artifactMatch.Groups[1].Value,
                updaterPath,
                updaterSourceFolder = Path.GetDirectoryName(updaterPath),
                updaterMainFolder = ResolveInstallDirectory(updaterPath),
                parentProcessId = current.Id,
                parentStartUtcTicks = current.StartTime.ToUniversalTime().Ticks,
                restart = restart ?? new string[0],
                manifestPath = Path.Combine(Path.GetDirectoryName(sourcePackage), StringTable.StringAt274())
            };
            // JSON is encoded as UTF-8 and Base64, then quoted. That whole string is
            // Base64-encoded again from UTF-16LE bytes and appended after the fixed prefix.
            string encoded = QuoteArgument(Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(arguments))));
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringTable.StringAt275(), StringTable.StringAt276(), StringTable.StringAt277(), StringTable.StringAt278()),
                StringTable.StringAt279() + Convert.ToBase64String(Encoding.Unicode.GetBytes(encoded)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }
    }
}
