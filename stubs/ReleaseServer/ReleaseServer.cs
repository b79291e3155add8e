// Stand-in for the vendor's release server, which cannot be reached from here. It serves a folder
// laid out as <root>/<organizationId>/<productId>/windows/<arch>/<version>/, each version folder
// holding a package zip (*.zip) and an installation manager (*.exe):
//   GET /organizations/<org>/products/<product>/versions/latest/windows/<arch>?context=...
//       answers {version, installationManagerUrl, packageUrl} for the highest version present,
//       with URLs back to this server;
//   GET /files/<org>/<product>/windows/<arch>/<version>/<file> serves that file with its length.
// A missing organization, product, arch or file gives 404. Each request is written to the log.
// Start: mono ReleaseServer.exe <root folder> <port>   (listens on 127.0.0.1 only)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace RangerInstaller.Stubs
{
    public class ReleaseServer : IDisposable
    {
        private readonly string _root;
        private readonly string _baseUrl;
        private readonly TextWriter _log;
        private readonly HttpListener _listener = new HttpListener();

        [DataContract]
        private class LatestVersion
        {
            [DataMember(Name = "version")]
            public string Version;
            [DataMember(Name = "installationManagerUrl")]
            public string InstallationManagerUrl;
            [DataMember(Name = "packageUrl")]
            public string PackageUrl;
        }

        public ReleaseServer(string root, int port, TextWriter log)
        {
            _root = Path.GetFullPath(root);
            _baseUrl = $"http://127.0.0.1:{port}";
            _log = log;
            _listener.Prefixes.Add(_baseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using var server = new ReleaseServer(args[0], int.Parse(args[1]), Console.Out);
            Console.WriteLine($"Serving {args[0]} on http://127.0.0.1:{args[1]}/ - press Ctrl+C to stop");
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                lock (_log)
                    _log.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl);
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    lock (_log)
                        _log.WriteLine("error: " + e.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var segments = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (segments.Length == 8 && segments[0] == "organizations" && segments[2] == "products" &&
                segments[4] == "versions" && segments[5] == "latest" && segments[6] == "windows")
            {
                var archDir = Path.Combine(_root, segments[1], segments[3], "windows", segments[7]);
                var versionDir = Directory.Exists(archDir)
                    ? Directory.GetDirectories(archDir).OrderByDescending(d => new Version(Path.GetFileName(d))).FirstOrDefault()
                    : null;
                if (versionDir == null)
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                var filesUrl = _baseUrl + "/files/" + string.Join("/", segments[1], segments[3], "windows", segments[7], Path.GetFileName(versionDir)) + "/";
                var latest = new LatestVersion
                {
                    Version = Path.GetFileName(versionDir),
                    InstallationManagerUrl = filesUrl + Path.GetFileName(Directory.GetFiles(versionDir, "*.exe").Single()),
                    PackageUrl = filesUrl + Path.GetFileName(Directory.GetFiles(versionDir, "*.zip").Single())
                };
                context.Response.ContentType = "application/json";
                var json = new MemoryStream();
                new DataContractJsonSerializer(typeof(LatestVersion)).WriteObject(json, latest);
                context.Response.ContentLength64 = json.Length;
                json.WriteTo(context.Response.OutputStream);
                return;
            }

            var filePath = Path.GetFullPath(Path.Combine(new[] { _root }.Concat(segments.Skip(1)).ToArray()));
            if (segments.Length == 7 && segments[0] == "files" && filePath.StartsWith(_root + Path.DirectorySeparatorChar) &&
                File.Exists(filePath))
            {
                using var file = File.OpenRead(filePath);
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = file.Length;
                file.CopyTo(context.Response.OutputStream);
                return;
            }

            context.Response.StatusCode = 404;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
