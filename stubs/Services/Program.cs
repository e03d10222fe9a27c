// Stand-in for the player's update service (and, in OnlineService.cs, its online service), for
// running and testing the player on this machine.
// It listens on 127.0.0.1 only, serves the update manifest for the installer file it is given
// (computing its SHA-256 and size itself, and server_utc from its clock) and serves that file at
// the manifest's installer_url. The names it serves under come from its App.config and match the
// player's string table.
// Usage: mono Services.exe <installer file> [version]
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Services
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var settings = ConfigurationManager.AppSettings;
            string baseUrl = settings["BaseUrl"], product = settings["Product"];
            var updates = new UpdateService(baseUrl + product, settings["ManifestPath"], settings["InstallerPath"], settings["Format"], settings["MediaType"],
                args[0], args.Length > 1 ? args[1] : settings["Version"]);
            var online = new OnlineService(baseUrl, settings);
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Listening on " + baseUrl);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    if (!updates.Serve(context) && !online.Serve(context)) Reply(context.Response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                }
                catch (Exception error) { Console.WriteLine(error); try { context.Response.StatusCode = 500; } catch { } }
                finally { context.Response.Close(); }
            }
        }

        internal static void Reply(HttpListenerResponse response, int status, string mediaType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = mediaType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
