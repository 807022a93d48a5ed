/*
 * Starts the launcher window after reading command-line options, and holds the settings and
 * configuration logic behind it. SettingsStore builds a settings model from a JSON catalog
 * embedded in the assembly and the game's settings.xml, then writes back only the keys that
 * changed, and only if the file on disk is still the one it read. LauncherConfig reads and writes
 * launcher.json, keeping paths relative to the package folder on disk and absolute in memory.
 * SettingsDialog builds its pages from the catalog and edits the model's settings dictionary in
 * place, so a Save call writes what the user changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;

namespace ReFragmentedLauncher
{
    static class Program
    {
        /// <summary>
        /// Read once from the running executable and used as the icon for the settings dialog.
        /// </summary>
        internal static readonly Icon AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        [STAThread]
        static void Main(string[] args)
        {
            // Both calls must come before any window is created, because
            // SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Sets TLS 1.2 for the whole process before any web request can be made.
            ServicePointSetup();
            // The --client and --config options take the next argument through ++i, so that value
            // is not scanned again as an option. An option left at the end with no value is
            // ignored, as is any unknown argument. For example, "--config a.json --ptr" sets
            // FilePath to the full path of a.json and turns on StartPtr.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--client" && i + 1 < args.Length)
                    SettingsStore.Client = Path.GetFullPath(args[++i]);
                else if (args[i] == "--config" && i + 1 < args.Length)
                    LauncherConfig.FilePath = Path.GetFullPath(args[++i]);
                else if (args[i] == "--ptr")
                    StartPtr = true;
            }
            // An exception that escapes the message loop is shown in a message box, and then Main
            // returns and the process ends.
            try { Application.Run(new Launcher()); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ".hack //Re-Fragment", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        static void ServicePointSetup() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        /// <summary>
        /// Set only by the --ptr argument, before the launcher window is created.
        /// </summary>
        internal static bool StartPtr;
    }

    static class SettingsStore
    {
        /// <summary>
        /// Full path of the game executable. It is used both to find the running game and to locate
        /// its settings file.
        /// </summary>
        internal static string Client;
        /// <summary>
        /// JSON text longer than 1048576 characters (1 MiB) is rejected by this serializer.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer
            { MaxJsonLength = 1048576 };
        /// <summary>
        /// Read once when the type is first initialized. If the resource is absent, the
        /// StreamReader constructor throws on the null stream, the static initializer fails, and
        /// every later use of SettingsStore throws.
        /// </summary>
        static readonly string catalogText = ReadCatalog();

        static string ReadCatalog()
        {
            using (var stream = typeof(SettingsStore).Assembly.GetManifestResourceStream("settings-catalog.json"))
            using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
        }

        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt; and arrays
        /// into object[]. These casts throw InvalidCastException when the catalog has some other
        /// shape.
        /// </summary>
        internal static Dictionary<string, object> Object(object value) { return (Dictionary<string, object>)value; }
        internal static object[] Array(object value) { return (object[])value; }

        /// <summary>
        /// Looks up candidate processes by file name without extension, then compares full paths
        /// case-insensitively. A process whose main module cannot be read is counted as the game,
        /// so saving is refused whenever the path cannot be checked. Each Process object is
        /// disposed.
        /// </summary>
        internal static bool Running()
        {
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Client)))
                using (process)
                    try { if (string.Equals(process.MainModule.FileName, Client, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch { return true; }
            return false;
        }

        /// <summary>
        /// Deep-merges patch into target in place. Nested dictionaries are merged key by key, and a
        /// non-dictionary target value is first replaced by an empty one. Scalars and arrays
        /// overwrite. Example: target {a:{b:1,c:2}} with patch {a:{b:5}} becomes {a:{b:5,c:2}}.
        /// </summary>
        internal static void Merge(Dictionary<string, object> target, Dictionary<string, object> patch)
        {
            foreach (var pair in patch)
            {
                if (pair.Value is Dictionary<string, object>)
                {
                    if (!target.ContainsKey(pair.Key) || !(target[pair.Key] is Dictionary<string, object>))
                        target[pair.Key] = new Dictionary<string, object>();
                    Merge(Object(target[pair.Key]), Object(pair.Value));
                }
                else target[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// Null equals only null. Bools and strings use Equals, so "1" never equals 1. Anything
        /// else is converted to double and compared within 0.00001, so an int 1 and a decimal 1.0
        /// count as equal. A value that cannot be converted to double throws.
        /// </summary>
        internal static bool Equal(object left, object right)
        {
            if (left == null || right == null) return left == null && right == null;
            if (left is bool || right is bool || left is string || right is string) return left.Equals(right);
            return Math.Abs(Convert.ToDouble(left, CultureInfo.InvariantCulture) -
                Convert.ToDouble(right, CultureInfo.InvariantCulture)) < 0.00001;
        }

        /// <summary>
        /// Subset test: every key of patch must exist in data with an equal value, checked
        /// recursively. Extra keys in data are ignored, and an empty patch matches anything. A
        /// nested patch where data holds a non-dictionary throws InvalidCastException.
        /// </summary>
        internal static bool Matches(Dictionary<string, object> data, Dictionary<string, object> patch)
        {
            foreach (var pair in patch)
            {
                if (!data.ContainsKey(pair.Key)) return false;
                if (pair.Value is Dictionary<string, object>)
                {
                    if (!Matches(Object(data[pair.Key]), Object(pair.Value))) return false;
                }
                else if (!Equal(data[pair.Key], pair.Value)) return false;
            }
            return true;
        }

        /// <summary>
        /// Follows only the first key at each level of shape down to a leaf. For example, shape
        /// {video:{gamma:0}} returns data["video"]["gamma"]. An empty shape throws from First, and
        /// a missing key throws KeyNotFoundException.
        /// </summary>
        internal static object Scalar(Dictionary<string, object> data, Dictionary<string, object> shape)
        {
            var pair = shape.First();
            return pair.Value is Dictionary<string, object> ? Scalar(Object(data[pair.Key]), Object(pair.Value)) : data[pair.Key];
        }

        /// <summary>
        /// Mirrors Scalar to build a single-path patch for Merge. Shape {video:{gamma:0}} with
        /// value 0.8 gives {video:{gamma:0.8}}.
        /// </summary>
        internal static Dictionary<string, object> WithScalar(Dictionary<string, object> shape, object value)
        {
            var pair = shape.First();
            return new Dictionary<string, object> { { pair.Key,
                pair.Value is Dictionary<string, object> ? WithScalar(Object(pair.Value), value) : value } };
        }

        /// <summary>
        /// Deep copy through a JSON round trip, so the result shares no dictionaries or arrays with
        /// the input.
        /// </summary>
        internal static object Copy(object value) { return Json.DeserializeObject(Json.Serialize(value)); }
        static string SettingsPath { get { return Updates.PreferencesPath(Client); } }

        /// <summary>
        /// A missing file gives "missing" rather than a hash, so an absent file and an empty file
        /// get different fingerprints.
        /// </summary>
        static string Fingerprint(byte[] bytes)
        {
            if (bytes == null) return "missing";
            using (var hash = SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(bytes));
        }

        static XmlDocument Document(string text)
        {
            // PreserveWhitespace keeps the file's existing layout when the document is saved
            // again. DTDs are prohibited, external resolution is disabled, and input is capped at
            // 1048576 characters.
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(text),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                    MaxCharactersInDocument = 1048576 }))
                document.Load(reader);
            // The root element must be named "settings"; any other root, or none, is rejected.
            if (document.DocumentElement == null || document.DocumentElement.Name != "settings")
                throw new IOException("Invalid settings.xml.");
            return document;
        }

        /// <summary>
        /// Walks the keys of the catalog, not the XML, so unknown elements are never read. The key
        /// list is copied because values is assigned during the loop. A missing element keeps its
        /// default. The default value's type picks the parse: a bool uses XmlConvert ("true" or
        /// "1"), a string keeps the untrimmed text, and a null default is read as text only if
        /// nullable marks it "string", otherwise as a decimal. Malformed text throws
        /// FormatException.
        /// </summary>
        static void ReadValues(XmlElement parent, Dictionary<string, object> values,
            Dictionary<string, object> nullable)
        {
            foreach (string key in new List<string>(values.Keys))
            {
                XmlElement element = parent[key];
                if (element == null) continue;
                Dictionary<string, object> child = values[key] as Dictionary<string, object>;
                if (child != null) { ReadValues(element, child, nullable); continue; }
                object value = values[key];
                if (value is bool) values[key] = XmlConvert.ToBoolean(element.InnerText.Trim());
                else if (value is string || (value == null && nullable.ContainsKey(key) && (string)nullable[key] == "string"))
                    values[key] = element.InnerText;
                else values[key] = XmlConvert.ToDecimal(element.InnerText.Trim());
            }
        }

        /// <summary>
        /// Builds a fresh model from the catalog each time, starting from a deep copy of its
        /// defaults and overlaying values found in the XML. Each later step fills only keys that
        /// have no element in the file. Profiles run before inherited keys, so an inherited key can
        /// copy a value a profile just set. The model also carries an untouched copy of the values,
        /// the parsed document and the file's fingerprint, all of which Save needs.
        /// </summary>
        internal static Dictionary<string, object> Read()
        {
            var model = Object(Json.DeserializeObject(catalogText));
            var values = Object(Copy(model["defaults"]));
            byte[] bytes = File.Exists(SettingsPath) ? File.ReadAllBytes(SettingsPath) : null;
            // With no file, the catalog's template is parsed instead. A leading U+FEFF is stripped
            // because Encoding.GetString keeps a UTF-8 byte order mark as a character.
            XmlDocument document = Document(bytes == null ? (string)model["template"] :
                Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            ReadValues(document.DocumentElement, values, Object(model["nullable"]));
            var profiles = Object(model["profiles"]);
            object profile;
            if (profiles.TryGetValue((string)values["graphics"], out profile))
                foreach (var pair in Object(profile))
                    if (document.DocumentElement[pair.Key] == null) values[pair.Key] = pair.Value;
            foreach (var pair in Object(model["inherited"]))
                if (document.DocumentElement[pair.Key] == null) values[pair.Key] = values[(string)pair.Value];
            if (document.DocumentElement["display_mode"] == null)
                values["display_mode"] = Convert.ToBoolean(values["fullscreen"]) ? "borderless" : "windowed";
            model["settings"] = values;
            model["original"] = Copy(values);
            model["document"] = document;
            model["fingerprint"] = Fingerprint(bytes);
            return model;
        }

        /// <summary>
        /// Adds a server_address element at the start of the root in the in-memory document, only
        /// if the file has none. It is not part of the values, so WriteChanges never touches it,
        /// but Save writes it out with the rest of the document.
        /// </summary>
        internal static Dictionary<string, object> ReadPublic(string endpoint)
        {
            var model = Read();
            var document = (XmlDocument)model["document"];
            if (document.DocumentElement["server_address"] == null)
            {
                var element = document.CreateElement("server_address");
                element.InnerText = endpoint;
                document.DocumentElement.PrependChild(element);
            }
            return model;
        }

        /// <summary>
        /// Projects values onto the keys of shape, recursively. For example, shape {a:0,b:0} over
        /// values {a:1,b:2,c:3} gives {a:1,b:2}. A shape key missing from values throws.
        /// </summary>
        internal static Dictionary<string, object> Current(Dictionary<string, object> values,
            Dictionary<string, object> shape)
        {
            var current = new Dictionary<string, object>();
            foreach (var pair in shape)
                current[pair.Key] = pair.Value is Dictionary<string, object> ?
                    Current(Object(values[pair.Key]), Object(pair.Value)) : values[pair.Key];
            return current;
        }

        /// <summary>
        /// Touches only keys whose value differs from the snapshot taken at read time, so unchanged
        /// elements keep their original text. Two nested dictionaries count as unchanged when each
        /// matches the other. A null value removes its element. New elements are appended at the
        /// end of their parent. A changed dictionary is compared child by child against its old
        /// counterpart, or against an empty one, so every child is written.
        /// </summary>
        static void WriteChanges(XmlElement parent, Dictionary<string, object> values,
            Dictionary<string, object> original)
        {
            foreach (var pair in values)
            {
                object old;
                original.TryGetValue(pair.Key, out old);
                var child = pair.Value as Dictionary<string, object>;
                if (child == null && Equal(pair.Value, old)) continue;
                if (child != null && old is Dictionary<string, object> && Matches(child, Object(old)) &&
                    Matches(Object(old), child)) continue;
                XmlElement element = parent[pair.Key];
                if (pair.Value == null)
                {
                    if (element != null) parent.RemoveChild(element);
                    continue;
                }
                if (element == null) { element = parent.OwnerDocument.CreateElement(pair.Key); parent.AppendChild(element); }
                if (child != null) WriteChanges(element, child, old as Dictionary<string, object> ?? new Dictionary<string, object>());
                else element.InnerText = pair.Value is bool ? XmlConvert.ToString((bool)pair.Value) :
                    Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Refuses to write while the game is running or when the file no longer has the
        /// fingerprint taken at read time. The fingerprint is checked again after the temporary
        /// file is written, to narrow the window for a concurrent change. Changes are applied to a
        /// clone, so a failure leaves the model's document as it was. On success the model's
        /// fingerprint, document and snapshot become the new baseline for a later Save.
        /// </summary>
        internal static void Save(Dictionary<string, object> model)
        {
            if (Running()) throw new IOException("Close the game to save settings.");
            string path = SettingsPath;
            var current = File.Exists(path) ? File.ReadAllBytes(path) : null;
            if ((string)model["fingerprint"] != Fingerprint(current))
                throw new IOException("Settings changed. Reopen Settings.");
            var document = (XmlDocument)((XmlDocument)model["document"]).CloneNode(true);
            WriteChanges(document.DocumentElement, Object(model["settings"]), Object(model["original"]));
            var isoDirectory = document.DocumentElement["iso_directory"];
            // The iso_directory element is dropped from every saved file. The ISO folder is kept
            // in launcher.json through LauncherConfig.
            if (isoDirectory != null) document.DocumentElement.RemoveChild(isoDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary file sits next to the target, so Replace or Move stays on the same
            // volume. The GUID keeps concurrent saves from sharing a name.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // Written as UTF-8 without a byte order mark and without re-indenting, because the
                // preserved whitespace already carries the layout.
                using (var writer = XmlWriter.Create(temporary,
                    new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false }))
                    document.Save(writer);
                current = File.Exists(path) ? File.ReadAllBytes(path) : null;
                if ((string)model["fingerprint"] != Fingerprint(current))
                    throw new IOException("Settings changed. Reopen Settings.");
                // File.Replace needs an existing destination, so a first save moves the file into
                // place instead.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
                model["fingerprint"] = Fingerprint(File.ReadAllBytes(path));
                model["document"] = document;
                model["original"] = Copy(model["settings"]);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Public fields bind by name to launcher.json keys. The internal fields are not serialized,
    /// because JavaScriptSerializer handles only public members.
    /// </summary>
    sealed class LauncherConfig
    {
        public string public_client = "";
        internal bool embeddedPtrRoute;
        /// <summary>
        /// Defaults to Data/launcher.json under the application folder. The --config argument
        /// replaces it before Load runs.
        /// </summary>
        internal static string FilePath = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "Data", "launcher.json");
        public string public_endpoint = "";
        public string public_sha256 = "";
        public bool public_split_settings;
        public string iso_directory = "";
        public string ptr_client = "";
        public string ptr_url = "";
        public string ptr_certificate_sha256 = "";
        public string patch_tool_sha256 = "";
        public string public_url = "";
        public string public_certificate_sha256 = "";
        public string public_version = "v0.1.423a";
        internal bool publicUpdate;

        /// <summary>
        /// The parent of the config file's folder. For example, C:\Game\Data\launcher.json gives
        /// C:\Game.
        /// </summary>
        static string PackageRoot { get {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FilePath)), ".."));
        } }

        /// <summary>
        /// Resolves a relative path against PackageRoot. An already absolute path passes through
        /// Path.Combine unchanged, and an empty path stays "".
        /// </summary>
        static string Absolute(string path)
        {
            return string.IsNullOrEmpty(path) ? "" : Path.GetFullPath(Path.Combine(PackageRoot, path));
        }

        /// <summary>
        /// Inverse of Absolute: a path inside PackageRoot becomes relative, and any other path
        /// stays absolute. A separator is appended to the root so that C:\GameOther is not taken as
        /// inside C:\Game. Example: C:\Game\Iso\a gives Iso\a.
        /// </summary>
        static string Portable(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string root = PackageRoot + Path.DirectorySeparatorChar;
            string full = Absolute(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : full;
        }

        /// <summary>
        /// A missing file gives defaults. Client paths and the ISO folder become absolute, with
        /// "Data/Re-Fragment PTR.exe" and "Iso" filling blanks. A route from Bootstrap.Read is used
        /// only when launcher.json has no ptr_url, and it is flagged so that Save does not persist
        /// it.
        /// </summary>
        internal static LauncherConfig Load()
        {
            var configuration = File.Exists(FilePath) ?
                Updates.Json.Deserialize<LauncherConfig>(File.ReadAllText(FilePath)) : new LauncherConfig();
            configuration.public_client = Absolute(configuration.public_client);
            configuration.ptr_client = Absolute(string.IsNullOrEmpty(configuration.ptr_client) ?
                "Data/Re-Fragment PTR.exe" : configuration.ptr_client);
            configuration.iso_directory = Absolute(string.IsNullOrWhiteSpace(configuration.iso_directory) ?
                "Iso" : configuration.iso_directory);
            if (string.IsNullOrEmpty(configuration.ptr_url))
            {
                PtrRoute route = Bootstrap.Read();
                if (route != null)
                {
                    configuration.ptr_url = route.ptr_url;
                    configuration.ptr_certificate_sha256 = route.ptr_certificate_sha256;
                    configuration.embeddedPtrRoute = true;
                }
            }
            Updates.RestorePublicReceipt(configuration);
            return configuration;
        }

        internal void Save()
        {
            // Works on a JSON round-trip copy, so the absolute paths held in memory are left as
            // they are while relative ones are written.
            var portable = Updates.Json.Deserialize<LauncherConfig>(Updates.Json.Serialize(this));
            portable.public_client = Portable(public_client);
            portable.ptr_client = Portable(ptr_client);
            portable.iso_directory = Portable(iso_directory);
            if (embeddedPtrRoute)
            {
                portable.ptr_url = "";
                portable.ptr_certificate_sha256 = "";
            }
            Updates.Atomic(FilePath, Updates.Json.Serialize(portable));
        }

        /// <summary>
        /// A blank entry means "Iso", and the path is made absolute before comparing. An unchanged
        /// path, compared case-insensitively, skips the write. If saving fails, the previous value
        /// is restored before the exception propagates.
        /// </summary>
        internal void SaveIsoDirectory(string directory)
        {
            string normalized = Absolute(string.IsNullOrWhiteSpace(directory) ? "Iso" : directory.Trim());
            if (string.Equals(normalized, iso_directory, StringComparison.OrdinalIgnoreCase)) return;
            string previous = iso_directory;
            iso_directory = normalized;
            try { Save(); }
            catch { iso_directory = previous; throw; }
        }

        /// <summary>
        /// Puts the public channel's URL, certificate hash and client into the ptr_* fields and
        /// sets publicUpdate. All other fields keep their defaults.
        /// </summary>
        internal LauncherConfig PublicUpdates()
        {
            return new LauncherConfig { ptr_url = public_url,
                ptr_certificate_sha256 = public_certificate_sha256, ptr_client = public_client,
                patch_tool_sha256 = patch_tool_sha256, publicUpdate = true };
        }
    }

    /// <summary>
    /// The patch types below are plain JSON shapes whose public fields bind by name.
    /// </summary>
    sealed class PatchFile
    {
        public string path;
        public string sha256;
        public long size;
    }

    sealed class PatchChange
    {
        public string path;
        public string before;
        public string after;
        public string delta;
        public long size;
        public long delta_size;
    }

    sealed class PatchRelease
    {
        public string version;
        public PatchFile[] files;
        public PatchChange[] changes;
    }

    sealed class PatchBootstrap
    {
        public PatchFile[] files;
        public PatchRelease target;
    }

    /// <summary>
    /// Every input control registers a refresh action that reads the shared values. An edit calls
    /// Changed, which merges a patch and reruns every refresh action, so presets, dependent
    /// controls and enabled states stay in step. The updating flag stops events raised by those
    /// refreshes from feeding back into Changed.
    /// </summary>
    sealed class SettingsDialog : Form
    {
        /// <summary>
        /// ToString supplies the text the combo box shows.
        /// </summary>
        internal sealed class Choice
        {
            internal string Label;
            internal Dictionary<string, object> Patch;
            public override string ToString() { return Label; }
        }

        internal readonly Dictionary<string, object> Model;
        /// <summary>
        /// The same dictionary as Model["settings"], so edits go straight into what
        /// SettingsStore.Save writes.
        /// </summary>
        readonly Dictionary<string, object> values;
        bool updating;
        /// <summary>
        /// Kept outside the settings values because it is saved through LauncherConfig, not
        /// settings.xml.
        /// </summary>
        string isoDirectory;
        readonly LauncherConfig config;
        readonly ListBox categories = new ListBox();
        readonly Panel content = new Panel();
        readonly Label message = new Label();
        readonly List<Panel> pages = new List<Panel>();
        readonly List<Action> refresh = new List<Action>();

        internal SettingsDialog(Dictionary<string, object> model, LauncherConfig config)
        {
            this.config = config;
            isoDirectory = config.iso_directory;
            Model = model;
            values = SettingsStore.Object(model["settings"]);
            Text = "Settings";
            Icon = Program.AppIcon;
            Font = new Font("Segoe UI", 9);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(690, 480);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            categories.SetBounds(10, 10, 120, 422);
            categories.IntegralHeight = false;
            content.SetBounds(140, 10, 540, 422);
            content.BorderStyle = BorderStyle.FixedSingle;
            content.BackColor = SystemColors.Window;
            Controls.AddRange(new Control[] { categories, content });
            // One page per catalog entry. Its scroll height comes from the final y after all rows
            // are placed.
            foreach (object raw in SettingsStore.Array(model["pages"]))
            {
                var page = SettingsStore.Object(raw);
                categories.Items.Add((string)page["label"]);
                var panel = NewPage();
                int y = 10;
                foreach (object rawRow in SettingsStore.Array(page["controls"]))
                    AddControl(panel, SettingsStore.Object(rawRow), ref y);
                panel.AutoScrollMinSize = new Size(0, y + 8);
            }
            // The ISO page is added last, so its index equals the number of catalog pages. The
            // pages list and the category list keep the same order.
            categories.Items.Add("ISO");
            AddFolder(NewPage());
            categories.SelectedIndexChanged += delegate
            {
                for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == categories.SelectedIndex;
            };
            var reset = new Button { Text = "Reset Defaults" };
            reset.SetBounds(10, 442, 110, 28);
            var save = new Button { Text = "Save" };
            save.SetBounds(510, 442, 80, 28);
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            cancel.SetBounds(600, 442, 80, 28);
            message.SetBounds(130, 442, 370, 28);
            message.TextAlign = ContentAlignment.MiddleLeft;
            message.AutoEllipsis = true;
            Controls.AddRange(new Control[] { reset, message, save, cancel });
            CancelButton = cancel;
            // Keeps the current backend value across the reset. The dictionary is cleared in place
            // because the model refers to this same instance.
            reset.Click += delegate
            {
                object backend = values["backend"];
                values.Clear();
                SettingsStore.Merge(values, SettingsStore.Object(SettingsStore.Copy(model["defaults"])));
                values["backend"] = backend;
                RefreshValues();
            };
            // Settings are saved before the ISO folder, so a settings failure leaves launcher.json
            // untouched. If the ISO save fails, settings.xml has already been written. Any error
            // is shown in the message label, and the dialog stays open.
            save.Click += delegate
            {
                try
                {
                    SettingsStore.Save(Model);
                    config.SaveIsoDirectory(isoDirectory);
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex) { message.Text = ex.Message; }
            };
            // Syncs every control before display. Selecting index 0 fires the handler that makes
            // the first page visible.
            RefreshValues();
            categories.SelectedIndex = 0;
        }

        Panel NewPage()
        {
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false,
                BackColor = SystemColors.Window };
            pages.Add(panel);
            content.Controls.Add(panel);
            return panel;
        }

        void RefreshValues()
        {
            // The finally block clears the flag even if a refresh action throws.
            updating = true;
            try { foreach (Action action in refresh) action(); }
            finally { updating = false; }
        }

        /// <summary>
        /// Changes made during a refresh are ignored, so updating a control in code never merges
        /// again. Every control is refreshed afterwards because one patch can change values shown
        /// by several controls.
        /// </summary>
        void Changed(Dictionary<string, object> patch)
        {
            if (updating) return;
            SettingsStore.Merge(values, patch);
            message.Text = "";
            RefreshValues();
        }

        /// <summary>
        /// A heading row advances y by 36 pixels, and every other row by 34. The row's "current"
        /// entry names the setting or settings the control reads.
        /// </summary>
        void AddControl(Panel page, Dictionary<string, object> row, ref int y)
        {
            string kind = (string)row["kind"];
            var label = new Label { Text = (string)row["label"], AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft };
            label.SetBounds(12, y, 235, 28);
            page.Controls.Add(label);
            if (kind == "heading")
            {
                label.Font = new Font(Font, FontStyle.Bold);
                y += 36;
                return;
            }
            var shape = SettingsStore.Object(row["current"]);
            Control control;
            if (kind == "choice")
            {
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (object raw in SettingsStore.Array(row["choices"]))
                {
                    var choice = SettingsStore.Object(raw);
                    combo.Items.Add(new Choice { Label = (string)choice["label"],
                        Patch = SettingsStore.Object(choice["patch"]) });
                }
                Choice custom = null;
                refresh.Add(delegate
                {
                    // The first preset whose patch matches the current values is selected. When
                    // none matches, the one "Custom" entry, added the first time, takes the current
                    // values so the combo still shows a selection.
                    var match = combo.Items.Cast<Choice>().FirstOrDefault(c => SettingsStore.Matches(values, c.Patch));
                    if (match == null)
                    {
                        if (custom == null) combo.Items.Add(custom = new Choice { Label = "Custom" });
                        custom.Patch = SettingsStore.Current(values, shape);
                        match = custom;
                    }
                    // Setting SelectedItem raises SelectedIndexChanged, but updating is true here,
                    // so Changed returns at once.
                    combo.SelectedItem = match;
                });
                combo.SelectedIndexChanged += delegate
                {
                    if (combo.SelectedItem != null) Changed(((Choice)combo.SelectedItem).Patch);
                };
                control = combo;
            }
            else if (kind == "boolean")
            {
                var check = new CheckBox();
                refresh.Add(delegate { check.Checked = Convert.ToBoolean(SettingsStore.Scalar(values, shape)); });
                check.CheckedChanged += delegate { Changed(SettingsStore.WithScalar(shape, check.Checked)); };
                control = check;
            }
            else if (kind == "number")
            {
                // The setting is stored as a fraction and shown as a whole percentage. For
                // example, min 0.5 and max 2 give a range of 50 to 200, a stored 1.25 shows as
                // 125, and entering 80 stores 0.8.
                var number = new NumericUpDown { Minimum = Convert.ToDecimal(row["min"]) * 100,
                    Maximum = Convert.ToDecimal(row["max"]) * 100, Increment = 1, DecimalPlaces = 0 };
                refresh.Add(delegate
                {
                    // Clamped because the NumericUpDown.Value setter throws outside
                    // Minimum..Maximum.
                    number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum,
                        Convert.ToDecimal(SettingsStore.Scalar(values, shape)) * 100));
                });
                number.ValueChanged += delegate
                { Changed(SettingsStore.WithScalar(shape, number.Value / 100)); };
                label.Text = (string)row["label"] + " (%)";
                control = number;
            }
            else if (kind == "color")
            {
                var button = new Button { UseVisualStyleBackColor = false };
                refresh.Add(delegate
                {
                    // Stored as a 24-bit RGB integer. Alpha is forced to opaque for display and
                    // masked off when stored, so 0x336699 shows as an opaque color and is saved
                    // back as 0x336699.
                    button.BackColor = Color.FromArgb(unchecked((int)0xFF000000) |
                        Convert.ToInt32(SettingsStore.Scalar(values, shape)));
                });
                button.Click += delegate
                {
                    using (var dialog = new ColorDialog { Color = button.BackColor, FullOpen = true })
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                            Changed(SettingsStore.WithScalar(shape, dialog.Color.ToArgb() & 0x00FFFFFF));
                };
                control = button;
            }
            else if (kind == "button")
            {
                var button = new Button { Text = (string)row["label"] };
                // Applies the row's fixed patch, like choosing a preset.
                button.Click += delegate { Changed(SettingsStore.Object(row["patch"])); };
                control = button;
            }
            else control = new Label { Text = (string)row["display"], TextAlign = ContentAlignment.MiddleLeft };
            control.SetBounds(255, y + 2, 250, 26); page.Controls.Add(control);
            // The control is enabled only while the named top-level value equals the condition's
            // value. This is rechecked on every refresh.
            if (row.ContainsKey("condition") && row["condition"] is Dictionary<string, object>)
            {
                var condition = SettingsStore.Object(row["condition"]);
                refresh.Add(delegate
                { control.Enabled = SettingsStore.Equal(values[(string)condition["field"]], condition["value"]); });
            }
            y += 34;
        }

        void AddFolder(Panel page)
        {
            var label = new Label { Text = "ISO directory", AutoSize = true, Location = new Point(12, 14) };
            var path = new TextBox();
            path.SetBounds(12, 42, 493, 24);
            var browse = new Button { Text = "Browse..." };
            browse.SetBounds(405, 76, 100, 28);
            page.Controls.AddRange(new Control[] { label, path, browse });
            refresh.Add(delegate { path.Text = isoDirectory; });
            // Edits are ignored during a refresh, so filling the box in code does not overwrite
            // the stored value. The text is kept trimmed but not checked here; SaveIsoDirectory
            // turns a blank entry into "Iso".
            path.TextChanged += delegate { if (!updating) isoDirectory = path.Text.Trim(); };
            browse.Click += delegate
            {
                // A chosen folder is written into the text box, whose TextChanged handler then
                // updates isoDirectory.
                using (var dialog = new FolderBrowserDialog { Description = "ISO directory",
                    SelectedPath = path.Text, ShowNewFolderButton = false })
                    if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.SelectedPath;
            };
        }
    }
}
