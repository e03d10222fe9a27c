// Stand-in update service: serves the update manifest for the installer file it is given and the
// file itself at the manifest's installer_url.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Services
{
    internal sealed class UpdateService
    {
        private readonly string productUrl, manifestPath, installerPath, format, mediaType, installer, version;

        internal UpdateService(string productUrl, string manifestPath, string installerPath, string format, string mediaType, string installer, string version)
        {
            this.productUrl = productUrl; this.manifestPath = manifestPath; this.installerPath = installerPath;
            this.format = format; this.mediaType = mediaType; this.installer = installer; this.version = version;
        }

        internal bool Serve(HttpListenerContext context)
        {
            string url = context.Request.Url.GetLeftPart(UriPartial.Path);
            if (url == productUrl + manifestPath)
            {
                byte[] bytes = File.ReadAllBytes(installer);
                string sha256;
                using (var sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                var manifest = new
                {
                    format, product = productUrl.Substring(productUrl.LastIndexOf('/') + 1), version, installer_url = productUrl + installerPath,
                    sha256, size_bytes = bytes.LongLength, offline_grace_days = 7, server_utc = DateTime.UtcNow.ToString("o")
                };
                Program.Reply(context.Response, 200, mediaType, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest)));
                return true;
            }
            if (url == productUrl + installerPath)
            {
                Program.Reply(context.Response, 200, "application/octet-stream", File.ReadAllBytes(installer));
                return true;
            }
            return false;
        }
    }
}
