using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ReFragmentedLauncher.Stubs;
using Xunit;

namespace ReFragmentedLauncher.Tests {
    /// <summary>
    /// A package with the first public release installed, and a public and a PTR stand-in server
    /// on free loopback ports: public v0.1.423a -> v0.1.424a; PTR v0.2.0-ptr, led to by a
    /// bootstrap from v0.1.424a.
    /// </summary>
    public sealed class UpdatesTests : IDisposable {
        const string Exe = ".hack Re-fragment.exe";
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        readonly string data = Scratch.Folder(), root = Scratch.Folder();
        readonly UpdateServer publicServer, ptrServer;
        readonly LauncherConfig config;

        public UpdatesTests() {
            // The copy beside the package supplies patch_tool_sha256; overwrite is needed because
            // every test instance copies it again.
            string tool = Path.Combine(Here, "Data", "hpatchz.exe");
            File.Copy(Path.Combine(Here, "hpatchz.exe"), tool, true);
            // Each release is Game.exe with different text appended, so every release hashes
            // differently; "" leaves v0.1.423a equal to Game.exe.
            Release("public/v0.1.423a", "");
            Release("public/v0.1.424a", "v0.1.424a");
            // Same bytes as public v0.1.424a, so the bootstrap's Public files match the updated
            // public client.
            Release("ptr/public", "v0.1.424a");
            Release("ptr/v0.2.0-ptr", "v0.2.0-ptr");
            File.WriteAllText(Path.Combine(data, "public", "server.json"), "{\"channel\": \"public\", \"endpoint\": \"localhost:24801\", \"public_endpoint\": \"localhost:24801\", " +
                "\"notes\": \"# Public\", \"username\": \"\", \"password\": \"\", \"releases\": [\"v0.1.423a\", \"v0.1.424a\"]}");
            File.WriteAllText(Path.Combine(data, "ptr", "server.json"), "{\"channel\": \"ptr\", \"endpoint\": \"ptr.localhost:24801\", \"public_endpoint\": \"localhost:24801\", " +
                "\"notes\": \"# PTR\", \"username\": \"tester\", \"password\": \"letmein\", \"releases\": [\"v0.2.0-ptr\"], \"bootstrap\": {\"folder\": \"public\", \"target\": \"v0.2.0-ptr\"}}");
            Directory.CreateDirectory(Path.Combine(root, "Iso"));
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            // Only the first public release is installed; the PTR client does not exist yet.
            File.Copy(Path.Combine(data, "public", "v0.1.423a", Exe), Path.Combine(root, "Data", "Re-Fragment.exe"));
            // Port 0 lets the system choose a free port; Url reads the one actually bound.
            publicServer = new UpdateServer(Path.Combine(data, "public"), 0);
            ptrServer = new UpdateServer(Path.Combine(data, "ptr"), 0);
            LauncherConfig.FilePath = Path.Combine(root, "Data", "launcher.json");
            // Both server certificates are pinned by hash in an in-memory config.
            config = new LauncherConfig { public_client = Path.Combine(root, "Data", "Re-Fragment.exe"), ptr_client = Path.Combine(root, "Data", "Re-Fragment PTR.exe"),
                iso_directory = Path.Combine(root, "Iso"), public_url = publicServer.Url, public_certificate_sha256 = publicServer.CertificateSha256,
                ptr_url = ptrServer.Url, ptr_certificate_sha256 = ptrServer.CertificateSha256, patch_tool_sha256 = Updates.Hash(tool) };
        }

        public void Dispose() { publicServer.Dispose(); ptrServer.Dispose(); }

        void Release(string folder, string appended) {
            string path = Path.Combine(data, folder, Exe);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(Here, "Game.exe"), path);
            File.AppendAllText(path, appended);
        }

        byte[] Bytes(string folder) { return File.ReadAllBytes(Path.Combine(data, folder, Exe)); }

        /// <summary>
        /// Updates the public client and records what the Launcher records after it.
        /// </summary>
        PatchFeed UpdatePublic() {
            var feed = Updates.Update(config.PublicUpdates(), null, null, delegate { });
            // Without these two values the PTR seed and LaunchGame would not see the public
            // install.
            config.public_sha256 = Updates.Hash(config.public_client);
            config.public_endpoint = feed.endpoint;
            return feed;
        }

        PatchFeed UpdatePtr(string username, string password) { return Updates.Update(config, username, password, delegate { }); }

        [Fact]
        public void PublicCheckAndUpdateInstallTheLaterRelease() {
            Assert.Equal("v0.1.424a", Updates.Latest(config.PublicUpdates()));
            // No install receipt yet, so no version is known.
            Assert.Equal("", Updates.Installed(config.public_client));
            Assert.Equal("# Public", UpdatePublic().notes);
            Assert.Equal("v0.1.424a", Updates.Installed(config.public_client));
            Assert.Equal(Bytes("public/v0.1.424a"), File.ReadAllBytes(config.public_client));
            var receipt = Updates.Json.Deserialize<InstallState>(File.ReadAllText(Path.Combine(root, "Data", "public-install.json")));
            Assert.Equal("public", receipt.channel);
            Assert.Equal(Updates.Hash(config.public_client), receipt.sha256);
            Assert.Equal("localhost:24801", receipt.endpoint);
            Assert.Equal("<connection><active>public</active><public><server_address>localhost:24801</server_address></public></connection>",
                File.ReadAllText(Path.Combine(root, "Settings", "connection.xml")));
        }

        [Fact]
        public void PtrSignsInAndIsSeededFromThePublicInstall() {
            UpdatePublic();
            // An empty username is refused with its own message, apart from wrong credentials.
            Assert.Equal("Enter username and password.", Assert.Throws<IOException>(() => UpdatePtr("", "letmein")).Message);
            Assert.Equal("Incorrect username or password.", Assert.Throws<IOException>(() => UpdatePtr("tester", "wrong")).Message);
            // Failed sign-ins leave no PTR client behind.
            Assert.False(File.Exists(config.ptr_client));
            Assert.Equal("v0.2.0-ptr", Updates.Latest(config));
            UpdatePtr("tester", "letmein");
            Assert.Equal("v0.2.0-ptr", Updates.Installed(config.ptr_client));
            Assert.True(Updates.HasPtrConnection(config.ptr_client));
            Assert.Equal(Bytes("ptr/v0.2.0-ptr"), File.ReadAllBytes(config.ptr_client));
            Assert.Equal(Bytes("public/v0.1.424a"), File.ReadAllBytes(config.public_client));
        }

        [Fact]
        public void AFailedVerificationLeavesTheInstallAsItWas() {
            string after = Updates.Hash(Path.Combine(data, "public", "v0.1.424a", Exe));
            // Only the expected result hash is broken; the delta still matches its own hash, so
            // the check after applying it is what fails.
            publicServer.Manifest = publicServer.Manifest.Replace("\"after\":\"" + after, "\"after\":\"" + new string('0', 64));
            Assert.Equal("Updated file verification failed.", Assert.Throws<IOException>(() => UpdatePublic()).Message);
            Assert.Equal(Bytes("public/v0.1.423a"), File.ReadAllBytes(config.public_client));
            // No transaction is left pending and no receipt is written.
            Assert.False(Updates.Pending(config.public_client));
            Assert.False(File.Exists(Path.Combine(root, "Data", "public-install.json")));
        }

        [Fact]
        public void AnInterruptedInstallBlocksPlayUntilRecovered() {
            UpdatePublic();
            // Lays out by hand what an interrupted install leaves: the old client and state under
            // old, a journal with state set, and a half-written client.
            string client = config.public_client, work = Updates.WorkPath(client);
            Directory.CreateDirectory(Path.Combine(work, "old"));
            File.Copy(client, Path.Combine(work, "old", Exe));
            File.Copy(Updates.StatePath(client), Path.Combine(work, "old", "state.json"));
            var files = new[] { new PatchFile { path = Exe, sha256 = Updates.Hash(client), size = new FileInfo(client).Length } };
            File.WriteAllText(Path.Combine(work, "transaction.json"), Updates.Json.Serialize(new PatchJournal { before = files, after = files, state = true }));
            File.WriteAllText(client, "half written");
            Assert.Equal("Finish the interrupted update first.", Assert.Throws<IOException>(() => Updates.PreparePlay(client, false)).Message);
            // While a journal is pending no version is reported.
            Assert.Equal("", Updates.Installed(client));
            Updates.Recover(client);
            Assert.Equal(Bytes("public/v0.1.424a"), File.ReadAllBytes(client));
            Assert.Equal("v0.1.424a", Updates.Installed(client));
            // After recovery Play is allowed again.
            Updates.PreparePlay(client, false);
        }

        [Fact]
        public void PlayStartsTheGameWithItsEndpointAndIso() {
            UpdatePublic();
            UpdatePtr("tester", "letmein");
            string iso = " --iso \"" + config.iso_directory + "\"";
            // The PTR run passes no endpoint and must still connect to ptr.localhost:24801, the
            // PTR feed's endpoint.
            foreach (var run in new[] { Tuple.Create(config.public_client, false, "localhost:24801"), Tuple.Create(config.ptr_client, true, "ptr.localhost:24801") })
                using (var game = Updates.LaunchGame(run.Item1, run.Item2, run.Item2 ? null : config.public_endpoint, config.iso_directory)) {
                    Assert.Equal("--connect \"" + run.Item3 + "\"" + iso, game.StartInfo.Arguments);
                    // Game.exe is expected to exit with 0 within 60 seconds.
                    Assert.True(game.WaitForExit(60000));
                    Assert.Equal(0, game.ExitCode);
                }
            // A missing ISO folder is refused before the game starts.
            Assert.Equal("ISO not found.", Assert.Throws<IOException>(() => Updates.LaunchGame(config.ptr_client, true, null, Path.Combine(root, "NoIso"))).Message);
        }

        /// <summary>
        /// 64 lowercase hex characters and size 1 make a well-formed entry.
        /// </summary>
        static PatchFile File0(string path) { return new PatchFile { path = path, sha256 = new string('a', 64), size = 1 }; }

        /// <summary>
        /// The smallest feed Validate accepts; each case below changes one part of it.
        /// </summary>
        static PatchFeed Feed() {
            return new PatchFeed { schema = 1, channel = "ptr", endpoint = "ptr.localhost:24801",
                releases = new[] { new PatchRelease { version = "v1", files = new[] { File0(Exe) }, changes = new PatchChange[0] } } };
        }

        [Fact]
        public void ValidateRefusesBrokenManifests() {
            Updates.Validate(Feed());
            var target = new PatchRelease { version = "v1", files = new[] { File0(Exe) }, changes = new PatchChange[0] };
            var cases = new Dictionary<string, Action<PatchFeed>> {
                { "Invalid patch manifest.", feed => feed.schema = 2 },
                { "Invalid patch release.", feed => feed.releases = new[] { feed.releases[0], feed.releases[0] } },
                { "Invalid patch file.", feed => feed.releases[0].files[0].sha256 = new string('A', 64) },
                { "Missing game client.", feed => feed.releases[0].files = new[] { File0("Legal.txt") } },
                { "Invalid delta.", feed => feed.releases[0].changes = new[] { new PatchChange { path = "../Re-Fragment.exe", before = "", after = "" } } },
                { "Invalid PTR connection.", feed => feed.endpoint = "ptr.localhost:443" },
                { "Invalid initial patch target.", feed => feed.bootstrap = new PatchBootstrap { files = new[] { File0(Exe) },
                    target = new PatchRelease { version = "v1", files = new[] { File0("Legal.txt"), File0(Exe) }, changes = new PatchChange[0] } } } };
            foreach (var pair in cases) {
                var feed = Feed();
                pair.Value(feed);
                Assert.Equal(pair.Key, Assert.Throws<IOException>(() => Updates.Validate(feed)).Message);
            }
            // A bootstrap is accepted on the PTR channel but refused once the channel is public.
            var seeded = Feed();
            seeded.bootstrap = new PatchBootstrap { files = new[] { File0(Exe) }, target = target };
            Updates.Validate(seeded);
            seeded.channel = "public";
            Assert.Equal("Invalid Public bootstrap.", Assert.Throws<IOException>(() => Updates.Validate(seeded, "public")).Message);
        }
    }
}
