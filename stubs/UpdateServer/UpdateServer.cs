// Stands in for the game's update server, which can't be had here: serves the folder named by its
// second argument on http://127.0.0.1:<first argument>/. Each subfolder is one channel's newest build,
// laid out as a game folder; <channel>.txt beside it holds that build's notes.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Handles one request at a time. The version.json path lists each channel folder whose
/// data/update.cfg has a build= line, with that number and the notes, newlines escaped. The
/// /api/update path zips the channel's folder with every entry under a top folder named after the
/// channel. The full channel gets 403 and anything else gets 404.
/// </summary>
static class UpdateServer
{
    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[1]);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Serving " + root + " on http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            HttpListenerContext c = listener.GetContext();
            try { Answer(c, root); }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            finally { c.Response.Close(); }
        }
    }

    static void Answer(HttpListenerContext c, string root)
    {
        string path = c.Request.Url.AbsolutePath, channel = c.Request.QueryString["channel"] ?? "";
        Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery);
        byte[] body;
        if (path == "/version.json")
        {
            StringBuilder json = new StringBuilder("{");
            foreach (string dir in Directory.GetDirectories(root))
            {
                string cfg = Path.Combine(dir, "data", "update.cfg"), notes = dir + ".txt";
                Match build = Regex.Match(File.Exists(cfg) ? File.ReadAllText(cfg) : "", "^\\s*build\\s*=\\s*(\\d+)", RegexOptions.Multiline);
                if (!build.Success) continue;
                string text = File.Exists(notes) ? File.ReadAllText(notes).Trim() : "";
                text = text.Replace("\r", "").Replace("\n", "\\n");
                json.Append(json.Length > 1 ? ", " : "").Append("\"" + Path.GetFileName(dir) + "\": {\"build\": " + build.Groups[1].Value + ", \"notes\": \"" + text + "\"}");
            }
            body = Encoding.UTF8.GetBytes(json.Append("}").ToString());
            c.Response.ContentType = "application/json";
        }
        else if (path == "/api/update" && channel == "full")
        {
            // The licence check: this stand-in refuses every code.
            c.Response.StatusCode = 403;
            return;
        }
        else if (path == "/api/update" && channel != "" && Directory.Exists(Path.Combine(root, channel)))
        {
            string dir = Path.Combine(root, channel);
            using (MemoryStream zip = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                        archive.CreateEntryFromFile(file, channel + "/" + file.Substring(dir.Length + 1).Replace('\\', '/'));
                body = zip.ToArray();
            }
            c.Response.ContentType = "application/zip";
        }
        else
        {
            c.Response.StatusCode = 404;
            return;
        }
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
    }
}
