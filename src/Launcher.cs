/*
 * Starts the game from a self-contained folder: it checks that data holds the game exe and that
 * Saves accepts writes, lets Updater try to install a newer build, then launches the game with
 * APPDATA pointed at Saves. Updater reads channel and build from data/update.cfg, compares them
 * with the server's version.json, asks the user, downloads through the Progress window, and swaps
 * the new data folder in. Leftovers from an interrupted or locked install (_update, data_old, the
 * renamed launcher ending in .old) are removed by Tidy at the start of the next run. Any update
 * failure is swallowed so the game still starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// The front door of the folder. Checks for an update, then plays — and is the exe the shortcut starts.
static class Launcher
{
    const string Name = "Dinosaur Racing X-Treme"; // keep in step with the game's package.title
    /// <summary>
    /// Every request URL appends a path beginning with a slash to this base, so an override should
    /// carry no trailing slash.
    /// </summary>
    static readonly string Site = Environment.GetEnvironmentVariable("DRX_UPDATE_SITE") ?? "https://updates.example";

    [STAThread]
    static int Main(string[] args)
    {
        // BaseDirectory is the launcher's own folder, so data and Saves resolve beside the exe
        // whatever the current directory is.
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string data = Path.Combine(here, "data");
        string exe = Path.Combine(data, "DinoRacingXtreme.exe");

        if (!File.Exists(exe))
        {
            MessageBox.Show("The game's data folder is missing.\n\nIf you opened this from inside the zip, extract the whole folder first.", Name);
            return 1;
        }

        string saves = Path.Combine(here, "Saves");
        // A scratch file is written and deleted to prove the folder takes writes; failure at any
        // of the three steps shows the message and exits with 1.
        try
        {
            Directory.CreateDirectory(saves);
            string test = Path.Combine(saves, "write_test.tmp");
            File.WriteAllText(test, "");
            File.Delete(test);
        }
        catch (Exception)
        {
            MessageBox.Show("The game can't save in this folder.\n\nMove the whole folder somewhere else (the Desktop or Documents) and try again.", Name);
            return 1;
        }

        // An update that can't complete is no reason to keep the kids from the game.
        try { Updater.Run(here, saves); } catch (Exception) { }

        ProcessStartInfo psi;
        try
        {
            psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = data;
            psi.UseShellExecute = false;
            // EnvironmentVariables only applies when UseShellExecute is false; the changed APPDATA
            // affects the game process alone, keeping its saves inside this folder.
            psi.EnvironmentVariables["APPDATA"] = saves;
            // Each argument is wrapped in quotes, so a and b c become "a" "b c"; no arguments
            // gives an empty string.
            psi.Arguments = args.Length == 0 ? "" : "\"" + string.Join("\" \"", args) + "\"";
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("The game couldn't start.\n\n" + ex.Message, Name);
            return 1;
        }
        // The launcher returns as soon as the game starts and does not wait for it.
        return 0;
    }

    // Checks for a new build and, if there is one, installs it over the folder.
    internal static class Updater
    {
        /// <summary>
        /// Tidy must run first, since it clears _update and data_old before anything here could
        /// recreate them.
        /// </summary>
        public static void Run(string here, string saves)
        {
            Tidy(here);

            string cfg = Path.Combine(here, "data", "update.cfg");
            if (!File.Exists(cfg)) return;

            string text = File.ReadAllText(cfg);
            string channel = Value(text, "channel");
            int build;
            // An empty channel or a non-numeric build means no check is made at all.
            if (channel == "" || !int.TryParse(Value(text, "build"), out build)) return;

            // The game holds its own files open while it runs.
            if (Process.GetProcessesByName("DinoRacingXtreme").Length > 0) return;

            // Adds TLS 1.2 to the allowed protocols without removing the others.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Short timeout: this is background housekeeping.
            string metadata = Get(Site + "/version.json?b=" + build);
            // The JSON is matched by regex rather than parsed; the lazy run of non-brace
            // characters keeps the match inside the channel's own object. With a server build of
            // 42, a local 41 continues and a local 42 returns.
            Match m = Regex.Match(metadata, "\"" + channel + "\"\\s*:\\s*\\{[^}]*?\"build\"\\s*:\\s*(\\d+)");
            if (!m.Success || int.Parse(m.Groups[1].Value) <= build) return;

            Match n = Regex.Match(metadata, "\"" + channel + "\"\\s*:\\s*\\{[^}]*?\"notes\"\\s*:\\s*\"([^\"]*)\"");
            // Literal backslash-n pairs in the notes become real line breaks for the message box.
            string notes = n.Success ? n.Groups[1].Value.Replace("\\n", "\n") : "";

            string url = Site + "/api/update?channel=" + channel;
            // Only the full channel sends a license code; without one found under Saves, no update
            // is offered.
            if (channel == "full")
            {
                string code = Code(saves);
                if (code == "") return;
                url += "&code=" + Uri.EscapeDataString(code);
            }

            string message = "A new version of " + Name + " is ready!" + (notes != "" ? "\n\n" + notes : "")
                           + "\n\nUpdate now? It only takes a minute, and your saves stay as they are.";
            if (MessageBox.Show(message, Name, MessageBoxButtons.YesNo, MessageBoxIcon.Information)
                != DialogResult.Yes) return;

            string zip = Path.Combine(Path.GetTempPath(), "drx_update_" + channel + ".zip");
            Progress p = new Progress(url, zip);
            Application.EnableVisualStyles();
            // Application.Run blocks until the Progress window closes; Error then holds a reason,
            // or stays null on a finished download.
            Application.Run(p);
            if (p.Error != null)
            {
                MessageBox.Show("The update couldn't be downloaded, so the game will start as it is.\n\n" + p.Error, Name);
                return;
            }

            // Whatever happens here, the game runs as it stands.
            try { Install(here, zip); }
            catch (Exception ex)
            {
                MessageBox.Show("The update couldn't be installed, so the game will start as it is.\n\n" + ex.Message, Name);
            }
            finally { try { File.Delete(zip); } catch (Exception) { } }
        }

        // Fills _update/ with one version — extracting to a folder of our own first means nothing
        // touches the running game until the new one is complete.
        //
        // The zip's own top folder is stripped off.
        internal static void Install(string here, string zip)
        {
            string temp = Path.Combine(here, "_update");
            string old = Path.Combine(here, "data_old");
            if (Directory.Exists(temp)) Directory.Delete(temp, true);

            using (ZipArchive archive = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    // Everything up to the first slash is dropped, so
                    // DRX-1.2/data/DinoRacingXtreme.exe becomes data/DinoRacingXtreme.exe; an
                    // entry with no slash keeps its whole name, and folder entries are skipped.
                    int slash = e.FullName.IndexOf('/');
                    string inside = slash >= 0 ? e.FullName.Substring(slash + 1) : e.FullName;
                    if (inside == "" || inside.EndsWith("/")) continue;
                    string dest = Path.GetFullPath(Path.Combine(temp, inside.Replace('/', '\\')));
                    // Entries whose resolved path leaves _update, for example through .. segments,
                    // are skipped.
                    if (!dest.StartsWith(Path.GetFullPath(temp), StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    e.ExtractToFile(dest, true);
                }

            // Nothing below runs on a build that doesn't hold the game itself.
            if (!File.Exists(Path.Combine(temp, "data", "DinoRacingXtreme.exe")))
                throw new Exception("The download wasn't a complete game.");

            string data = Path.Combine(here, "data");
            // The old game's folder moves aside rather than straight off; it is deleted at the end,
            // or by the next run if it is still locked.
            if (Directory.Exists(old)) Directory.Delete(old, true);
            // If moving the new data in fails, data_old is moved back and the error rethrown, so
            // Run reports it and the game starts as it was.
            Directory.Move(data, old);
            try { Directory.Move(Path.Combine(temp, "data"), data); }
            catch (Exception) { Directory.Move(old, data); throw; } // put the game's folder back exactly as it was

            // What is running right now is this file, which Windows keeps locked — so it gets
            // replaced by renaming: the running copy steps aside, and the next launch uses the fresh
            // one. Everything else is copied, but exes only replace ones already there.
            string self = Assembly.GetExecutingAssembly().Location;
            // Only files at the top level of _update are copied; subfolders other than data are
            // left behind.
            foreach (string file in Directory.GetFiles(temp))
            {
                string dest = Path.Combine(here, Path.GetFileName(file));
                if (string.Equals(dest, self, StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(self + ".old")) File.Delete(self + ".old");
                    File.Move(self, self + ".old");
                    File.Copy(file, self);
                }
                else if (!file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || File.Exists(dest)) // Unknown exes never land.
                {
                    File.Copy(file, dest, true);
                }
            }

            // Best effort: if either is still locked, the next run finishes the job.
            try { Directory.Delete(old, true); } catch (Exception) { }
            try { Directory.Delete(temp, true); } catch (Exception) { }
        }

        /// <summary>
        /// Every failure is swallowed, and the first locked item stops the rest until a later run.
        /// </summary>
        private static void Tidy(string here)
        {
            try
            {
                string self = Assembly.GetExecutingAssembly().Location;
                if (File.Exists(self + ".old")) File.Delete(self + ".old");
                if (Directory.Exists(Path.Combine(here, "data_old"))) Directory.Delete(Path.Combine(here, "data_old"), true);
                if (Directory.Exists(Path.Combine(here, "_update"))) Directory.Delete(Path.Combine(here, "_update"), true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Matches key = value at the start of any line and returns the first run of non-space
        /// characters, so "build = 41" gives 41; a missing key gives an empty string.
        /// </summary>
        private static string Value(string text, string key)
        {
            Match m = Regex.Match(text, "^\\s*" + key + "\\s*=\\s*(\\S+)", RegexOptions.Multiline);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Searches Saves and all its subfolders, returning the quoted code from the first
        /// license.cfg, in the order GetFiles gives, that has one of letters, digits and hyphens.
        /// </summary>
        private static string Code(string saves)
        {
            foreach (string f in Directory.GetFiles(saves, "license.cfg", SearchOption.AllDirectories))
            {
                Match m = Regex.Match(File.ReadAllText(f), "code\\s*=\\s*\"([0-9A-Za-z-]+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
            return "";
        }

        /// <summary>
        /// Both timeouts are four seconds; a failure throws out of Run and is absorbed by the catch
        /// in Main.
        /// </summary>
        private static string Get(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Timeout = 4000;
            r.ReadWriteTimeout = 4000;
            r.UserAgent = "DRX-launcher";
            using (WebResponse w = r.GetResponse())
            using (StreamReader sr = new StreamReader(w.GetResponseStream()))
                return sr.ReadToEnd();
        }
    }

    private class Progress : Form
    {
        /// <summary>
        /// Stays null unless the download is cancelled or fails.
        /// </summary>
        public string Error;
        private readonly ProgressBar bar;
        private readonly Label label;
        private readonly WebClient web;

        public Progress(string url, string file)
        {
            Text = Launcher.Name + " - updating";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(22, 18, 14);
            ForeColor = System.Drawing.Color.White;
            Font = new System.Drawing.Font("Segoe UI", 11f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(480, 120);

            label = new Label();
            label.Text = "Downloading the new version...";
            label.SetBounds(20, 18, 440, 28);
            Controls.Add(label);

            bar = new ProgressBar();
            bar.SetBounds(20, 56, 440, 26);
            Controls.Add(bar);

            web = new WebClient();
            web.Headers.Add("User-Agent", "DRX-launcher");
            web.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
            {
                // The percentage is clamped to the bar's 0 to 100 range.
                bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                // Shifting by 20 turns bytes into whole megabytes, so 5,500,000 bytes shows 5 MB;
                // the total appears only when the server reports a length.
                label.Text = "Downloading the new version... " + (e.BytesReceived >> 20) + " MB"
                    + (e.TotalBytesToReceive > 0 ? " of " + (e.TotalBytesToReceive >> 20) + " MB" : "");
            };
            web.DownloadFileCompleted += delegate(object s, System.ComponentModel.AsyncCompletedEventArgs e)
            {
                if (e.Cancelled) Error = "Cancelled.";
                else if (e.Error != null) Error = e.Error.Message;
                Close();
            };
            // Closing during a download marks it cancelled, so Run sees an error and the partial
            // zip is never installed.
            FormClosing += delegate { if (web.IsBusy) { Error = "Cancelled."; web.CancelAsync(); } };
            // The download starts only once the window is on screen, so the progress handlers
            // always have a visible form to update.
            Shown += delegate { web.DownloadFileAsync(new Uri(url), file); };
        }
    }
}
