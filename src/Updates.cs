/*
 * Keeps a game client installation current from an HTTPS patch server and starts the game. Update
 * optionally signs in, then fetches and validates a manifest and finds the newest release the
 * installed files match. It rebuilds the latest release in a work folder by downloading and
 * applying binary deltas, then swaps the files into place under a journal so Recover can roll back
 * an interrupted run. Patch file paths go through Root, SafePath, InstalledPath and CheckLinks,
 * which confine names to a fixed allow-list and reject reparse points. Update and LaunchGame share
 * an exclusive lock file in the client folder, and the install state file written by Update is
 * read back by Installed, RestorePublicReceipt and PreparePlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;

namespace ReFragmentedLauncher {
    static class Updates {
        /// <summary>
        /// The 8 MiB JSON limit matches the byte cap that Text enforces on server responses.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer {MaxJsonLength = 8 * 1024 * 1024};
        /// <summary>
        /// Allow-list of every file a release may contain, using forward slashes. Lookups are exact
        /// and case-sensitive, so "legal.txt" is rejected. Validate also uses its length, 9
        /// entries, as the largest number of files or changes allowed in a release.
        /// </summary>
        static readonly string[] Allowed = {
            ".hack Re-fragment.exe",
            "Legal.txt",
            "vcruntime140.dll",
            "vcruntime140_1.dll",
            "msvcp140.dll",
            "msvcp140_1.dll",
            "msvcp140_2.dll",
            "Licenses/Cousine-OFL.txt",
            "Licenses/RobotoMono-OFL.txt"
        };
        /// <summary>
        /// True only for exactly 64 lowercase hex characters, the form Hash produces, so pins and
        /// manifest hashes can be compared to Hash output with plain string equality. Null or
        /// uppercase text gives false.
        /// </summary>
        internal static bool HashText(string text) { return text != null && text.Length == 64 && text.All(c => "0123456789abcdef".Contains(c)); }
        /// <summary>
        /// Returns the file's SHA-256 as lowercase hex: BitConverter yields "AB-CD-..." for the 32
        /// bytes, and removing dashes leaves 64 characters.
        /// </summary>
        internal static string Hash(string path) {
            using (var file = File.OpenRead(path))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Writes the text as UTF-8 without a byte order mark to a temporary file beside the
        /// target, flushes it to disk, then swaps it in. A reader therefore sees either the old or
        /// the new whole content. The finally block removes the temporary file if the swap did not
        /// consume it.
        /// </summary>
        internal static void Atomic(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits in the same folder so the swap stays on one volume.
            // CreateNew fails instead of overwriting if the name already exists.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(file, new UTF8Encoding(false))) { writer.Write(text); writer.Flush(); file.Flush(true); }
                // File.Replace needs an existing target and File.Move needs a missing one, so the
                // existence check picks the one that applies.
                if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Rejects any name not on the allow-list, converts '/' to the platform separator, and runs
        /// CheckLinks so the result lies under root with no reparse point on its path. Both
        /// installed folders and the work folder trees use it.
        /// </summary>
        internal static string SafePath(string root, string relative) {
            if (!Allowed.Contains(relative)) throw new IOException("Invalid patch file.");
            string path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            CheckLinks(root, path);
            return path;
        }
        /// <summary>
        /// True when the client is named Re-Fragment.exe or Re-Fragment PTR.exe (ignoring case) and
        /// sits in a folder named Data. For example, C:\Game\Data\Re-Fragment PTR.exe is packaged,
        /// has channel PTR and package root C:\Game.
        /// </summary>
        internal static bool Packaged(string client) {
            string name = Path.GetFileName(client);
            return string.Equals(Path.GetFileName(Root(client)), "Data", StringComparison.OrdinalIgnoreCase) && (string.Equals(name, "Re-Fragment.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Re-Fragment PTR.exe", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Any other file name, including a loose layout client, counts as Public.
        /// </summary>
        internal static string Channel(string client) { return string.Equals(Path.GetFileName(client), "Re-Fragment PTR.exe", StringComparison.OrdinalIgnoreCase) ? "PTR" : "Public"; }
        internal static string PackageRoot(string client) { return Packaged(client) ? Path.GetDirectoryName(Root(client)) : Root(client); }
        /// <summary>
        /// In the packaged layout each channel has its own settings folder, such as
        /// C:\Game\Settings\PTR\settings.xml. A loose client keeps Settings\settings.xml beside
        /// itself.
        /// </summary>
        internal static string PreferencesPath(string client) { return Packaged(client) ? Path.Combine(PackageRoot(client), "Settings", Channel(client), "settings.xml") : Path.Combine(Root(client), "Settings", "settings.xml"); }
        /// <summary>
        /// Both channels of a packaged layout share one connection.xml under the package root.
        /// </summary>
        internal static string ConnectionPath(string client) { return Path.Combine(PackageRoot(client), "Settings", "connection.xml"); }
        internal static string InstalledPath(string client, string relative) {
            // SafePath validates the name against the client folder first, even when the branches
            // below pick another location.
            string packageRoot = PackageRoot(client), path = SafePath(Root(client), relative);
            // The executable entry maps to the selected client whatever its file name. In the
            // packaged layout, Legal.txt moves up to the package root and licenses are flattened
            // into Licenses\Fonts.
            if (relative == ".hack Re-fragment.exe") path = Path.GetFullPath(client);
            else if (Packaged(client) && relative == "Legal.txt") path = Path.Combine(packageRoot, relative);
            else if (Packaged(client) && relative.StartsWith("Licenses/")) path = Path.Combine(packageRoot, "Licenses", "Fonts", Path.GetFileName(relative));
            // The final path is checked against the package root, which equals the client folder
            // in the loose layout.
            CheckLinks(packageRoot, path);
            return path;
        }
        static bool InstalledMatches(string client, PatchFile[] files) {
            // The first part requires each allow-listed file to exist exactly when the release
            // lists it, so extra or missing files fail. The second compares size before hash, so a
            // size mismatch skips hashing. An empty list matches only when no allow-listed file
            // exists.
            return Allowed.All(name => File.Exists(InstalledPath(client, name)) == files.Any(file => file.path == name)) && files.All(file => File.Exists(InstalledPath(client, file.path)) && new FileInfo(InstalledPath(client, file.path)).Length == file.size && Hash(InstalledPath(client, file.path)) == file.sha256);
        }
        internal static void CheckLinks(string root, string path) {
            // The prefix test appends a separator so that C:\Game2 is not treated as inside
            // C:\Game. The comparison ignores case.
            string full = Path.GetFullPath(path), ancestor = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (full != ancestor && !full.StartsWith(ancestor + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid patch path.");
            // Walks from the path up through every ancestor to the drive root, past root itself,
            // and fails on any existing entry marked as a reparse point, such as a symbolic link
            // or junction. GetDirectoryName returns null at the drive root, ending the loop.
            for (string current = full; current != null; current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked installation paths are unsupported.");
        }
        internal static string Root(string client) {
            // Nearly every method here calls Root, so an empty client path or a linked client
            // folder stops each entry point early.
            if (String.IsNullOrEmpty(client)) throw new IOException("Select a game client.");
            string root = Path.GetDirectoryName(Path.GetFullPath(client));
            // The containment test passes trivially when both arguments are the same, so only the
            // reparse-point walk matters here.
            CheckLinks(root, root); return root;
        }
        /// <summary>
        /// A packaged client keeps ptr-install.json or public-install.json beside it. A loose
        /// client keeps Data\patch-installed.json under its folder.
        /// </summary>
        internal static string StatePath(string client) { return Packaged(client) ? Path.Combine(Root(client), Channel(client).ToLowerInvariant() + "-install.json") : Path.Combine(Root(client), "Data", "patch-installed.json"); }
        /// <summary>
        /// A packaged layout gets one work folder per channel, so two clients sharing the Data
        /// folder do not use the same folder.
        /// </summary>
        internal static string WorkPath(string client) { return Path.Combine(Root(client), Packaged(client) ? ".evtarel-" + Channel(client).ToLowerInvariant() : ".evtarel-work"); }
        /// <summary>
        /// The journal exists only between the moment Update commits to swapping files and the end
        /// of the swap or a completed Recover.
        /// </summary>
        internal static bool Pending(string client) { return File.Exists(Path.Combine(WorkPath(client), "transaction.json")); }
        internal static string Installed(string client) {
            // Returns "" when the client is missing, an update is pending, or no state file
            // exists. Otherwise it returns the recorded version.
            Root(client); string path = StatePath(client);
            if (!File.Exists(client) || Pending(client) || !File.Exists(path)) return "";
            return Json.Deserialize<InstallState>(File.ReadAllText(path)).version;
        }
        internal static bool HasPtrConnection(string client) {
            string path = StatePath(client);
            // Update writes a non-empty connection field only for PTR updates, so this reports
            // whether a PTR update has completed here.
            return File.Exists(path) && !String.IsNullOrEmpty(Json.Deserialize<InstallState>(File.ReadAllText(path)).connection);
        }
        internal static void RestorePublicReceipt(LauncherConfig config) {
            if (String.IsNullOrEmpty(config.public_client)) return;
            string path = StatePath(config.public_client);
            if (!File.Exists(path)) return;
            var state = Json.Deserialize<InstallState>(File.ReadAllText(path));
            // The receipt is copied into the config only when it names the public channel, carries
            // a well-formed hash, and the public client on disk still hashes to it. Otherwise the
            // config is left unchanged.
            if (state.channel != "public" || !HashText(state.sha256) || !File.Exists(config.public_client) || Hash(config.public_client) != state.sha256) return;
            config.public_sha256 = state.sha256;
            config.public_version = state.version;
            config.public_endpoint = state.endpoint;
            config.public_split_settings = true;
        }
        static HttpWebRequest Request(LauncherConfig config, string route, string token) {
            Uri baseUri;
            if (!Uri.TryCreate(config.ptr_url, UriKind.Absolute, out baseUri) || baseUri.Scheme != "https" || !String.IsNullOrEmpty(baseUri.UserInfo) || baseUri.AbsolutePath != "/" || !String.IsNullOrEmpty(baseUri.Query) || !String.IsNullOrEmpty(baseUri.Fragment) || !HashText(config.ptr_certificate_sha256)) throw new IOException("PTR is not configured.");
            var request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, route));
            // No proxy, no redirects and no connection reuse are allowed, so each request reaches
            // the configured host directly on a fresh connection.
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.KeepAlive = false;
            // The status probe gets 3 seconds for both limits. Other routes get 15 seconds to
            // respond and 30 seconds between reads or writes.
            request.Timeout = route == "status" ? 3000 : 15000;
            request.ReadWriteTimeout = route == "status" ? 3000 : 30000;
            request.ServicePoint.Expect100Continue = false;
            // Chain errors are ignored. The connection is accepted only when the SHA-256 of the
            // server certificate's raw bytes equals the configured pin, so any other certificate
            // fails even if its chain is valid.
            request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => {
                if (certificate == null) return false;
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "").ToLowerInvariant() == config.ptr_certificate_sha256;
            };
            // Only calls made after sign-in carry the bearer token. The status, session and public
            // manifest calls pass null.
            if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            return request;
        }
        static HttpWebResponse Response(HttpWebRequest request) {
            try { return (HttpWebResponse)request.GetResponse(); } catch (WebException error) {
                var response = error.Response as HttpWebResponse;
                // A 401 and a 429 get specific messages. The error response is disposed before
                // throwing.
                if (response != null) using (response) { if (response.StatusCode == HttpStatusCode.Unauthorized) throw new IOException("Incorrect username or password."); if ((int)response.StatusCode == 429) throw new IOException("Please wait before trying again."); }
                // Timeouts, connection failures and every other status fall through to this
                // generic message.
                throw new IOException("Unable to retrieve patch...");
            }
        }
        /// <summary>
        /// With a body the call is a JSON POST, otherwise a GET. The reply must declare a
        /// Content-Length of at most 8 MiB and deliver exactly that many bytes before being decoded
        /// as UTF-8.
        /// </summary>
        static string Text(LauncherConfig config, string route, string token, string body = null) {
            var request = Request(config, route, token);
            if (body != null) {
                request.Method = "POST";
                request.ContentType = "application/json";
                var data = Encoding.UTF8.GetBytes(body);
                request.ContentLength = data.Length;
                try { using (var output = request.GetRequestStream()) output.Write(data, 0, data.Length); }
                finally { Array.Clear(data, 0, data.Length); }
            }
            using (var response = Response(request))
            using (var input = response.GetResponseStream())
            using (var output = new MemoryStream()) {
                // A missing length (-1, as with chunked replies) or one above 8 MiB is rejected
                // before any reading.
                if (response.ContentLength < 0 || response.ContentLength > 8 * 1024 * 1024) throw new IOException("Invalid patch response.");
                var buffer = new byte[64 * 1024]; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    // The running total is checked as well, so a server sending more than it
                    // declared is stopped at the cap.
                    if (output.Length + read > 8 * 1024 * 1024) throw new IOException("Invalid patch response.");
                    output.Write(buffer, 0, read);
                }
                if (output.Length != response.ContentLength) throw new IOException("Incomplete patch response.");
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }
        /// <summary>
        /// Returns "" when the status reply has no version key.
        /// </summary>
        internal static string Latest(LauncherConfig config) { var status = Json.Deserialize<Dictionary<string, string>>(Text(config, "status", null)); string version; return status.TryGetValue("version", out version) ? version : ""; }
        internal static void Validate(PatchFeed feed, string channel = "ptr") {
            // The feed must use schema 1, match the expected channel, and hold between 1 and 4096
            // releases.
            if (feed.schema != 1 || feed.channel != channel || feed.releases == null || feed.releases.Length == 0 || feed.releases.Length > 4096) throw new IOException("Invalid patch manifest.");
            var versions = new HashSet<string>();
            foreach (var release in feed.releases) {
                // Versions must be non-empty, at most 40 characters and unique. The file and
                // change lists must be present and no longer than the allow-list.
                if (String.IsNullOrEmpty(release.version) || release.version.Length > 40 || !versions.Add(release.version) || release.files == null || release.changes == null || release.files.Length > Allowed.Length || release.changes.Length > Allowed.Length) throw new IOException("Invalid patch release.");
                var finalPaths = new HashSet<string>();
                foreach (var file in release.files) {
                    // Each file path must be allow-listed and appear once, with a hex hash and a
                    // size from 0 to 4 GiB.
                    if (!Allowed.Contains(file.path) || !finalPaths.Add(file.path) || !HashText(file.sha256) || file.size < 0 || file.size > 4L * 1024 * 1024 * 1024) throw new IOException("Invalid patch file.");
                }
                if (!finalPaths.Contains(".hack Re-fragment.exe")) throw new IOException("Missing game client.");
                var changedPaths = new HashSet<string>();
                foreach (var change in release.changes) {
                    // An empty before means the change creates the file. An empty after means it
                    // deletes the file. Otherwise the after hash, delta hash and a delta size from
                    // 1 byte to 4 GiB are required. The positive size is what lets Download divide
                    // by it.
                    if (!Allowed.Contains(change.path) || !changedPaths.Add(change.path) || (change.before != "" && !HashText(change.before)) || (change.after != "" && (!HashText(change.after) || !HashText(change.delta) || change.delta_size <= 0 || change.delta_size > 4L * 1024 * 1024 * 1024))) throw new IOException("Invalid delta.");
                }
            }
            // The endpoint must be non-blank, contain no whitespace or angle brackets, and end
            // with ":24801".
            if (String.IsNullOrWhiteSpace(feed.endpoint) || feed.endpoint.Any(c => Char.IsWhiteSpace(c) || c == '<' || c == '>') || !feed.endpoint.EndsWith(":24801")) throw new IOException("Invalid PTR connection.");
            if (feed.bootstrap != null) {
                // A bootstrap may appear only in a PTR feed.
                if (channel != "ptr") throw new IOException("Invalid Public bootstrap.");
                var bootstrap = feed.bootstrap;
                if (bootstrap.target == null || bootstrap.files == null) throw new IOException("Invalid initial patch.");
                // The bootstrap is checked by wrapping it in a two-release PTR feed, seed files
                // then target, which reuses every per-release rule. The wrapper has no bootstrap,
                // so the recursion stops there. A target also named "public-seed" fails as a
                // duplicate version.
                Validate(new PatchFeed { schema = 1, channel = "ptr", endpoint = feed.endpoint, releases = new[] { new PatchRelease { version = "public-seed", files = bootstrap.files, changes = new PatchChange[0] }, bootstrap.target } }, "ptr");
                var expected = feed.releases.FirstOrDefault(r => r.version == bootstrap.target.version);
                // The target must be a release of this feed with the same number of files, and
                // every file must have an identical path, hash and size in the target.
                if (expected == null || expected.files.Length != bootstrap.target.files.Length || !expected.files.All(f => bootstrap.target.files.Any(s => s.path == f.path && s.sha256 == f.sha256 && s.size == f.size))) throw new IOException("Invalid initial patch target.");
            }
        }
        internal static bool Matches(string root, PatchFile[] files) {
            // Same rule as InstalledMatches, but checked directly under a plain folder such as the
            // work tree.
            return Allowed.All(name => File.Exists(SafePath(root, name)) == files.Any(file => file.path == name)) && files.All(file => File.Exists(SafePath(root, file.path)) && new FileInfo(SafePath(root, file.path)).Length == file.size && Hash(SafePath(root, file.path)) == file.sha256);
        }
        /// <summary>
        /// Creates the destination folder and overwrites any existing file.
        /// </summary>
        static void Copy(string source, string destination) { Directory.CreateDirectory(Path.GetDirectoryName(destination)); File.Copy(source, destination, true); }
        static void Replace(string source, string target) {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The source is consumed: it is swapped over an existing target or moved into place.
            if (File.Exists(target)) File.Replace(source, target, null); else File.Move(source, target);
        }
        /// <summary>
        /// Rolls an interrupted Update back to the files recorded in the journal. Without a journal
        /// it does nothing. The journal is deleted last, so a crash during recovery leaves it in
        /// place for the next attempt.
        /// </summary>
        internal static void Recover(string client) {
            string root = Root(client), work = WorkPath(client), journal = Path.Combine(work, "transaction.json"); CheckLinks(root, work);
            if (!File.Exists(journal)) return;
            var state = Json.Deserialize<PatchJournal>(File.ReadAllText(journal)); string old = Path.Combine(work, "old");
            // The backup folder must match the journal's before list exactly. On failure the
            // journal stays, Pending stays true, and PreparePlay refuses to start the game.
            if (!Matches(old, state.before)) throw new IOException("Update recovery files are damaged.");
            // Every name touched before or after is covered. A name with a backup is restored when
            // it differs, and a name without one was newly created, so it is deleted.
            foreach (string name in state.before.Select(f => f.path).Union(state.after.Select(f => f.path))) {
                string target = InstalledPath(client, name), backup = SafePath(old, name);
                if (File.Exists(backup)) { if (!File.Exists(target) || Hash(backup) != Hash(target)) Copy(backup, target); }
                else if (File.Exists(target)) File.Delete(target);
            }
            string connectionPath = ConnectionPath(client), statePath = StatePath(client); CheckLinks(PackageRoot(client), connectionPath); CheckLinks(root, statePath);
            // The journal flags record whether connection.xml and the state file existed before
            // the update, which decides restore versus delete.
            if (state.connection) Copy(Path.Combine(old, "connection.xml"), connectionPath); else if (File.Exists(connectionPath)) File.Delete(connectionPath);
            if (state.state) Copy(Path.Combine(old, "state.json"), statePath); else if (File.Exists(statePath)) File.Delete(statePath);
            File.Delete(journal);
        }
        /// <summary>
        /// Downloads the delta named by its own hash into a new file. The declared length must
        /// equal delta_size, and the running total may not exceed it. Progress is reported only
        /// when the whole percent changes; a 200000-byte delta after one 64 KiB chunk reports 32.
        /// The finished file must hash to the delta name.
        /// </summary>
        static void Download(LauncherConfig config, string token, PatchChange change, string output, Action<int, string> progress, string label) {
            using (var response = Response(Request(config, "patch/" + change.delta + ".hdiff", token)))
            using (var input = response.GetResponseStream())
            using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                if (response.ContentLength != change.delta_size) throw new IOException("Invalid delta length.");
                var buffer = new byte[64 * 1024]; long total = 0; int read, last = -1;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    total += read; if (total > change.delta_size) throw new IOException("Invalid delta length.");
                    file.Write(buffer, 0, read);
                    // The long multiplication avoids overflow for files up to 4 GiB.
                    int percent = (int)(total * 100 / change.delta_size);
                    if (percent != last) { progress(percent, label); last = percent; }
                }
                if (total != change.delta_size) throw new IOException("Incomplete delta.");
                file.Flush(true);
            }
            if (Hash(output) != change.delta) throw new IOException("Patch verification failed.");
        }
        internal static void ApplyDelta(string tool, string before, string delta, string after) {
            // Runs the tool with the arguments base, delta and output. The output and error
            // streams are drained asynchronously so the child cannot stall on a full pipe.
            using (var process = Process.Start(new ProcessStartInfo(tool, Quote(before) + " " + Quote(delta) + " " + Quote(after)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                process.BeginOutputReadLine(); process.BeginErrorReadLine();
                // After 300000 ms, which is five minutes, the process is killed. The caller
                // verifies the output file separately.
                if (!process.WaitForExit(300000)) { process.Kill(); throw new IOException("Patch application timed out."); }
                if (process.ExitCode != 0) throw new IOException("Could not apply patch.");
            }
        }
        internal static string Quote(string value) {
            if (value.Contains("\"")) throw new IOException("Invalid path.");
            // Paths with double quotes are refused. Trailing backslashes are removed so none sits
            // before the closing quote, where Windows argument parsing would treat it as an
            // escape; C:\iso\ becomes "C:\iso".
            return "\"" + value.TrimEnd('\\') + "\"";
        }
        /// <summary>
        /// Brings the client at config.ptr_client to the feed's last release. It signs in for PTR,
        /// validates the manifest and takes the folder lock. It finishes any earlier rollback,
        /// finds the matching base, builds the new tree from deltas, journals, swaps files in, then
        /// writes the connection and state files. Any failure after the work folder exists triggers
        /// Recover.
        /// </summary>
        internal static PatchFeed Update(LauncherConfig config, string username, string password, Action<int, string> progress) {
            string client = config.ptr_client, root = Root(client);
            // The same executable may not serve as both the public and the PTR client.
            if (!String.IsNullOrEmpty(config.public_client) && String.Equals(Path.GetFullPath(client), Path.GetFullPath(config.public_client), StringComparison.OrdinalIgnoreCase)) throw new IOException("Public and PTR require different executables.");
            string token = null;
            // Public updates use no token. PTR updates post the credentials to the session route
            // and use the returned token for every later request.
            if (!config.publicUpdate) { if (String.IsNullOrWhiteSpace(username) || String.IsNullOrEmpty(password)) throw new IOException("Enter username and password."); progress(0, "Signing in..."); token = Json.Deserialize<Dictionary<string, string>>(Text(config, "session", null, Json.Serialize(new { username = username, password = password })))["token"]; }
            var feed = Json.Deserialize<PatchFeed>(Text(config, "manifest", token));
            Validate(feed, config.publicUpdate ? "public" : "ptr"); Directory.CreateDirectory(root);
            string lockPath = Path.Combine(root, ".evtarel");
            CheckLinks(root, lockPath);
            // FileShare.None makes a second Update or LaunchGame on this folder fail to open the
            // lock instead of waiting. The lock is held until the using block ends.
            using (var gate = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                File.SetAttributes(lockPath, File.GetAttributes(lockPath) | FileAttributes.Hidden);
                SettingsStore.Client = config.ptr_client;
                // The running check uses SettingsStore after pointing it at this client, and it is
                // repeated just before files are swapped.
                if (SettingsStore.Running()) throw new IOException("Close the game before updating.");
                // Any earlier interrupted update is rolled back before the installed files are
                // inspected.
                Recover(config.ptr_client);
                progress(0, "Checking installed files...");
                // Releases are scanned newest first, and the first whose file set matches the
                // installation exactly becomes the base. The index stays -1 when none matches.
                int installed = -1; for (int i = feed.releases.Length - 1; i >= 0; i--) if (InstalledMatches(config.ptr_client, feed.releases[i].files)) { installed = i; break; }
                // A first launch means nothing matched and neither the client nor its state file
                // exists yet.
                var releases = feed.releases; string seedClient = config.ptr_client; bool firstLaunchCandidate = installed < 0 && !File.Exists(client) && !File.Exists(StatePath(client));
                // A first launch may seed from the public client when the feed has a bootstrap and
                // the public client hashes to its recorded receipt and matches the bootstrap
                // files.
                if (firstLaunchCandidate && feed.bootstrap != null && !String.IsNullOrEmpty(config.public_client) && HashText(config.public_sha256) && File.Exists(config.public_client) && Hash(config.public_client) == config.public_sha256 && InstalledMatches(config.public_client, feed.bootstrap.files)) {
                    seedClient = config.public_client;
                    int used = Array.FindIndex(feed.releases, r => r.version == feed.bootstrap.target.version);
                    // The release list becomes the public seed, the bootstrap target, then the
                    // releases after the target. For releases v1 to v4 with target v2, used is 1
                    // and the list is Public, v2, v3, v4.
                    releases = new[] { new PatchRelease { version = "Public", files = feed.bootstrap.files, changes = new PatchChange[0] }, feed.bootstrap.target }.Concat(feed.releases.Skip(used + 1)).ToArray(); installed = 0;
                } else firstLaunchCandidate = false;
                if (installed < 0) throw new IOException("Matching base installation required.");
                // The patch tool beside the launcher must hash to the configured pin before it is
                // run.
                string tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "hpatchz.exe"); if (!HashText(config.patch_tool_sha256) || !File.Exists(tool) || Hash(tool) != config.patch_tool_sha256) throw new IOException("Patch tool verification failed.");
                // In a packaged layout both clients share the non-executable files. If the other
                // channel's executable exists, each shared file must already match the latest
                // release, present exactly when listed and with the same hash, or the update
                // stops.
                string otherClient = Packaged(client) ? Path.Combine(root, config.publicUpdate ? "Re-Fragment PTR.exe" : "Re-Fragment.exe") : null; if (otherClient != null && File.Exists(otherClient)) foreach (string name in Allowed.Where(n => n != ".hack Re-fragment.exe")) { string path = InstalledPath(client, name); PatchFile expected = feed.releases.Last().files.FirstOrDefault(f => f.path == name); if ((expected == null) != !File.Exists(path) || expected != null && Hash(path) != expected.sha256) throw new IOException("Shared files require a coordinated client update."); }
                // The work folder is recreated empty. "new" receives the tree being built and
                // "old" receives backups of the current files.
                string work = WorkPath(client), newRoot = Path.Combine(work, "new"), oldRoot = Path.Combine(work, "old"); CheckLinks(root, work); if (Directory.Exists(work)) Directory.Delete(work, true); Directory.CreateDirectory(newRoot); Directory.CreateDirectory(oldRoot);
                var installedRelease = releases[installed]; var before = new List<PatchFile>(); 
                try {
                    // The new tree starts from the seed client's files, which are the public
                    // client's when seeding. Each existing target file is backed up and its
                    // measured size and hash are recorded for the journal.
                    foreach (var file in installedRelease.files) { Copy(InstalledPath(seedClient, file.path), SafePath(newRoot, file.path)); string target = InstalledPath(client, file.path); if (File.Exists(target)) { Copy(target, SafePath(oldRoot, file.path)); before.Add(new PatchFile { path = file.path, size = new FileInfo(target).Length, sha256 = Hash(target) }); } }
                    for (int releaseIndex = installed + 1; releaseIndex < releases.Length; releaseIndex++) {
                        // The label names the step, such as "1.2 → 1.3", for progress messages.
                        var release = releases[releaseIndex]; string label = releases[releaseIndex - 1].version + " → " + release.version;
                        foreach (var change in release.changes) {
                            // Each change checks its precondition on the new tree: absent when
                            // before is empty, otherwise present with the before hash.
                            string path = SafePath(newRoot, change.path); if (change.before == "" ? File.Exists(path) : !File.Exists(path) || Hash(path) != change.before) throw new IOException("Installed base does not match.");
                            if (change.after == "") { File.Delete(path); continue; }
                            // The download, output and empty scratch files reuse fixed names for
                            // every change.
                            string delta = Path.Combine(work, "download.hdiff"), output = Path.Combine(work, "patched"), empty = Path.Combine(work, "empty");
                            if (File.Exists(delta)) File.Delete(delta);
                            Download(config, token, change, delta, progress, label);
                            // A newly created file is patched from an empty base file.
                            File.WriteAllBytes(empty, new byte[0]); progress(100, "Applying " + label);
                            ApplyDelta(tool, change.before == "" ? empty : path, delta, output);
                            // The output must have the change's size and after hash before it
                            // replaces the working copy.
                            if (new FileInfo(output).Length != change.size || Hash(output) != change.after) throw new IOException("Updated file verification failed.");
                            Replace(output, path);
                        }
                        // After each release's changes, the whole tree must equal that release's
                        // file list, with no extra files.
                        if (!Matches(newRoot, release.files)) throw new IOException("Updated release verification failed.");
                    }
                    // The seed files are rechecked in case they changed during the downloads.
                    var latest = feed.releases.Last(); if (!InstalledMatches(seedClient, installedRelease.files)) throw new IOException("Installed files changed during update.");
                    if (SettingsStore.Running()) throw new IOException("Close the game before updating.");
                    string connectionPath = ConnectionPath(client), statePath = StatePath(client); CheckLinks(PackageRoot(client), connectionPath); CheckLinks(root, statePath);
                    bool hadConnection = File.Exists(connectionPath), hadState = File.Exists(statePath);
                    // These backups let Recover restore connection.xml and the state file exactly.
                    if (hadConnection) Copy(connectionPath, Path.Combine(oldRoot, "connection.xml")); if (hadState) Copy(statePath, Path.Combine(oldRoot, "state.json"));
                    // The connection text is prepared before the journal exists, so an invalid
                    // connection.xml aborts with nothing installed. A PTR update uses the feed's
                    // public endpoint as the public address.
                    string connectionText = ConnectionText(connectionPath, false, publicEndpoint: config.publicUpdate ? feed.endpoint : feed.public_endpoint);
                    // A PTR update removes any ptr element. The PTR endpoint is stored encoded in
                    // the state file and passed on the command line by PreparePlay.
                    if (!config.publicUpdate) { var document = new XmlDocument { XmlResolver = null }; document.LoadXml(connectionText); var ptr = document.DocumentElement["ptr"]; if (ptr != null) document.DocumentElement.RemoveChild(ptr); connectionText = document.OuterXml; }
                    // The journal is written before the first installed file is touched. From
                    // here, a crash leaves Pending true until Recover rolls back.
                    Atomic(Path.Combine(work, "transaction.json"), Json.Serialize(new PatchJournal { before = before.ToArray(), after = latest.files, connection = hadConnection, state = hadState }));
                    // Only files whose hash differs are moved in from the new tree.
                    foreach (var file in latest.files) { string target = InstalledPath(client, file.path); if (!File.Exists(target) || Hash(target) != file.sha256) Replace(SafePath(newRoot, file.path), target); }
                    // Files in the base release but not in the latest are deleted, except when
                    // seeding, where the base list describes the public client's files.
                    if (!firstLaunchCandidate) foreach (var file in installedRelease.files.Where(f => !latest.files.Any(n => n.path == f.path))) File.Delete(InstalledPath(config.ptr_client, file.path));
                    Atomic(connectionPath, connectionText);
                    // The receipt stores the version, channel and executable hash, plus either the
                    // encoded PTR endpoint or the public endpoint.
                    Atomic(statePath, Json.Serialize(new InstallState { version = latest.version, connection = config.publicUpdate ? null : Convert.ToBase64String(Bootstrap.EncodeText(feed.endpoint)), channel = config.publicUpdate ? "public" : "ptr", sha256 = latest.files.Single(f => f.path == ".hack Re-fragment.exe").sha256, endpoint = config.publicUpdate ? feed.endpoint : null }));
                    // Deleting the journal commits the update.
                    File.Delete(Path.Combine(work, "transaction.json"));
                    progress(100, "Ready to play"); return feed; 
                } catch { Recover(config.ptr_client); throw; } finally { if (!File.Exists(Path.Combine(work, "transaction.json"))) Directory.Delete(work, true); }
            }
        }
        /// <summary>
        /// Loads connection.xml with DTDs prohibited, no resolver and a limit of 1048576
        /// characters. With no file, a public-only document is started, which requires a public
        /// endpoint. Then the requested channel is marked active.
        /// </summary>
        internal static string ConnectionText(string path, bool ptr, string endpoint = null, string publicEndpoint = null) {
            var document = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
            if (File.Exists(path)) { using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 })) document.Load(reader); }
            else { if (String.IsNullOrEmpty(publicEndpoint)) throw new IOException("Public connection is not configured."); document.LoadXml("<connection><active>public</active><public><server_address /></public></connection>"); }
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "connection") throw new IOException("Invalid connection.xml.");
            // In PTR mode an existing non-empty public address is kept; otherwise a given public
            // endpoint overwrites it.
            if (!String.IsNullOrEmpty(publicEndpoint) && (!ptr || root["public"] == null || String.IsNullOrEmpty(root["public"].InnerText))) {
                XmlElement publicServer = root["public"];
                if (publicServer == null) { publicServer = document.CreateElement("public"); root.AppendChild(publicServer); }
                XmlElement address = publicServer["server_address"];
                if (address == null) { address = document.CreateElement("server_address"); publicServer.AppendChild(address); }
                address.InnerText = publicEndpoint;
            }
            // The ptr address is written only when an endpoint is passed, creating the element if
            // needed.
            if (endpoint != null) { XmlElement ptrServer = root["ptr"]; if (ptrServer == null) { ptrServer = document.CreateElement("ptr"); root.AppendChild(ptrServer); } XmlElement address = ptrServer["server_address"]; if (address == null) { address = document.CreateElement("server_address"); ptrServer.AppendChild(address); } address.InnerText = endpoint; }
            // The chosen channel's element must exist by now.
            if (root[ptr ? "ptr" : "public"] == null) throw new IOException("Connection is not installed.");
            XmlElement active = root["active"];
            // A missing active element is inserted as the first child.
            if (active == null) { active = document.CreateElement("active"); root.PrependChild(active); }
            active.InnerText = ptr ? "ptr" : "public";
            return document.OuterXml;
        }
        internal static ProcessStartInfo PreparePlay(string client, bool ptr, string publicEndpoint = null) {
            // Refuses to prepare a launch when the client is missing, an update is pending, or the
            // game is already running. The working folder is the client's own folder.
            string root = Root(client); if (!File.Exists(client)) throw new IOException("Game client not found.");
            if (Pending(client)) throw new IOException("Finish the interrupted update first."); SettingsStore.Client = client; if (SettingsStore.Running()) throw new IOException("Game is already running.");
            string connectionPath = ConnectionPath(client); CheckLinks(PackageRoot(client), connectionPath);
            var info = new ProcessStartInfo(client) { WorkingDirectory = root, UseShellExecute = false };
            if (ptr) {
                // PTR play reads the state file written by a PTR update and fails if it is absent.
                var state = Json.Deserialize<InstallState>(File.ReadAllText(StatePath(client)));
                if (String.IsNullOrEmpty(state.connection)) throw new IOException("Update PTR to install its connection.");
                string endpoint = Bootstrap.DecodeText(Convert.FromBase64String(state.connection));
                // The decoded endpoint must pass the whitespace and port suffix rules before being
                // quoted into the arguments.
                if (String.IsNullOrWhiteSpace(endpoint) || endpoint.Any(Char.IsWhiteSpace) || !endpoint.EndsWith(":24801")) throw new IOException("Invalid PTR connection.");
                info.Arguments = "--connect " + Quote(endpoint);
            }
            else if (File.Exists(connectionPath) || publicEndpoint != null) Atomic(connectionPath, ConnectionText(connectionPath, false, publicEndpoint: publicEndpoint));
            return info;
        }
        internal static Process LaunchGame(string client, bool ptr, string publicEndpoint = null, string iso = null) {
            // Takes the same exclusive lock as Update, so a launch cannot overlap an update of
            // this folder. The lock is released as soon as the process has started.
            string root = Root(client), lockPath = Path.Combine(root, ".evtarel"); CheckLinks(root, lockPath);
            using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                File.SetAttributes(lockPath, File.GetAttributes(lockPath) | FileAttributes.Hidden);
                var info = PreparePlay(client, ptr, publicEndpoint);
                // For public play the endpoint becomes the only argument, since PreparePlay sets
                // no arguments on that branch.
                if (!ptr && publicEndpoint != null) info.Arguments = "--connect " + Quote(publicEndpoint);
                if (!String.IsNullOrEmpty(iso)) {
                    if (!File.Exists(iso) && !Directory.Exists(iso)) throw new IOException("ISO not found.");
                    // The ISO may be a file or a folder and is appended after any connect
                    // argument.
                    info.Arguments = info.Arguments + " --iso " + Quote(iso);
                }
                return Process.Start(info);
            }
        }
    }
}
