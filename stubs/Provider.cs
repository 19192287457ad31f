// Stand-in for an IPTV provider, which cannot be had on this machine: a small HTTP server for the
// "M3U link" and "Xtream Codes" dialogs. It answers the player API (player_api.php) and serves the
// media of provider.json, plus the files of www/ (playlists and clips), on http://127.0.0.1:PORT/.
// Start: mono stubs/bin/Debug/net48/Provider.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public static class Provider
{
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public static void Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        Dictionary<string, object> data = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(Path.Combine(root, "provider.json")));
        HttpListener listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/"); listener.Start();
        Console.WriteLine("Provider stand-in on http://127.0.0.1:" + args[0] + "/ (account " + data["username"] + " / " + data["password"] + ")");
        // Each request gets its own thread, so a stream mpv holds open does not block the API.
        while (true) { HttpListenerContext c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Serve(c, data, root)); }
    }

    static IEnumerable<Dictionary<string, object>> Rows(object list) { return ((object[])list).Cast<Dictionary<string, object>>(); }

    static Dictionary<string, object> Seasons(Dictionary<string, object> series) { return (Dictionary<string, object>)series["seasons"]; }

    // A row of provider.json as the player API sends it.
    static Dictionary<string, object> Reply(Dictionary<string, object> r, string id, string name) { return new Dictionary<string, object> { { id, r["id"] }, { name, r[name] }, { "container_extension", r["extension"] } }; }

    static void Serve(HttpListenerContext c, Dictionary<string, object> data, string root)
    {
        try
        {
            // Path segments arrive escaped, as the player escapes the credentials it puts there.
            string[] parts = c.Request.Url.AbsolutePath.Split('/').Select(Uri.UnescapeDataString).ToArray();
            Func<string, string, bool> account = (u, p) => u == (string)data["username"] && p == (string)data["password"];
            if (parts.Length == 2 && parts[1] == "player_api.php") { Send(c, Encoding.UTF8.GetBytes(json.Serialize(Api(data, account(c.Request.QueryString["username"], c.Request.QueryString["password"]), c.Request.QueryString["action"], c.Request.QueryString["series_id"])))); return; }
            string file = null;
            if (parts.Length == 5 && new[] { "live", "movie", "series" }.Contains(parts[1]))
            {
                // /KIND/USER/PASSWORD/ID.EXT is the media that provider.json names for that id.
                IEnumerable<Dictionary<string, object>> rows = parts[1] == "live" ? Rows(data["live"]) : parts[1] == "movie" ? Rows(data["movies"]) : Rows(data["series"]).SelectMany(r => Seasons(r).Values.SelectMany(Rows));
                Dictionary<string, object> row = account(parts[2], parts[3]) ? rows.FirstOrDefault(r => Convert.ToString(r["id"]) == Path.GetFileNameWithoutExtension(parts[4])) : null;
                if (row != null) file = Path.Combine(root, "www", (string)row["file"]);
            }
            else file = Path.Combine(root, "www", string.Join("/", parts.Skip(1)));
            if (file == null || !File.Exists(file)) c.Response.StatusCode = 404; else Send(c, File.ReadAllBytes(file));
        }
        catch (Exception e) { Console.WriteLine(c.Request.Url + ": " + e.Message); }
        finally { try { c.Response.Close(); } catch { } }
    }

    static object Api(Dictionary<string, object> data, bool account, string action, string seriesId)
    {
        if (!account || action == null) return new Dictionary<string, object> { { "user_info", new Dictionary<string, object> { { "auth", account ? 1 : 0 }, { "status", account ? "Active" : "Disabled" } } } };
        Func<string, string, object> list = (key, id) => Rows(data[key]).Select(r => Reply(r, id, "name")).ToList();
        if (action == "get_live_streams") return list("live", "stream_id");
        if (action == "get_vod_streams") return list("movies", "stream_id");
        if (action == "get_series") return list("series", "series_id");
        if (action != "get_series_info") return new object[0];
        Dictionary<string, object> series = Rows(data["series"]).FirstOrDefault(r => Convert.ToString(r["id"]) == seriesId), episodes = new Dictionary<string, object>();
        if (series != null) foreach (KeyValuePair<string, object> season in Seasons(series)) episodes[season.Key] = Rows(season.Value).Select(e => Reply(e, "id", "title")).ToList();
        return new Dictionary<string, object> { { "episodes", episodes } };
    }

    static void Send(HttpListenerContext c, byte[] body) { c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length); }
}
