using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Runs the real Launcher.exe from a game folder in a temp directory, as a player does, and answers
// its dialogs on the display (xdotool, with the text read through the dialog's Ctrl+C and xclip).
public class LauncherTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    readonly string root = Path.Combine(Path.GetTempPath(), "drx-" + Guid.NewGuid().ToString("N"));
    readonly string here;
    string site = "http://127.0.0.1:9";

    public LauncherTests()
    {
        here = Path.Combine(root, "game");
        Directory.CreateDirectory(Path.Combine(here, "data"));
        File.Copy(Path.Combine(Bin, "Launcher.exe"), Path.Combine(here, "Launcher.exe"));
        File.Copy(Path.Combine(Bin, "DinoRacingXtreme.exe"), Path.Combine(here, "data", "DinoRacingXtreme.exe"));
    }

    public void Dispose() { Directory.Delete(root, true); }

    static string Run(string file, string args)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    Process Launch(string args = "")
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "Launcher.exe " + args) { WorkingDirectory = here, UseShellExecute = false };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["DRX_UPDATE_SITE"] = site;
        return Process.Start(psi);
    }

    static int Exit(Process p)
    {
        Assert.True(p.WaitForExit(60000), "the launcher did not end");
        return p.ExitCode;
    }

    // Waits for the launcher's message box, returns its text and answers it with the key.
    static string Dialog(string key)
    {
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
        {
            string[] w = Run("xdotool", "search --onlyvisible --name \"^Dinosaur Racing X-Treme$\"").Split('\n');
            if (w[0] == "") continue;
            Run("sh", "-c \"xclip -selection clipboard </dev/null >/dev/null 2>&1\"");
            string text = "";
            for (int j = 0; j < 50 && text == ""; j++, Thread.Sleep(100))
            {
                Run("xdotool", "key --window " + w[0] + " ctrl+c");
                text = Run("xclip", "-o -selection clipboard");
            }
            Run("xdotool", "key --window " + w[0] + " " + key);
            return text.Replace("\r", "");
        }
        throw new Exception("no dialog came");
    }

    // What the game stand-in recorded of its start.
    string Started()
    {
        string record = Path.Combine(here, "Saves", "game-started.txt");
        for (int i = 0; i < 300 && !File.Exists(record); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.ReadAllText(record);
    }

    [Fact]
    public void StartsTheGame()
    {
        Assert.Equal(0, Exit(Launch("\"two words\" one")));
        Assert.Equal("dir=" + Path.Combine(here, "data") + "\narg=two words\narg=one\nAPPDATA=" + Path.Combine(here, "Saves") + "\n", Started());
    }

    [Fact]
    public void RefusesABrokenFolder()
    {
        File.WriteAllText(Path.Combine(here, "Saves"), "");
        Process p = Launch();
        Assert.Contains("The game can't save in this folder.", Dialog("Return"));
        Assert.Equal(1, Exit(p));

        File.Delete(Path.Combine(here, "Saves"));
        File.WriteAllText(Path.Combine(here, "data", "DinoRacingXtreme.exe"), "not a program");
        p = Launch();
        Assert.Contains("The game couldn't start.", Dialog("Return"));
        Assert.Equal(1, Exit(p));

        File.Delete(Path.Combine(here, "data", "DinoRacingXtreme.exe"));
        p = Launch();
        Assert.Contains("The game's data folder is missing.", Dialog("Return"));
        Assert.Equal(1, Exit(p));
    }

    [Fact]
    public void TidiesWhatAnUpdateLeft()
    {
        File.WriteAllText(Path.Combine(here, "Launcher.exe.old"), "");
        Directory.CreateDirectory(Path.Combine(here, "data_old", "x"));
        Directory.CreateDirectory(Path.Combine(here, "_update", "data"));
        Assert.Equal(0, Exit(Launch()));
        Assert.False(File.Exists(Path.Combine(here, "Launcher.exe.old")));
        Assert.False(Directory.Exists(Path.Combine(here, "data_old")));
        Assert.False(Directory.Exists(Path.Combine(here, "_update")));
    }
}
