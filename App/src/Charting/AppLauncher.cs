/*
 * Registers assembly resolution before any other application code runs, then sets up Windows Forms
 * rendering, runs startup tasks and hands a main-form factory to an update launcher. A single
 * command-line argument is passed on as a full path to open; any other count opens nothing.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using App.Results;
using App.Strings;

namespace Charting
{
    internal static class AppLauncher
    {
        [STAThread]
        private static void Main(string[] args)
        {
            AssemblyResolver.Register();
            Start(args);
        }

        /// <summary>
        /// NoInlining keeps Start a separate method, so the types it references are resolved only
        /// after the resolver is registered in Main.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            StartupTasks.Run();
            string initial = args.Length == 1 ? Path.GetFullPath(args[0]) : null;
            using (UpdateLauncher launcher = new UpdateLauncher(StringTable.StringAt216(), () => new MainForm(initial),
                initial == null ? new string[0] : new[] { initial }, null, null))
                launcher.RunApplication();
        }
    }
}
