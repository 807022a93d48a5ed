using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

// The launcher keeps its state in statics (SettingsStore.Client, LauncherConfig.FilePath).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReFragmentedLauncher.Tests {
    /// <summary>
    /// Every call makes a new empty folder named by a fresh GUID under the temp path, so tests
    /// never share files; nothing here removes it.
    /// </summary>
    static class Scratch {
        internal static string Folder() {
            string path = Path.Combine(Path.GetTempPath(), "rfl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Walks the whole tree depth first and also searches inside a control that already
        /// matched.
        /// </summary>
        internal static IEnumerable<T> All<T>(Control root) where T : Control {
            foreach (Control child in root.Controls) {
                if (child is T) yield return (T)child;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }
    }

    public class LauncherTests {
        [Fact]
        public void StartShowsBundledNotesAndButtons() {
            // The Data folder is not created here, so the launcher starts with no launcher.json in
            // a fresh folder.
            LauncherConfig.FilePath = Path.Combine(Scratch.Folder(), "Data", "launcher.json");
            // Client is a static that SettingsTests sets; clearing it keeps that test's package
            // from leaking into this one.
            SettingsStore.Client = null;
            using (var launcher = new Launcher()) {
                launcher.Show();
                var notes = Scratch.All<RichTextBox>(launcher).Single();
                Assert.Equal(new[] { "Re-Fragment Launcher", "Choose a server, update the game and play.", "Notes",
                    "Server switches between Public and PTR.", "Settings edits the game's settings.xml." },
                    notes.Text.Replace("\r", "").TrimEnd('\n').Split('\n'));
                // All lists parents before children in Controls order, so this order is the order
                // the form holds the buttons.
                Assert.Equal(new[] { "Play", "Settings", "Server" }, Scratch.All<Button>(launcher).Select(button => button.Text));
            }
        }

        [Fact]
        public void ConfigKeepsPackagePathsRelativeOnDiskAndLeavesTheEmbeddedRouteOut() {
            string root = Scratch.Folder(), outside = Scratch.Folder();
            LauncherConfig.FilePath = Path.Combine(root, "Data", "launcher.json");
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            // public_client is relative with a forward slash and iso_directory lies outside root,
            // so both path rules are tried at once.
            File.WriteAllText(LauncherConfig.FilePath, "{\"public_client\": \"Data/Re-Fragment.exe\", \"iso_directory\": \"" + outside + "\"}");
            var config = LauncherConfig.Load();
            // The relative path is taken against root, the folder above Data, and ptr_client gets
            // its default beside it.
            Assert.Equal(Path.Combine(root, "Data", "Re-Fragment.exe"), config.public_client);
            Assert.Equal(Path.Combine(root, "Data", "Re-Fragment PTR.exe"), config.ptr_client);
            // The test build of the launcher embeds tests/ptr-route.bin.
            Assert.Equal("https://localhost:8443/", config.ptr_url);
            config.Save();
            var saved = Updates.Json.Deserialize<LauncherConfig>(File.ReadAllText(LauncherConfig.FilePath));
            Assert.Equal(Path.Combine("Data", "Re-Fragment.exe"), saved.public_client);
            Assert.Equal(Path.Combine("Data", "Re-Fragment PTR.exe"), saved.ptr_client);
            // A folder outside the package stays absolute on disk.
            Assert.Equal(outside, saved.iso_directory);
            // The embedded route is never written back to launcher.json.
            Assert.Equal("", saved.ptr_url);
            Assert.Equal("", saved.ptr_certificate_sha256);
            // Save changes only the file, not the absolute paths of the loaded object.
            Assert.Equal(Path.Combine(root, "Data", "Re-Fragment.exe"), config.public_client);

            // A ptr_url of the config's own wins over the embedded route and is saved.
            File.WriteAllText(LauncherConfig.FilePath, "{\"ptr_url\": \"https://ptr.localhost/\"}");
            LauncherConfig.Load().Save();
            Assert.Equal("https://ptr.localhost/", Updates.Json.Deserialize<LauncherConfig>(File.ReadAllText(LauncherConfig.FilePath)).ptr_url);
        }

        /// <summary>
        /// Runs the route tool (Bootstrap.Main built alone); a failed run gives its error output.
        /// </summary>
        static string RouteTool(string json, string blob) {
            File.WriteAllText(blob + ".json", json);
            var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PtrRoute.exe"), "\"" + blob + ".json\" \"" + blob + "\"")
                { UseShellExecute = false, RedirectStandardError = true };
            using (var tool = Process.Start(info)) {
                // Standard error is read to the end before waiting, so a full pipe cannot stall
                // the tool.
                string error = tool.StandardError.ReadToEnd();
                tool.WaitForExit();
                return tool.ExitCode == 0 ? "" : error + "exit " + tool.ExitCode;
            }
        }

        [Fact]
        public void RouteToolWritesABlobThatDecodesAndRefusesBadRoutes() {
            // 64 lowercase hex characters; the uppercase form below must be refused.
            string folder = Scratch.Folder(), hash = new string('a', 63) + "0";
            Assert.Equal("", RouteTool("{\"ptr_url\": \"https://ptr.localhost:8443/\", \"ptr_certificate_sha256\": \"" + hash + "\"}", Path.Combine(folder, "good.bin")));
            var route = Bootstrap.Decode(File.ReadAllBytes(Path.Combine(folder, "good.bin")));
            Assert.Equal("https://ptr.localhost:8443/", route.ptr_url);
            Assert.Equal(hash, route.ptr_certificate_sha256);
            var refused = new[] {
                new[] { "http://ptr.localhost:8443/", hash },
                new[] { "https://ptr.localhost:8443/patch", hash },
                new[] { "https://ptr.localhost:8443/", hash.ToUpperInvariant() } };
            for (int i = 0; i < refused.Length; i++) {
                string blob = Path.Combine(folder, i + ".bin");
                Assert.Contains("Invalid PTR service configuration.", RouteTool("{\"ptr_url\": \"" + refused[i][0] + "\", \"ptr_certificate_sha256\": \"" + refused[i][1] + "\"}", blob));
                // A refused route leaves no blob behind.
                Assert.False(File.Exists(blob));
            }
        }
    }
}
