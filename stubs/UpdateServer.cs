// Stand-in for the update server, which these machines lack: UpdateServer FOLDER PORT VERSION
// serves the release in FOLDER on http://127.0.0.1:PORT/ as the updater reads it.
// GET /updater/manifest.json lists every file with its size and SHA-256, built anew at each
// request; a file named *.saf is offered packed, as X.saf.gz and X.saf.gz.info (its unpacked
// size and SHA-256). GET /updater/files/<path> sends a file, from byte N on for "Range: bytes=N-".
// Each request is printed with its Range header.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

class UpdateServer
{
    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[0]);
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        http.Start();
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            try { Serve(ctx, folder, args[2]); }
            catch (Exception ex) { Console.Error.WriteLine(ctx.Request.RawUrl + ": " + ex.Message); }
            try { ctx.Response.Close(); }
            catch { }
        }
    }

    static void Serve(HttpListenerContext ctx, string folder, string version)
    {
        string range = ctx.Request.Headers["Range"];
        Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.RawUrl + " " + range);
        Dictionary<string, byte[]> files = Release(folder);
        string path = ctx.Request.RawUrl.Split('?')[0];
        byte[] body = null;
        if (path == "/updater/manifest.json")
        {
            List<object> list = new List<object>();
            foreach (KeyValuePair<string, byte[]> f in files)
                list.Add(new { path = f.Key, size = f.Value.Length, sha256 = Sha256(f.Value) });
            body = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .Serialize(new { version = version, files = list }));
        }
        else if (path.StartsWith("/updater/files/"))
            files.TryGetValue(string.Join("/", Array.ConvertAll(
                path.Substring("/updater/files/".Length).Split('/'), Uri.UnescapeDataString)), out body);
        if (body == null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        int from = 0;
        if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
        {
            from = int.Parse(range.Substring(6, range.Length - 7));
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range",
                "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length);
        }
        ctx.Response.ContentLength64 = body.Length - from;
        ctx.Response.OutputStream.Write(body, from, body.Length - from);
    }

    /// Every file of the release by its '/'-separated path, *.saf packed.
    static Dictionary<string, byte[]> Release(string folder)
    {
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            string rel = file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            byte[] data = File.ReadAllBytes(file);
            if (!rel.EndsWith(".saf"))
            {
                files[rel] = data;
                continue;
            }
            MemoryStream packed = new MemoryStream();
            using (GZipStream gz = new GZipStream(packed, CompressionMode.Compress))
                gz.Write(data, 0, data.Length);
            files[rel + ".gz"] = packed.ToArray();
            files[rel + ".gz.info"] = Encoding.ASCII.GetBytes(
                "size=" + data.Length + "\nsha256=" + Sha256(data) + "\n");
        }
        return files;
    }

    static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
}
