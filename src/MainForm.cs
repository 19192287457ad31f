/*
 * Embeds libmpv in a Windows Forms window through P/Invoke, drawing video into a panel whose
 * native handle is passed as the wid option. Every button goes through Add, which turns any
 * exception into a fixed status message. Playback buttons become mpv commands through Command, and
 * Open checks a local path or http/https URL before sending loadfile. Init runs once the form is
 * shown and starts a 200 ms timer whose Poll drains engine events. The catalogue dialogs fetch an
 * M3U playlist or an Xtream-style player API on a background worker, and a double-clicked entry
 * goes back through Open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class Player : Form
{
    const int bottomHeight = 90;
    /// <summary>
    /// Set by Init from mpv_create. While it is zero, Command returns -1 and closing the form skips
    /// mpv_terminate_destroy.
    /// </summary>
    IntPtr engine = IntPtr.Zero;
    Panel video = new Panel();
    TextBox url = new TextBox();
    Label status = new Label();
    Timer timer = new Timer();
    /// <summary>
    /// The last source Open accepted; Reconnect replays it, and an empty string means nothing has
    /// been opened yet.
    /// </summary>
    string current = "";
    /// <summary>
    /// Fullscreen flips this flag and uses oldBorder and oldBounds to restore the window, so those
    /// two fields only matter while it is true.
    /// </summary>
    bool full = false;
    FormBorderStyle oldBorder;
    Rectangle oldBounds;

    /// <summary>
    /// These imports use the default string marshalling, whereas Command builds its own
    /// NUL-terminated UTF-8 buffers, so loadfile paths and URLs reach mpv as UTF-8 whatever that
    /// default is.
    /// </summary>
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr mpv_create();
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_initialize(IntPtr h);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_set_option_string(IntPtr h, string n, string v);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_command(IntPtr h, IntPtr args);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr mpv_wait_event(IntPtr h, double timeout);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern void mpv_terminate_destroy(IntPtr h);

    /// <summary>
    /// Mirrors the leading fields of mpv_event: event id, error code, 64-bit reply userdata and a
    /// data pointer. Poll reads only the id.
    /// </summary>
    struct Event { public int id; public int error; public ulong userdata; public IntPtr data; }

    Player()
    {
        Text = "ALVEVIK MPV 0.1.1"; Size = new Size(1100, 740); BackColor = Color.FromArgb(12, 18, 27); ForeColor = Color.White;
        FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 110, Padding = new Padding(12) };
        top.Controls.Add(new Label { Text = "ALVEVIK MPV", Width = 180, Height = 30, ForeColor = Color.FromArgb(183,244,104) });
        url.Width = 500; url.AccessibleName = "Stream URL"; top.Controls.Add(url);
        Add(top, "Open URL", () => Open(url.Text));
        Add(top, "Open file", () => { using (OpenFileDialog d = new OpenFileDialog()) { d.Filter = "Media files|*.mp4;*.mkv;*.ts;*.m3u8;*.mp3;*.wav|All files|*.*"; if (d.ShowDialog() == DialogResult.OK) Open(d.FileName); } });
        // Mono's Process.Start never hands a URL to the desktop, so on Unix xdg-open opens it.
        Add(top, "Engine setup", () => { string releases = "https://github.com/mpv-player/mpv/releases"; if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", releases); else Process.Start(releases); });
        Add(top, "M3U link", () => CatalogWindow(false)); Add(top, "Xtream Codes", () => CatalogWindow(true));
        video.Dock = DockStyle.Fill; video.BackColor = Color.Black;
        FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = bottomHeight, Padding = new Padding(12) };
        // A seek with "relative" moves from the current position, so -10 goes back ten seconds.
        // Reconnect does nothing until Open has accepted a source.
        Add(bottom, "Play / Pause", () => Command("cycle", "pause")); Add(bottom, "Stop", () => Command("stop")); Add(bottom, "Reconnect", () => { if (current != "") Open(current); }); Add(bottom, "-10 sec", () => Command("seek", "-10", "relative")); Add(bottom, "+10 sec", () => Command("seek", "10", "relative")); Add(bottom, "Fullscreen", () => Fullscreen()); Add(bottom, "Licences", () => MessageBox.Show("ALVEVIK application: MIT; full source included. MPV engine is installed separately and has its own licence. See THIRD-PARTY-NOTICES.txt. No Store certification."));
        status.Width = 900; status.Height = 28; status.Text = "Enter an HTTP/HTTPS stream URL or open a media file. URLs stay in memory."; bottom.Controls.Add(status);
        // Docking is applied in reverse order of addition, so the bars claim their edges first and
        // the fill panel added first takes the rest.
        Controls.Add(video); Controls.Add(top); Controls.Add(bottom);
        // Init waits for Shown so the video panel already has a native handle when its value is
        // passed as wid.
        Shown += (s, e) => Init();
        // The timer stops before the handle is destroyed, so no Poll tick can reach a freed
        // engine.
        FormClosed += (s, e) => { timer.Stop(); if (engine != IntPtr.Zero) mpv_terminate_destroy(engine); };
        // KeyPreview lets the form see Escape before the focused child control does. Escape only
        // ever leaves fullscreen.
        KeyPreview = true; KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && full) Fullscreen(); };
        timer.Interval = 200; timer.Tick += (s, e) => Poll();
    }

    /// <summary>
    /// Each call builds a new modeless dialog whose list, busy flag and saved connection values
    /// live in closures local to that call.
    /// </summary>
    void CatalogWindow(bool xtream)
    {
        Form dialog = new Form { Text = xtream ? "Xtream Codes" : "M3U playlist", Size = new Size(760, 640), BackColor = BackColor, ForeColor = ForeColor };
        FlowLayoutPanel fields = new FlowLayoutPanel { Dock = DockStyle.Top, Height = xtream ? 160 : 100, Padding = new Padding(10) };
        // Puts a label and a text box in the flow and breaks the row after the box, so each field
        // starts a new line.
        var add = new Func<string,int,TextBox>((label, width) => { fields.Controls.Add(new Label { Text = label, Width = 100, Height = 26 }); TextBox t = new TextBox { Width = width }; fields.Controls.Add(t); fields.SetFlowBreak(t, true); return t; });
        // In M3U mode username and password stay detached, empty boxes, so the load closure can
        // read them either way.
        TextBox server = add(xtream ? "Server URL" : "M3U URL", 580), username = new TextBox(), password = new TextBox();
        ComboBox kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 }; kind.Items.AddRange(new object[] { "Live TV", "Movies", "Series" }); kind.SelectedIndex = 0;
        if (xtream) { username = add("Username", 220); password = add("Password", 220); password.UseSystemPasswordChar = true; fields.Controls.Add(kind); }
        Button connect = new Button { Text = "Load catalog", AutoSize = true }; fields.Controls.Add(connect);
        ListBox list = new ListBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(32,48,64), ForeColor = Color.White };
        FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 80 };
        TextBox search = new TextBox { Width = 300, AccessibleName = "Search titles" }; Label message = new Label { Width = 700, Height = 24, Text = "Catalog and credentials remain in RAM. Double-click a title to play." };
        bottom.Controls.Add(search); bottom.Controls.Add(message); dialog.Controls.Add(list); dialog.Controls.Add(fields); dialog.Controls.Add(bottom);
        // The saved values come from the last successful load. Series drill-down reuses them, so
        // editing the fields afterwards does not change where an episode request goes.
        List<MediaItem> entries = new List<MediaItem>(); bool busy = false; string savedServer = "", savedUser = "", savedPass = "", savedKind = "";
        // Case-insensitive substring match. An empty search keeps every entry because IndexOf of
        // an empty string returns 0.
        Action filter = () => { list.BeginUpdate(); list.Items.Clear(); foreach (MediaItem item in entries) if (item.Name.IndexOf(search.Text, StringComparison.OrdinalIgnoreCase) >= 0) list.Items.Add(item); list.EndUpdate(); };
        search.TextChanged += (s, e) => filter();
        // An empty argument loads from the fields; a series id replaces the list with that series'
        // episodes, using the saved values.
        Action<string> load = null; load = series =>
        {
            // The busy flag stops a second worker from starting while one runs; only
            // RunWorkerCompleted clears it.
            if (busy) return; busy = true; connect.Enabled = false; list.Enabled = false; message.Text = "Connecting...";
            string address = server.Text.Trim(), user = username.Text, pass = password.Text, category = Convert.ToString(kind.SelectedItem);
            if (series != "") { address = savedServer; user = savedUser; pass = savedPass; category = savedKind; }
            BackgroundWorker w = new BackgroundWorker();
            // DoWork runs off the UI thread, so every control value is read before it starts. For
            // M3U, Address gives the base URI for resolving relative entries.
            w.DoWork += (s, e) => e.Result = xtream ? Catalog.Xtream(address, user, pass, category, series) : Catalog.M3u(Catalog.Download(address), Catalog.Address(address));
            // Completion runs on the UI thread. It returns early if the dialog was closed. On
            // error, the previous entries and saved values stay as they were.
            w.RunWorkerCompleted += (s, e) => { busy = false; if (dialog.IsDisposed) return; connect.Enabled = true; list.Enabled = true; if (e.Error != null) message.Text = "Catalog could not load. Check address, credentials and provider connection."; else { entries = (List<MediaItem>)e.Result; savedServer = address; savedUser = user; savedPass = pass; savedKind = category; filter(); message.Text = entries.Count + " titles loaded. Double-click to play."; } };
            w.RunWorkerAsync();
        };
        // The "series:" marker is seven characters, so "series:42" reloads with id "42"; any other
        // entry is played directly.
        connect.Click += (s, e) => load(""); list.DoubleClick += (s, e) => { MediaItem m = list.SelectedItem as MediaItem; if (m == null) return; if (m.Url.StartsWith("series:")) load(m.Url.Substring(7)); else Open(m.Url); };
        // Closing drops the catalogue, the password box text and the saved password.
        dialog.FormClosed += (s, e) => { entries.Clear(); password.Clear(); savedPass = ""; };
        dialog.Show(this);
    }

    void Add(FlowLayoutPanel p, string name, Action a)
    {
        Button b = new Button { Text = name, AutoSize = true, BackColor = Color.FromArgb(32,48,64), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        // Any exception from an action, including a failed Process.Start, ends up as this one
        // status text.
        b.Click += (s, e) => { try { a(); } catch { status.Text = "Playback operation failed. No stream details were logged."; } }; p.Controls.Add(b);
    }

    void Init()
    {
        try
        {
            // A zero handle means creation failed; throwing sends control to the catch, which sets
            // the setup message.
            engine = mpv_create(); if (engine == IntPtr.Zero) throw new Exception();
            // Options must be set before mpv_initialize. These turn off config files, scripts,
            // terminal output and the built-in key bindings. Return codes are not checked.
            mpv_set_option_string(engine, "config", "no"); mpv_set_option_string(engine, "load-scripts", "no"); mpv_set_option_string(engine, "terminal", "no"); mpv_set_option_string(engine, "input-default-bindings", "no");
            // Without this the video window takes the keys while the pointer is over it, so Escape
            // would not reach the form in fullscreen.
            mpv_set_option_string(engine, "input-vo-keyboard", "no");
            // wid tells mpv to render into the panel's window instead of opening its own.
            mpv_set_option_string(engine, "wid", video.Handle.ToInt64().ToString()); mpv_set_option_string(engine, "hwdec", "auto-safe"); mpv_set_option_string(engine, "cache", "yes");
            // gpu-sw lets a software renderer (no GPU, as under Xvfb) pass mpv's GPU probe, whose DRM
            // fallback would close the X connection at the second video output.
            mpv_set_option_string(engine, "gpu-sw", "yes");
            // mpv_initialize returns a negative error code on failure. The timer starts only after
            // success, so Poll never runs against an uninitialised engine.
            if (mpv_initialize(engine) < 0) throw new Exception(); timer.Start(); status.Text = "libmpv ready. Open a stream or file.";
        }
        catch { status.Text = "Engine unavailable. Read ENGINE-SETUP.txt or click Engine setup. Place the x64 libmpv-2.dll beside this EXE, then restart."; }
    }

    /// <summary>
    /// Builds the NULL-terminated char* array mpv_command expects. For ("seek", "-10", "relative")
    /// that is four pointer slots with the last one zero. Returns mpv's result, negative on error.
    /// </summary>
    int Command(params string[] args)
    {
        if (engine == IntPtr.Zero) return -1;
        // One extra slot holds the terminating null pointer.
        IntPtr[] p = new IntPtr[args.Length]; IntPtr arr = Marshal.AllocHGlobal((args.Length + 1) * IntPtr.Size);
        try
        {
            // The appended "\0" makes each UTF-8 buffer a C string. Slots not yet allocated stay
            // zero, so the finally block frees only real buffers if this loop throws.
            for (int i = 0; i < args.Length; i++) { byte[] b = Encoding.UTF8.GetBytes(args[i] + "\0"); p[i] = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, p[i], b.Length); Marshal.WriteIntPtr(arr, i * IntPtr.Size, p[i]); }
            Marshal.WriteIntPtr(arr, args.Length * IntPtr.Size, IntPtr.Zero); return mpv_command(engine, arr);
        }
        finally { foreach (IntPtr x in p) if (x != IntPtr.Zero) Marshal.FreeHGlobal(x); Marshal.FreeHGlobal(arr); }
    }

    /// <summary>
    /// Accepts an existing local file or an absolute http/https URI; every other input only sets a
    /// hint. "Connecting..." means mpv accepted the command; Poll reports what happens next.
    /// </summary>
    void Open(string source)
    {
        source = source.Trim();
        if (!File.Exists(source) && !(Uri.TryCreate(source, UriKind.Absolute, out Uri u) && (u.Scheme == "http" || u.Scheme == "https"))) { status.Text = "Use an HTTP/HTTPS URL or an existing local file."; return; }
        // current is updated even when loadfile fails, so Reconnect can retry. "replace" stops
        // whatever is playing.
        current = source; status.Text = Command("loadfile", source, "replace") >= 0 ? "Connecting..." : "Stream could not be opened.";
    }

    /// <summary>
    /// Handles at most 25 events per tick with a zero timeout, so the UI thread never blocks. With
    /// 30 queued, 25 are handled now and 5 on the next tick.
    /// </summary>
    void Poll()
    {
        for (int i = 0; i < 25; i++)
        {
            // Id 0 means the queue is empty, which ends this tick.
            IntPtr p = mpv_wait_event(engine, 0); Event ev = (Event)Marshal.PtrToStructure(p, typeof(Event)); if (ev.id == 0) return;
            // Only ids 8 and 7 change the status; every other event is discarded.
            if (ev.id == 8) status.Text = "Media loaded."; if (ev.id == 7) status.Text = "Playback ended or stream unavailable. Reconnect to try again.";
        }
    }

    void Fullscreen()
    {
        // Entering saves bounds and border, drops the border, forces Normal state so the new
        // Bounds apply, and covers the screen holding the form. Leaving restores the saved border
        // and bounds.
        if (!full) { oldBounds = Bounds; oldBorder = FormBorderStyle; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Normal; Bounds = Screen.FromControl(this).Bounds; }
        else { FormBorderStyle = oldBorder; Bounds = oldBounds; } full = !full;
    }

    /// <summary>
    /// Windows Forms dialogs such as OpenFileDialog need a single-threaded apartment.
    /// </summary>
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new Player()); }
}

/// <summary>
/// ToString returns Name, so the ListBox shows titles rather than URLs.
/// </summary>
public class MediaItem { public string Name; public string Url; public override string ToString() { return Name; } }

public static class Catalog
{
    public static Uri Address(string s)
    {
        // Rejects relative or non-http(s) addresses and any address carrying a user:password@ part
        // before the host.
        if (!Uri.TryCreate(s, UriKind.Absolute, out Uri u) || (u.Scheme != "http" && u.Scheme != "https") || u.UserInfo != "") throw new Exception("Use an HTTP/HTTPS address.");
        return u;
    }

    public static string Download(string address)
    {
        // Uses 30-second timeouts, disables caching and does not follow redirects.
        Uri u = Address(address); HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u); r.Timeout = 30000; r.ReadWriteTimeout = 30000; r.AllowAutoRedirect = false; r.UserAgent = "Alvevik-MPV-Test/0.1.1"; r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        // With redirects off, a 3xx response arrives here and is rejected. The size check runs
        // before each write, so the buffer never exceeds 104,857,600 bytes. The body is decoded as
        // UTF-8 with any leading BOM removed.
        using (HttpWebResponse response = (HttpWebResponse)r.GetResponse()) { if ((int)response.StatusCode >= 300) throw new Exception("Redirect unavailable. Use the final provider URL."); using (Stream stream = response.GetResponseStream()) using (MemoryStream m = new MemoryStream()) { byte[] b = new byte[16384]; int n; while ((n = stream.Read(b, 0, b.Length)) > 0) { if (m.Length + n > 100L * 1024L * 1024L) throw new Exception("Catalog exceeds 100 MB."); m.Write(b, 0, n); } return Encoding.UTF8.GetString(m.ToArray()).TrimStart('\uFEFF'); } }
    }

    public static List<MediaItem> M3u(string text, Uri source)
    {
        List<MediaItem> result = new List<MediaItem>();
        // HLS variants are playable streams, not official catalogues; add the exact URL.
        if (text.Contains("#EXT-X-TARGETDURATION") || text.Contains("#EXT-X-STREAM-INF")) { result.Add(new MediaItem { Name = "HLS stream", Url = source.AbsoluteUri }); return result; }
        // Anything that is not HLS must begin with the #EXTM3U header.
        if (!text.TrimStart().StartsWith("#EXTM3U")) throw new Exception("Not an M3U playlist.");
        // The name from the latest #EXTINF carries to each following URL line until another
        // #EXTINF replaces it.
        string name = "Stream";
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            // For "#EXTINF:-1 group=x,News" the text after the first comma, "News", becomes the
            // name.
            if (line.StartsWith("#EXTINF:")) { int comma = line.IndexOf(','); name = comma >= 0 ? line.Substring(comma + 1) : "Stream"; }
            else if (line != "" && !line.StartsWith("#") && Uri.TryCreate(source, line, out Uri item) && (item.Scheme == "http" || item.Scheme == "https"))
            { result.Add(new MediaItem { Name = name, Url = item.AbsoluteUri }); if (result.Count >= 100000) throw new Exception("Catalog exceeds 100,000 titles."); }
        }
        // Relative lines are resolved against the playlist address, so "ch1.m3u8" in
        // …/lists/tv.m3u becomes …/lists/ch1.m3u8.
        return result;
    }

    public static object Json(string address)
    {
        // JavaScriptSerializer returns Dictionary<string, object> for JSON objects and object[]
        // for arrays, which is what the casts in Xtream expect.
        return new JavaScriptSerializer { MaxJsonLength = 100 * 1024 * 1024, RecursionLimit = 100 }.DeserializeObject(Download(address));
    }

    /// <summary>
    /// A missing key or a null value gives the fallback; numbers become strings, so a numeric auth
    /// of 1 reads as "1".
    /// </summary>
    static string Str(Dictionary<string, object> row, string key, string fallback) { object value; return row.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback; }

    /// <summary>Reads live, movie and series rows with the provider's documented player API.</summary>
    public static List<MediaItem> Xtream(string server, string username, string password, string kind, string seriesId)
    {
        // Paths are appended to the server address, so a query or fragment would break every URL
        // built from it.
        Uri root = Address(server); if (root.Query != "" || root.Fragment != "") throw new Exception("Use a server base URL without a query.");
        // The username and password are escaped once and reused in both the API query and the
        // media paths.
        string baseUrl = server.TrimEnd('/'), user = Uri.EscapeDataString(username), pass = Uri.EscapeDataString(password);
        string api = baseUrl + "/player_api.php?username=" + user + "&password=" + pass;
        // The login call comes first; a catalogue is requested only if user_info.auth reads "1".
        Dictionary<string, object> login = Json(api) as Dictionary<string, object>; object info;
        if (login == null || !login.TryGetValue("user_info", out info)) throw new Exception("Provider login unavailable.");
        Dictionary<string, object> auth = info as Dictionary<string, object>; if (auth == null || Str(auth, "auth", "0") != "1") throw new Exception("Provider rejected login.");
        List<MediaItem> result = new List<MediaItem>();
        // Any kind other than "Live TV" or "Movies" is treated as series, and a series id switches
        // to the per-series request.
        string action = kind == "Live TV" ? "get_live_streams" : (kind == "Movies" ? "get_vod_streams" : (seriesId == "" ? "get_series" : "get_series_info"));
        object catalog = Json(api + "&action=" + action + (seriesId == "" ? "" : "&series_id=" + Uri.EscapeDataString(seriesId)));
        // Series info maps season keys to arrays of episode rows. A missing or differently shaped
        // part gives an empty list, not an error.
        if (kind == "Series" && seriesId != "")
        {
            Dictionary<string, object> seriesInfo = catalog as Dictionary<string, object>; object episodes;
            if (seriesInfo == null || !seriesInfo.TryGetValue("episodes", out episodes)) return result;
            Dictionary<string, object> seasons = episodes as Dictionary<string, object>; if (seasons == null) return result;
            foreach (object season in seasons.Values) { object[] list = season as object[]; if (list == null) continue;
                // Episode URLs take the form base/series/user/pass/id.ext, with mp4 as the default
                // extension.
                foreach (object raw in list) { Dictionary<string, object> row = raw as Dictionary<string, object>; if (row == null) continue; string id = Str(row, "id", ""), ext = Str(row, "container_extension", "mp4"); result.Add(new MediaItem { Name = Str(row, "title", "Episode"), Url = baseUrl + "/series/" + user + "/" + pass + "/" + Uri.EscapeDataString(id) + "." + Uri.EscapeDataString(ext) }); }
            }
            return result;
        }
        // List actions must return a JSON array; anything else is an error.
        object[] rows = catalog as object[]; if (rows == null) throw new Exception("Provider returned an unexpected catalog.");
        // Rows without an id are skipped. Series rows get the "series:" marker the dialog expands,
        // and live streams always use .ts, so live stream_id 1001 becomes
        // base/live/user/pass/1001.ts.
        foreach (object raw in rows) { Dictionary<string, object> row = raw as Dictionary<string, object>; if (row == null) continue; string id = Str(row, kind == "Series" ? "series_id" : "stream_id", ""); if (id == "") continue; string url = kind == "Series" ? "series:" + id : baseUrl + "/" + (kind == "Live TV" ? "live" : "movie") + "/" + user + "/" + pass + "/" + Uri.EscapeDataString(id) + "." + Uri.EscapeDataString(kind == "Live TV" ? "ts" : Str(row, "container_extension", "mp4")); result.Add(new MediaItem { Name = Str(row, "name", "Title"), Url = url }); if (result.Count >= 100000) throw new Exception("Catalog exceeds 100,000 titles."); }
        return result;
    }

}
