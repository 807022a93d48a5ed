using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ReFragmentedLauncher.Tests {
    public class SettingsTests {
        const string File1 = "<settings><graphics>low</graphics><fullscreen>false</fullscreen><render_scale>0.5</render_scale>" +
            "<language>fr</language><audio><master>0.25</master></audio><mystery>7</mystery></settings>";
        readonly string root = Scratch.Folder(), path;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own root. The tests expect
        /// settings.xml in Settings/Public beside the Data folder that holds Client, which must
        /// exist.
        /// </summary>
        public SettingsTests() {
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            SettingsStore.Client = Path.Combine(root, "Data", "Re-Fragment.exe");
            File.WriteAllText(SettingsStore.Client, "");
            LauncherConfig.FilePath = Path.Combine(root, "Data", "launcher.json");
            path = Path.Combine(root, "Settings", "Public", "settings.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, File1);
        }

        /// <summary>
        /// Single throws unless exactly one button has this text.
        /// </summary>
        static Button Click(Form dialog, string text) {
            var button = Scratch.All<Button>(dialog).Single(b => b.Text == text);
            button.PerformClick();
            return button;
        }

        [Fact]
        public void ReadLetsFileValuesWinOverProfileInheritedAndDerivedValues() {
            // render_scale, language and master come from File1; vsync, ui_scale, display_mode and
            // backend are not in it.
            var values = SettingsStore.Object(SettingsStore.Read()["settings"]);
            Assert.Equal(0.5m, values["render_scale"]);
            Assert.Equal(false, values["vsync"]);
            Assert.Equal(0.5m, values["ui_scale"]);
            Assert.Equal("windowed", values["display_mode"]);
            Assert.Equal("fr", values["language"]);
            Assert.Equal(0.25m, SettingsStore.Object(values["audio"])["master"]);
            Assert.Equal("dx11", values["backend"]);
        }

        [Fact]
        public void SaveWritesOnlyTheChangedElementAndTheIsoFolderIntoLauncherJson() {
            var config = LauncherConfig.Load();
            using (var dialog = new SettingsDialog(SettingsStore.Read(), config)) {
                dialog.Show();
                Scratch.All<CheckBox>(dialog).Single().Checked = true;
                // A NumericUpDown hosts its own text box as a child, which All also finds, so it
                // is left out.
                Scratch.All<TextBox>(dialog).Single(box => !(box.Parent is UpDownBase)).Text = Path.Combine(root, "Games", "Iso");
                Click(dialog, "Save");
            }
            // Only vsync is appended; the declaration is added and every other element, mystery
            // included, stays unchanged.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + File1.Replace("</settings>", "<vsync>true</vsync></settings>"), File.ReadAllText(path));
            Assert.Equal(Path.Combine(root, "Games", "Iso"), config.iso_directory);
            // On disk the ISO folder is saved relative to root.
            Assert.Equal(Path.Combine("Games", "Iso"), Updates.Json.Deserialize<LauncherConfig>(File.ReadAllText(LauncherConfig.FilePath)).iso_directory);
        }

        [Fact]
        public void SaveRefusesAFileChangedAfterRead() {
            var model = SettingsStore.Read();
            // Changes the file between Read and Save.
            File.WriteAllText(path, "<settings><vsync>true</vsync></settings>");
            Assert.Equal("Settings changed. Reopen Settings.", Assert.Throws<IOException>(() => SettingsStore.Save(model)).Message);
            Assert.Equal("<settings><vsync>true</vsync></settings>", File.ReadAllText(path));
        }

        [Fact]
        public void ResetDefaultsKeepsBackend() {
            File.WriteAllText(path, "<settings><backend>vulkan</backend><audio><master>0.25</master></audio></settings>");
            using (var dialog = new SettingsDialog(SettingsStore.Read(), LauncherConfig.Load())) {
                dialog.Show();
                Click(dialog, "Reset Defaults");
                var values = SettingsStore.Object(dialog.Model["settings"]);
                Assert.Equal("vulkan", values["backend"]);
                Assert.True(SettingsStore.Equal(0.8m, SettingsStore.Object(values["audio"])["master"]));
                // The master volume 0.8 shows as 80 on the one NumericUpDown.
                Assert.Equal(80, Scratch.All<NumericUpDown>(dialog).Single().Value);
            }
        }
    }
}
