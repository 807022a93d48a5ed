// Stand-in for the update server that launcher.json's public_url and ptr_url point at. It is not
// the real service: HTTPS on 127.0.0.1 with the certificate in server.pfx beside it, serving the
// routes Updates calls (status, session, manifest, patch/<sha256>.hdiff) for one channel. The feed
// is computed at start from a data folder: server.json (channel, endpoint, public_endpoint, notes,
// username, password, releases in order, an optional bootstrap {folder, target}) and one folder
// per release holding that release's files. A delta is the new file whole, the format that the
// stand-in hpatchz applies.
// Usage: mono UpdateServer.exe <data folder> <port>; it prints its URL and certificate SHA-256.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ReFragmentedLauncher.Stubs {
    sealed class UpdateServer : IDisposable {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        readonly TcpListener listener;
        readonly X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pfx"), "stand-in");
        readonly Dictionary<string, object> settings;
        readonly Dictionary<string, byte[]> deltas = new Dictionary<string, byte[]>();
        readonly HashSet<string> tokens = new HashSet<string>();
        readonly string version;
        /// <summary>
        /// The PatchFeed JSON that GET manifest answers with.
        /// </summary>
        internal string Manifest;

        internal UpdateServer(string data, int port) {
            settings = (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(data, "server.json")));
            var releases = new List<object>();
            var previous = new Dictionary<string, Dictionary<string, object>>();
            foreach (string name in ((object[])settings["releases"]).Cast<string>()) {
                var files = Files(Path.Combine(data, name));
                releases.Add(Release(name, files, previous, Path.Combine(data, name)));
                previous = files;
                version = name;
            }
            var feed = new Dictionary<string, object> { { "schema", 1 }, { "channel", settings["channel"] }, { "endpoint", settings["endpoint"] },
                { "public_endpoint", settings["public_endpoint"] }, { "notes", settings["notes"] }, { "releases", releases } };
            object bootstrap;
            if (settings.TryGetValue("bootstrap", out bootstrap)) {
                // The bootstrap's target is the named release, with its changes taken against the
                // Public files instead of the release before it.
                var seed = (Dictionary<string, object>)bootstrap;
                string target = (string)seed["target"];
                var publicFiles = Files(Path.Combine(data, (string)seed["folder"]));
                feed["bootstrap"] = new Dictionary<string, object> { { "files", publicFiles.Values.ToArray() },
                    { "target", Release(target, Files(Path.Combine(data, target)), publicFiles, Path.Combine(data, target)) } };
            }
            Manifest = Json.Serialize(feed);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        internal string Url { get { return "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"; } }
        internal string CertificateSha256 { get { return Sha256(certificate.GetRawCertData()); } }

        static string Sha256(byte[] bytes) {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        static Dictionary<string, Dictionary<string, object>> Files(string folder) {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal).ToDictionary(
                path => path.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                path => new Dictionary<string, object> { { "path", path.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/') },
                    { "sha256", Sha256(File.ReadAllBytes(path)) }, { "size", new FileInfo(path).Length } });
        }

        /// <summary>
        /// A change is listed for every path whose hash differs from the release before; "" stands
        /// for a file that is created or deleted. Each delta is kept under its own hash.
        /// </summary>
        Dictionary<string, object> Release(string name, Dictionary<string, Dictionary<string, object>> files,
            Dictionary<string, Dictionary<string, object>> before, string folder) {
            var changes = new List<object>();
            foreach (string path in before.Keys.Union(files.Keys)) {
                string old = before.ContainsKey(path) ? (string)before[path]["sha256"] : "";
                string now = files.ContainsKey(path) ? (string)files[path]["sha256"] : "";
                if (old == now) continue;
                var change = new Dictionary<string, object> { { "path", path }, { "before", old }, { "after", now }, { "delta", "" }, { "size", 0L }, { "delta_size", 0L } };
                if (now != "") {
                    byte[] delta = File.ReadAllBytes(Path.Combine(folder, path));
                    change["delta"] = Sha256(delta); change["size"] = files[path]["size"]; change["delta_size"] = (long)delta.Length;
                    deltas[(string)change["delta"]] = delta;
                }
                changes.Add(change);
            }
            return new Dictionary<string, object> { { "version", name }, { "files", files.Values.ToArray() }, { "changes", changes } };
        }

        void Accept() {
            try {
                while (true) {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            } catch (SocketException) { } catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client) {
            using (client)
            using (var stream = new SslStream(client.GetStream())) {
                try {
                    stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var head = new StringBuilder();
                    while (!head.ToString().EndsWith("\r\n\r\n")) {
                        int next = stream.ReadByte();
                        if (next < 0) return;
                        head.Append((char)next);
                    }
                    string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    string[] request = lines[0].Split(' ');
                    var headers = lines.Skip(1).Select(line => line.Split(new[] { ':' }, 2)).ToDictionary(pair => pair[0].Trim().ToLowerInvariant(), pair => pair[1].Trim());
                    string length, authorization;
                    var body = new byte[headers.TryGetValue("content-length", out length) ? int.Parse(length) : 0];
                    for (int read = 0, count; read < body.Length; read += count)
                        if ((count = stream.Read(body, read, body.Length - read)) == 0) return;
                    headers.TryGetValue("authorization", out authorization);
                    int status = 200;
                    byte[] answer = Answer(request[0], request[1].TrimStart('/'), authorization, Encoding.UTF8.GetString(body), ref status);
                    var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Not Found") +
                        "\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(response, 0, response.Length);
                    stream.Write(answer, 0, answer.Length);
                    stream.Flush();
                } catch (Exception) { } // A broken request or connection only closes that connection.
            }
        }

        byte[] Answer(string method, string route, string authorization, string body, ref int status) {
            if (method == "GET" && route == "status") return Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, string> { { "version", version } }));
            if (method == "POST" && route == "session") {
                var login = Json.Deserialize<Dictionary<string, string>>(body);
                string username, password;
                if (login.TryGetValue("username", out username) && login.TryGetValue("password", out password) &&
                    username == (string)settings["username"] && password == (string)settings["password"]) {
                    string token = Guid.NewGuid().ToString("N");
                    lock (tokens) tokens.Add(token);
                    return Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, string> { { "token", token } }));
                }
                status = 401;
                return new byte[0];
            }
            if (method == "GET" && route == "manifest") {
                // A PTR feed is served only to a session made by POST session.
                bool signedIn;
                lock (tokens) signedIn = authorization != null && authorization.StartsWith("Bearer ") && tokens.Contains(authorization.Substring(7));
                if ((string)settings["channel"] == "ptr" && !signedIn) { status = 401; return new byte[0]; }
                return Encoding.UTF8.GetBytes(Manifest);
            }
            byte[] delta;
            if (method == "GET" && route.StartsWith("patch/") && route.EndsWith(".hdiff") && deltas.TryGetValue(route.Substring(6, route.Length - 12), out delta)) return delta;
            status = 404;
            return new byte[0];
        }

        public void Dispose() { listener.Stop(); }

        static void Main(string[] args) {
            var server = new UpdateServer(args[0], int.Parse(args[1]));
            Console.WriteLine(server.Url);
            Console.WriteLine(server.CertificateSha256);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
