/*
 * A WinForms window that lets the user switch between a public and a PTR game client, check each
 * for updates, install them and launch the game. When the form is shown it runs the check for the
 * active mode. That check sets the Play button's caption to Play, Update or Download, and a Play
 * click branches on that caption and the mode. Update work runs on the thread pool, and progress
 * is reported back to the UI thread. SetBusy disables the buttons and blocks closing while that
 * work runs. The config is loaded once and saved after each change, and SettingsStore.Client is
 * kept pointing at the active mode's client.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ReFragmentedLauncher {
	internal sealed class Launcher : Form {
		private readonly PictureBox banner = new PictureBox();
		private readonly Label status = new Label();
		private readonly RichTextBox notes = new RichTextBox();
		/// <summary>
		/// The PTR credentials and notes exist only in memory. ptrNotes stays null until a PTR
		/// update supplies notes, so LoadNotes falls back to patch.txt until then.
		/// </summary>
		private string ptrUsername = "", ptrPassword = "", ptrNotes;
		/// <summary>
		/// Both banners are loaded once and swapped into the PictureBox when the mode changes.
		/// Dispose releases them.
		/// </summary>
		private readonly Image publicBanner, ptrBanner;
		private bool ptr;
		/// <summary>
		/// Set only through SetBusy. The FormClosing handler cancels any close while it is true.
		/// </summary>
		private bool busy;

		private readonly LauncherConfig config;
		private readonly Button play = new Button();
		private readonly Button settings = new Button();
		private readonly Button server = new Button();
		private readonly ProgressBar progress = new ProgressBar();

		internal Launcher() {
			config = LauncherConfig.Load();
			if (!string.IsNullOrEmpty(SettingsStore.Client)) config.public_client = SettingsStore.Client;
			ptr = Program.StartPtr;
			SettingsStore.Client = ptr ? config.ptr_client : config.public_client;
			Text = "Re-Fragment Launcher"; Icon = Program.AppIcon; Font = new Font("Segoe UI", 9F);
			AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(560, 440); FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = SystemColors.Window;
			var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Assets");
			publicBanner = Image.FromFile(Path.Combine(dir, "banner-public.png"));
			ptrBanner = Image.FromFile(Path.Combine(dir, "banner-ptr.png"));
			banner.SetBounds(6, 6, 548, 105); banner.SizeMode = PictureBoxSizeMode.StretchImage; banner.Image = ptr ? ptrBanner : publicBanner;
			Controls.Add(banner);
			notes.ReadOnly = true; notes.DetectUrls = false; notes.BorderStyle = BorderStyle.FixedSingle; notes.BackColor = SystemColors.Window; notes.Font = Font; notes.TabStop = false;
			notes.ScrollBars = RichTextBoxScrollBars.Vertical; notes.SetBounds(6, 117, 548, 246); LoadNotes(notes); Controls.Add(notes);
			play.Text = "Play"; settings.Text = "Settings"; server.Text = "Server";
			play.SetBounds(25, 372, 110, 27); settings.SetBounds(225, 372, 110, 27); server.SetBounds(425, 372, 110, 27);
			Controls.AddRange(new Control[] { play, settings, server });
			progress.SetBounds(9, 405, 542, 8); Controls.Add(progress);
			status.Text = ""; status.TextAlign = ContentAlignment.MiddleCenter; status.AutoEllipsis = true; status.SetBounds(8, 416, 544, 19); Controls.Add(status);
			// The Play caption doubles as state: Execute reads play.Text to decide between
			// launching, updating and downloading.
			play.Click += async delegate { await Execute(); };
			settings.Click += delegate { OpenSettings(); };
			server.Click += delegate { SelectServer(); };
			FormClosing += delegate(object sender, FormClosingEventArgs e) {
				if (busy) e.Cancel = true;
			};
			// The check starts on Shown rather than in the constructor, so the window is visible
			// while the network lookup runs.
			Shown += async delegate { if (ptr) await CheckPtr(); else await CheckPublic(); };
		}
		/// <summary>
		/// With no public_url the caption stays "Play" and no lookup happens. Otherwise the latest
		/// feed version is compared with the installed one. On an exception the status is cleared
		/// and the caption stays "Play".
		/// </summary>
		private async Task CheckPublic() {
			play.Text = "Play";
			if (string.IsNullOrEmpty(config.public_url)) return;
			SetBusy(true);
			status.Text = "Checking for updates...";
			try {
				var latest = await Task.Run(delegate { return Updates.Latest(config.PublicUpdates()); });
				var installed = Updates.Installed(config.public_client);
				// When the client reports no version, the version saved by the last update is used
				// for the comparison.
				if (string.IsNullOrEmpty(installed)) installed = config.public_version;
				var current = latest == installed;
				play.Text = current ? "Play" : "Update";
				status.Text = current ? "Ready to play" : "Update available";
			} catch {
				status.Text = "";
			} finally {
				SetBusy(false);
			}
		}
		/// <summary>
		/// Play is enabled only when idle and, in PTR mode, only when a ptr_url is configured.
		/// Settings in PTR mode also needs the PTR client file to exist.
		/// </summary>
		private void SetBusy(bool value) {
			busy = value;
			bool configured = !ptr || !string.IsNullOrWhiteSpace(config.ptr_url);
			play.Enabled = value ? false : configured;
			settings.Enabled = !value && (!ptr || File.Exists(config.ptr_client));
			server.Enabled = !value;
		}
		/// <summary>
		/// The fallback caption is "Update" if the PTR client file exists, otherwise "Download".
		/// </summary>
		private async Task CheckPtr() {
			var action = File.Exists(config.ptr_client) ? "Update" : "Download";
			if (string.IsNullOrWhiteSpace(config.ptr_url)) {
				play.Text = action;
				status.Text = "PTR service not configured.";
				SetBusy(false);
				return;
			}
			SetBusy(true);
			status.Text = "Checking for updates...";
			try {
				var latest = await Task.Run(delegate { return Updates.Latest(config); });
				// An empty latest version never counts as current. The client must also match the
				// version and pass HasPtrConnection: latest "1.2" and installed "1.2" without a
				// PTR connection still yields the fallback caption.
				bool current = latest != "" && latest == Updates.Installed(config.ptr_client) && Updates.HasPtrConnection(config.ptr_client);
				play.Text = current ? "Play" : action;
				status.Text = current ? "Ready to play" : (action == "Download" ? "PTR download available" : "Update available");
			} catch {
				play.Text = action;
				status.Text = "";
			} finally {
				SetBusy(false);
			}
		}
		private async Task Execute() {
			if (!ptr) {
				if (play.Text == "Update") {
					SetBusy(true);
					try {
						// The Progress is created on the UI thread, so reports sent from the
						// worker's callback update the bar and label on the UI thread.
						var report = new Progress<Tuple<int, string>>(delegate(Tuple<int, string> value) {
							progress.Value = value.Item1;
							status.Text = value.Item2;
						});
						var feed = await Task.Run(delegate {
							return Updates.Update(config.PublicUpdates(), null, null, delegate(int percent, string label) {
								((IProgress<Tuple<int, string>>)report).Report(Tuple.Create(percent, label));
							});
						});
						config.public_sha256 = Updates.Hash(config.public_client);
						// The last entry of feed.releases becomes the recorded public version, and
						// the hash of the freshly updated client becomes the approved hash.
						config.public_version = feed.releases[feed.releases.Length - 1].version;
						config.public_endpoint = feed.endpoint;
						// From now on OpenSettings reads settings with SettingsStore.Read instead
						// of the endpoint-based ReadPublic.
						config.public_split_settings = true;
						config.Save();
						play.Text = "Play"; status.Text = "Ready to play"; LoadNotes(notes, feed.notes);
					} catch (Exception e) { status.Text = UpdateError(e); }
					finally { SetBusy(false); }
					return;
				}
				try {
					if (!File.Exists(config.public_client)) {
						// When the public client is missing, the user picks it. The PTR client's
						// path is refused (compared case-insensitively), so the two modes cannot
						// share one installation.
						using (var dialog = new OpenFileDialog { Title = "Select Public client", Filter = "Game client|Re-Fragment.exe;.hack Re-fragment.exe", CheckFileExists = true }) {
							if (dialog.ShowDialog(this) != DialogResult.OK) return;
							if (string.Equals(dialog.FileName, config.ptr_client, StringComparison.OrdinalIgnoreCase)) throw new IOException("Select a separate Public installation.");
							config.public_client = dialog.FileName;
							config.Save();
						}
					}
					// Launch goes ahead only when the stored hash is valid hash text and equals
					// the current file's hash. That hash is written only by the update path above.
					if (!Updates.HashText(config.public_sha256) || Updates.Hash(config.public_client) != config.public_sha256) throw new IOException("Approved Public client required.");
					// The object returned by LaunchGame is disposed straight away, and the
					// launcher closes once the game starts.
					using (var game = Updates.LaunchGame(config.public_client, false, config.public_endpoint, config.iso_directory)) {}
					Close();
				} catch (Exception e) { status.Text = e.Message; }
				return;
			}
			if (play.Text == "Play") {
				// The check is re-run just before launch. If the version has changed since the
				// last check, the caption switches and the launch is skipped.
				await CheckPtr();
				if (play.Text != "Play") return;
				try {
					using (var game = Updates.LaunchGame(config.ptr_client, true, null, config.iso_directory)) {}
					Close();
				} catch (Exception e) { status.Text = e.Message; }
				return;
			}
			SetBusy(true);
			try {
				var report = new Progress<Tuple<int, string>>(delegate(Tuple<int, string> value) {
					progress.Value = value.Item1;
					status.Text = value.Item2;
				});
				// PTR installs and updates pass the credentials entered in the Server dialog.
				var feed = await Task.Run(delegate { return Updates.Update(config, ptrUsername, ptrPassword, delegate(int percent, string label) {
					((IProgress<Tuple<int, string>>)report).Report(Tuple.Create(percent, label));
				}); });
				// The password is cleared only on success, so a failed attempt can be retried
				// without re-entering it.
				ptrPassword = ""; play.Text = "Play"; status.Text = "Ready to play"; ptrNotes = feed.notes; LoadNotes(notes, ptrNotes);
			} catch (Exception e) { status.Text = UpdateError(e); }
			finally { SetBusy(false); }
		}
		private static string UpdateError(Exception error) {
			// Network failures get one generic message. Any other exception shows its own text.
			return error is WebException ? "Unable to retrieve patch..." : error.Message;
		}
		/// <summary>
		/// Makes sure the active mode has a client path, prompting for one if needed and saving it
		/// both to SettingsStore and to that mode's config field. It then opens SettingsDialog with
		/// settings read by mode: Read for PTR or split public settings, otherwise ReadPublic with
		/// the public endpoint.
		/// </summary>
		private void OpenSettings() {
			try {
				if (!File.Exists(SettingsStore.Client)) {
					using (var dialog = new OpenFileDialog { Title = "Select game client", Filter = "Game client|Re-Fragment.exe;Re-Fragment PTR.exe;.hack Re-fragment.exe;refragmented-client.exe", CheckFileExists = true }) {
						if (dialog.ShowDialog(this) != DialogResult.OK) return;
						SettingsStore.Client = dialog.FileName;
						if (ptr) config.ptr_client = dialog.FileName;
						else config.public_client = dialog.FileName;
						config.Save();
					}
				}
				using (var dialog = new SettingsDialog(ptr || config.public_split_settings ? SettingsStore.Read() : SettingsStore.ReadPublic(config.public_endpoint), config)) dialog.ShowDialog(this);
			} catch (Exception error) { MessageBox.Show(this, error.Message, "Settings", MessageBoxButtons.OK, MessageBoxIcon.Error); }
		}
		private void SelectServer() {
			using (var dialog = new Form {
				Text = "Server", Icon = Program.AppIcon, Font = Font, AutoScaleMode = AutoScaleMode.Dpi,
				ClientSize = new Size(340, 212), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
				MinimizeBox = false, MaximizeBox = false
			}) {
				var publicChoice = new RadioButton { Text = "Public", Checked = !ptr, AutoSize = true, Font = Font };
				var ptrChoice = new RadioButton { Text = "PTR", Checked = ptr, AutoSize = true, Font = Font };
				// Centres the two radio buttons with a 36 px gap. For example, 340 − 60 − 50 − 36
				// = 194 gives Public at x = 97 and PTR at 97 + 60 + 36 = 193.
				int width = dialog.ClientSize.Width - publicChoice.PreferredSize.Width - ptrChoice.PreferredSize.Width - 36;
				publicChoice.Location = new Point(width / 2, 22);
				ptrChoice.Location = new Point(publicChoice.Location.X + publicChoice.PreferredSize.Width + 36, 22);
				var credentials = new Panel { Location = new Point(20, 62), Size = new Size(300, 76), Enabled = ptr };
				var nameLabel = new Label { Text = "Username", TextAlign = ContentAlignment.MiddleLeft };
				var passwordLabel = new Label { Text = "Password", TextAlign = ContentAlignment.MiddleLeft };
				var name = new TextBox { Text = ptrUsername };
				var password = new TextBox { Text = ptrPassword, UseSystemPasswordChar = true };
				nameLabel.SetBounds(0, 0, 86, 24); name.SetBounds(90, 0, 210, 24);
				passwordLabel.SetBounds(0, 40, 86, 24); password.SetBounds(90, 40, 210, 24);
				credentials.Controls.AddRange(new Control[] { nameLabel, name, passwordLabel, password });
				// The credentials can be edited only while PTR is selected.
				ptrChoice.CheckedChanged += delegate { credentials.Enabled = ptrChoice.Checked; };
				var select = new Button { Text = "Select", DialogResult = DialogResult.OK, Location = new Point(84, 164), Size = new Size(80, 28) };
				var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(176, 164), Size = new Size(80, 28) };
				dialog.Controls.AddRange(new Control[] { publicChoice, ptrChoice, credentials, select, cancel });
				dialog.AcceptButton = select; dialog.CancelButton = cancel;
				if (dialog.ShowDialog(this) == DialogResult.OK) {
					ptr = ptrChoice.Checked;
					banner.Image = ptr ? ptrBanner : publicBanner;
					SettingsStore.Client = ptr ? config.ptr_client : config.public_client;
					// "Update" is only a placeholder for PTR until the check below replaces it.
					play.Text = ptr ? "Update" : "Play";
					status.Text = "";
					SetBusy(false);
					progress.Value = 0;
					LoadNotes(notes, ptr ? ptrNotes : null);
					// Switching to public drops any stored PTR credentials.
					ptrUsername = ptr ? name.Text : "";
					ptrPassword = ptr ? password.Text : "";
					// The check is not awaited, so the dialog closes while the lookup runs. Both
					// checks catch errors from the update lookup themselves.
					if (ptr) CheckPtr(); else CheckPublic();
				}
			}
		}
		/// <summary>
		/// Renders simple markup. A line starting with "# " or "## " is bolded with its leading
		/// hashes and spaces trimmed. A line starting with "- " or "* " becomes a bullet without
		/// its marker. For example, "## Fixes" shows as bold "Fixes". A null text reads
		/// Data/patch.txt instead.
		/// </summary>
		private static void LoadNotes(RichTextBox notes, string text = null) {
			notes.Clear();
			// Not disposed: the RichTextBox keeps this Font and measures its text with it later.
			var bold = new Font(notes.Font, FontStyle.Bold);
			// Carriage returns are removed before splitting on '\n', so CRLF files produce no
			// stray characters.
			foreach (string line in (text ?? File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "patch.txt"))).Replace("\r", "").Split('\n')) {
				bool notice = line.StartsWith("# ") || line.StartsWith("## ");
				bool listed = line.StartsWith("- ") || line.StartsWith("* ");
				// Selection formatting set before AppendText applies to the text appended next.
				notes.SelectionFont = notice ? bold : notes.Font;
				notes.SelectionIndent = 10; notes.SelectionRightIndent = 10; notes.SelectionBullet = listed;
				notes.AppendText((notice ? line.TrimStart(new[] { '#', ' ' }) : listed ? line.Substring(2) : line) + Environment.NewLine);
			}
			// Moving the caret back to the start keeps the view at the top of the notes.
			notes.Select(0, 0);
		}
		protected override void Dispose(bool disposing) {
			// The images are detached from the PictureBox before they are disposed.
			if (disposing) { banner.Image = null; publicBanner.Dispose(); ptrBanner.Dispose(); }
			base.Dispose(disposing);
		}
	}
}
