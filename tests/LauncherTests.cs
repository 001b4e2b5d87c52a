using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Runs the real Launcher.exe from a game folder in a temp directory, as a player does, and answers
// its dialogs on the display (xdotool, with the text read through the dialog's Ctrl+C and xclip).
public class LauncherTests : IDisposable
{
    /// <summary>
    /// The test output folder, where Launcher.exe and DinoRacingXtreme.exe are copied from.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A new path for each test instance, so tests share no files; Dispose deletes the whole tree,
    /// including served builds.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "drx-" + Guid.NewGuid().ToString("N"));
    readonly string here;
    string site = "http://127.0.0.1:9";
    Process server;
    /// <summary>
    /// Gets every line the server prints: the "Serving" banner and one "METHOD path?query" line per
    /// request. Lines are appended on the output-reading thread, so both writer and reader lock it.
    /// </summary>
    readonly StringBuilder requests = new StringBuilder();

    public LauncherTests()
    {
        here = Lay(Path.Combine(root, "game"));
    }

    public void Dispose()
    {
        // Some tests kill the server themselves, and others never start one.
        if (server != null && !server.HasExited) server.Kill();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Lays out a minimal complete game. It is used both for the installed game and for each served
    /// build, so a download contains Launcher.exe and data/DinoRacingXtreme.exe. File.Copy throws
    /// if the target exists, so each folder can be laid out only once.
    /// </summary>
    static string Lay(string dir)
    {
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.Copy(Path.Combine(Bin, "Launcher.exe"), Path.Combine(dir, "Launcher.exe"));
        File.Copy(Path.Combine(Bin, "DinoRacingXtreme.exe"), Path.Combine(dir, "data", "DinoRacingXtreme.exe"));
        return dir;
    }

    /// <summary>
    /// Path inside the installed game folder; At("data", "update.cfg") gives
    /// &lt;here&gt;/data/update.cfg.
    /// </summary>
    string At(params string[] path) { return Path.Combine(here, Path.Combine(path)); }

    /// <summary>
    /// Overwrites the installed update.cfg, which the tests use to set the installed channel and
    /// build.
    /// </summary>
    void Cfg(string text) { File.WriteAllText(At("data", "update.cfg"), text); }

    string Requests() { lock (requests) return requests.ToString(); }

    // Serves one channel's build, with two lines of notes, from the update server's stand-in.
    void Serve(string channel, int build)
    {
        // The served build gets its own update.cfg with the given build, which version.json
        // reports; the notes file sits beside the channel folder.
        string dir = Lay(Path.Combine(root, "updates", channel));
        File.WriteAllText(Path.Combine(dir, "data", "update.cfg"), "channel=" + channel + "\nbuild=" + build + "\n");
        File.WriteAllText(dir + ".txt", "Volcano track.\nFaster raptors.\n");
        // Port 0 lets the system pick a free port; it is read and released so the server can bind
        // it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
        free.Stop();
        site = "http://127.0.0.1:" + port;
        // The server gets the updates folder, the parent of the channel folder, so every channel
        // laid out there is served. Its stdout is redirected so requests can be checked.
        server = Process.Start(new ProcessStartInfo("mono", "UpdateServer.exe " + port + " \"" + Path.GetDirectoryName(dir) + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        server.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (requests) requests.AppendLine(e.Data); };
        server.BeginOutputReadLine();
        // Polls up to 100 × 100 ms = 10 s for the banner, so the server is listening before the
        // launcher starts.
        for (int i = 0; i < 100 && !Requests().Contains("Serving"); i++) Thread.Sleep(100);
    }

    static string Run(string file, string args)
    {
        // Returns the command's stdout only; stderr is redirected so tool noise stays out of it.
        using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            return p.StandardOutput.ReadToEnd();
    }

    Process Launch(string args = "")
    {
        // Mono runs the launcher from the game folder as its working directory. MONO_IOMAP=all
        // makes Mono's file access ignore case and backslash differences in paths.
        ProcessStartInfo psi = new ProcessStartInfo("mono", "Launcher.exe " + args) { WorkingDirectory = here, UseShellExecute = false };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["DRX_UPDATE_SITE"] = site;
        return Process.Start(psi);
    }

    static int Exit(Process p)
    {
        // A dialog nobody answers would keep the launcher open, so this fails after 60 s instead
        // of hanging.
        Assert.True(p.WaitForExit(60000), "the launcher did not end");
        return p.ExitCode;
    }

    // Waits for the launcher's message box, returns its text and answers it with the key.
    static string Dialog(string key, Action first = null)
    {
        for (int i = 0; i < 600; i++, Thread.Sleep(100))
        {
            // Polls every 100 ms for up to 60 s for a visible window whose title is exactly the
            // game's name, and takes the first match.
            string w = Run("xdotool", "search --onlyvisible --name \"^Dinosaur Racing X-Treme$\"").Split('\n')[0];
            if (w == "") continue;
            // Empties the clipboard first, so text left from an earlier dialog can't be read as
            // this one's.
            Run("sh", "-c \"xclip -selection clipboard </dev/null >/dev/null 2>&1\"");
            string text = "";
            // Retries Ctrl+C up to 50 times, 100 ms apart, until the clipboard holds text, since
            // the window can appear before it takes keys.
            for (int j = 0; j < 50 && text == ""; j++, Thread.Sleep(100))
            {
                Run("xdotool", "key --window " + w + " ctrl+c");
                text = Run("xclip", "-o -selection clipboard");
            }
            // Runs after the question is read but before it is answered, so a test can change
            // things between the two.
            if (first != null) first();
            Run("xdotool", "key --window " + w + " " + key);
            // Carriage returns are stripped so assertions can use plain \n.
            return text.Replace("\r", "");
        }
        throw new Exception("no dialog came");
    }

    // What the game stand-in recorded of its start.
    string Started()
    {
        for (int i = 0; i < 300 && !File.Exists(At("Saves", "game-started.txt")); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.ReadAllText(At("Saves", "game-started.txt"));
    }

    [Fact]
    public void StartsTheGame()
    {
        // Quoted "two words" must reach the game as one argument, so the record shows arg=two
        // words, then arg=one. It also shows data as the working directory and APPDATA set to
        // Saves in the game folder.
        Assert.Equal(0, Exit(Launch("\"two words\" one")));
        Assert.Equal("dir=" + At("data") + "\narg=two words\narg=one\nAPPDATA=" + At("Saves") + "\n", Started());
    }

    [Fact]
    public void RefusesABrokenFolder()
    {
        // A plain file named Saves blocks the save folder. Each later step undoes the previous
        // fault, so only one fault is present per launch.
        File.WriteAllText(At("Saves"), "");
        Process p = Launch();
        Assert.Contains("The game can't save in this folder.", Dialog("Return"));
        Assert.Equal(1, Exit(p));

        File.Delete(At("Saves"));
        File.WriteAllText(At("data", "DinoRacingXtreme.exe"), "not a program");
        p = Launch();
        Assert.Contains("The game couldn't start.", Dialog("Return"));
        Assert.Equal(1, Exit(p));

        // With the game executable gone, the launcher reports the whole data folder as missing.
        File.Delete(At("data", "DinoRacingXtreme.exe"));
        p = Launch();
        Assert.Contains("The game's data folder is missing.", Dialog("Return"));
        Assert.Equal(1, Exit(p));
    }

    [Fact]
    public void OffersANewerBuildAndNoKeepsTheGame()
    {
        Cfg("channel=demo\nbuild=1\n");
        Serve("demo", 2);
        Process p = Launch();
        // The notes come from Serve; the server trims the trailing newline. Answering "n" still
        // starts the game, requests no download and leaves update.cfg as it was.
        Assert.Contains("A new version of Dinosaur Racing X-Treme is ready!\n\nVolcano track.\nFaster raptors.\n\nUpdate now?", Dialog("n"));
        Assert.Equal(0, Exit(p));
        Started();
        Assert.DoesNotContain("/api/update", Requests());
        Assert.Equal("channel=demo\nbuild=1\n", File.ReadAllText(At("data", "update.cfg")));
    }

    [Fact]
    public void NoQuestionWithoutANewerBuildOrAServer()
    {
        // Each start is made without Dialog, so an unexpected question would keep the launcher
        // open and make Exit fail. The cases are: no update.cfg, no channel, a build that isn't a
        // number, and an equal build. After the server is killed, even an older build gets no
        // question.
        Serve("demo", 2);
        Action startsAsItIs = delegate
        {
            Assert.Equal(0, Exit(Launch()));
            Started();
            File.Delete(At("Saves", "game-started.txt"));
        };
        startsAsItIs();
        foreach (string cfg in new[] { "build=1\n", "channel=demo\nbuild=one\n", "channel=demo\nbuild=2\n" })
        {
            Cfg(cfg);
            startsAsItIs();
        }
        server.Kill();
        Cfg("channel=demo\nbuild=1\n");
        startsAsItIs();
    }

    [Fact]
    public void NoCheckWhileTheGameRuns()
    {
        Cfg("channel=demo\nbuild=1\n");
        Serve("demo", 2);
        // A copy of /bin/sleep named DinoRacingXtreme runs for 60 s, outside the game folder.
        // While it runs, the launcher must start the game without asking the server for
        // version.json.
        string game = Path.Combine(root, "DinoRacingXtreme");
        File.Copy("/bin/sleep", game);
        using (Process running = Process.Start(game, "60"))
            try
            {
                Assert.Equal(0, Exit(Launch()));
                Started();
                Assert.DoesNotContain("version.json", Requests());
            }
            finally { running.Kill(); running.WaitForExit(); }
    }

    [Fact]
    public void InstallsTheNewBuildOnYes()
    {
        Cfg("channel=demo\nbuild=1\n");
        // old.txt must vanish, so installing replaces the data folder rather than merging into it.
        File.WriteAllText(At("data", "old.txt"), "");
        Serve("demo", 2);
        // whatsnew.txt at the build's top level is expected to be copied in, but Tool.exe is not.
        // The running launcher is expected to be moved aside to Launcher.exe.old, and data_old and
        // _update removed.
        File.WriteAllText(Path.Combine(root, "updates", "demo", "whatsnew.txt"), "");
        File.WriteAllText(Path.Combine(root, "updates", "demo", "Tool.exe"), "");
        Process p = Launch();
        Dialog("Return");
        Assert.Equal(0, Exit(p));
        Started();
        Assert.Equal("channel=demo\nbuild=2\n", File.ReadAllText(At("data", "update.cfg")));
        Assert.False(File.Exists(At("data", "old.txt")));
        Assert.True(File.Exists(At("whatsnew.txt")));
        Assert.False(File.Exists(At("Tool.exe")));
        Assert.True(File.Exists(At("Launcher.exe.old")));
        Assert.False(Directory.Exists(At("data_old")));
        Assert.False(Directory.Exists(At("_update")));
    }

    [Fact]
    public void AFailedDownloadKeepsTheGame()
    {
        Cfg("channel=demo\nbuild=1\n");
        Serve("demo", 2);
        Process p = Launch();
        // Killing the server after the question is read and before Return answers yes makes the
        // download fail. The game then starts with build 1.
        Dialog("Return", server.Kill);
        Assert.Contains("The update couldn't be downloaded, so the game will start as it is.", Dialog("Return"));
        Assert.Equal(0, Exit(p));
        Started();
        Assert.Equal("channel=demo\nbuild=1\n", File.ReadAllText(At("data", "update.cfg")));
    }

    [Fact]
    public void TheFullChannelSendsTheLicenceCodeAndIsRefused()
    {
        Cfg("channel=full\nbuild=1\n");
        Serve("full", 2);
        Assert.Equal(0, Exit(Launch()));
        Started();
        Directory.CreateDirectory(At("Saves", "profile"));
        File.WriteAllText(At("Saves", "profile", "license.cfg"), "code = \"ABC-123\"\n");
        Process p = Launch();
        Dialog("Return");
        Assert.Contains("The update couldn't be downloaded", Dialog("Return"));
        Assert.Equal(0, Exit(p));
        Assert.Contains("GET /api/update?channel=full&code=ABC-123", Requests());
    }

    [Fact]
    public void InstallRefusesAnIncompleteBuildAndSkipsPathsOutside()
    {
        string zip = Path.Combine(root, "update.zip");
        // Calls Install in-process. Entries sit under one top folder, like the server's zips. This
        // zip has no data/DinoRacingXtreme.exe, so Install must throw and leave the installed game
        // in place.
        using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Create)) a.CreateEntry("top/data/readme.txt");
        Assert.Equal("The download wasn't a complete game.", Assert.Throws<Exception>(() => Launcher.Updater.Install(here, zip)).Message);
        Assert.True(File.Exists(At("data", "DinoRacingXtreme.exe")));

        File.Delete(zip);
        using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            a.CreateEntryFromFile(Path.Combine(Bin, "DinoRacingXtreme.exe"), "top/data/DinoRacingXtreme.exe");
            // An entry that climbs out with .. must be skipped while the rest installs, so nothing
            // lands in the folder that holds the game folder.
            a.CreateEntry("top/../../escaped.txt");
        }
        Launcher.Updater.Install(here, zip);
        Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
        Assert.True(File.Exists(At("data", "DinoRacingXtreme.exe")));
    }

    [Fact]
    public void TidiesWhatAnUpdateLeft()
    {
        // Leftovers of an earlier update, including a data_old that is not empty; an ordinary
        // start must remove all three.
        File.WriteAllText(At("Launcher.exe.old"), "");
        Directory.CreateDirectory(At("data_old", "x"));
        Directory.CreateDirectory(At("_update", "data"));
        Assert.Equal(0, Exit(Launch()));
        Started();
        Assert.False(File.Exists(At("Launcher.exe.old")));
        Assert.False(Directory.Exists(At("data_old")));
        Assert.False(Directory.Exists(At("_update")));
    }
}
