/*
 * Drives the real player window end to end. The first test instance starts a local HTTP provider
 * on a free loopback port and runs the player's own Main on a separate STA thread. Each test then
 * finds controls by their visible text in the form's control tree and clicks them on the UI
 * thread. It polls the status label or libmpv properties until the expected state appears. Every
 * test shares that one player form and provider, which is why the assembly attribute keeps them
 * sequential. Catalogue tests work through dialogs owned by the player, and the last test calls
 * Catalog's static methods directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share one UI thread and one player, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PlayerTests
{
    /// <summary>
    /// Wide enough to reach private instance fields such as status, url and engine, and the
    /// non-public static Main that Start invokes.
    /// </summary>
    const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    const string Bad = "Use an HTTP/HTTPS URL or an existing local file.", Ended = "Playback ended or stream unavailable. Reconnect to try again.";
    /// <summary>
    /// Player is resolved by name from MediaItem's assembly. The constructor also locks on this
    /// Type object, so it serves as the start-up lock.
    /// </summary>
    static readonly Type type = typeof(MediaItem).Assembly.GetType("Player");
    /// <summary>
    /// Four directories above the test binaries' folder; the clip and the browser script under
    /// stubs resolve against it.
    /// </summary>
    static readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly string clip = Path.Combine(root, "stubs/www/clip.ts");
    /// <summary>
    /// firstStatus is captured once in Start, so the engine test can still check the first real
    /// status after other tests have overwritten the label.
    /// </summary>
    static string provider, firstStatus;
    static Form player;

    /// <summary>
    /// Returns a pointer to ANSI text read straight from the engine, or null when the property has
    /// no value, which is why callers supply ?? defaults.
    /// </summary>
    [DllImport("libmpv.so.2")] static extern IntPtr mpv_get_property_string(IntPtr h, string name);

    // The provider stand-in and the player start once, the player as Main starts it, on its own UI thread.
    // This is no static constructor: the UI thread calls the helpers, which would wait for it to end.
    public PlayerTests() { lock (type) if (player == null) Start(); }

    /// <summary>
    /// Binding to port 0 makes the OS pick a free port, which is released and passed to
    /// Provider.Main. Start then waits for the first form and for the status to move past the
    /// initial prompt.
    /// </summary>
    static void Start()
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString(); free.Stop();
        new Thread(() => Provider.Main(new[] { port })) { IsBackground = true }.Start(); provider = "http://127.0.0.1:" + port;
        Thread ui = new Thread(() => type.GetMethod("Main", Members).Invoke(null, null)) { IsBackground = true }; ui.SetApartmentState(ApartmentState.STA); ui.Start();
        Until(() => Application.OpenForms.Count > 0); Form main = Application.OpenForms[0];
        Until(() => !Status(main).StartsWith("Enter an HTTP")); firstStatus = Status(main); player = main;
    }

    /// <summary>
    /// Polls every 100 ms until the deadline, then asserts once more, so a condition still false
    /// after 20 s fails the test instead of returning quietly.
    /// </summary>
    static void Until(Func<bool> condition, int seconds = 20) { DateTime end = DateTime.Now.AddSeconds(seconds); while (!condition() && DateTime.Now < end) Thread.Sleep(100); Assert.True(condition()); }
    /// <summary>
    /// Marshals f onto the UI thread through the first open form, the shared player. Invoke blocks
    /// until f has run and returns its result boxed.
    /// </summary>
    static T On<T>(Func<T> f) { return (T)Application.OpenForms[0].Invoke(f); }
    static void Do(Action a) { player.Invoke(a); }
    /// <summary>
    /// Looks the field up on the runtime type, so private fields of Player, the message box or a
    /// closure object all work.
    /// </summary>
    static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, Members).GetValue(o); }
    static string Status(Form p) { return On(() => Field<Label>(p, "status").Text); }
    /// <summary>
    /// Depth-first, parent before children; the index-based helpers below (fields in order, last
    /// label, first list) depend on this order.
    /// </summary>
    static List<T> All<T>(Control c) where T : Control { return c.Controls.Cast<Control>().SelectMany(k => (k is T t ? new[] { t } : new T[0]).Concat(All<T>(k))).ToList(); }
    static T Find<T>(Control c, Func<T, bool> match) where T : Control { return All<T>(c).FirstOrDefault(match); }
    static Button Button(Control c, string text) { return Find<Button>(c, b => b.Text == text); }
    /// <summary>
    /// Clicking and reading the status in one UI call returns the text the click handler set
    /// synchronously, such as "Connecting..." before loading ends.
    /// </summary>
    static string Click(Control c, string text) { return On(() => { Button(c, text).PerformClick(); return Status(player); }); }
    static string Property(string name) { return Marshal.PtrToStringAnsi(mpv_get_property_string(Field<IntPtr>(player, "engine"), name)); }
    /// <summary>
    /// Asserts the immediate status, then waits for the asynchronous "Media loaded."
    /// </summary>
    static void Play(string source) { Do(() => Field<TextBox>(player, "url").Text = source); Assert.Equal("Connecting...", Click(player, "Open URL")); Until(() => Status(player) == "Media loaded."); }
    /// <summary>
    /// Linux only: counts this process's threads named as mpv core threads, so the closing test can
    /// see an engine go away.
    /// </summary>
    static int CoreThreads() { return Directory.GetDirectories("/proc/self/task").Count(t => File.ReadAllText(t + "/comm").StartsWith("mpv/mpv core")); }

    [Fact] public void StartInitialisesTheEngineIntoTheVideoPanel()
    {
        Assert.Equal("libmpv ready. Open a stream or file.", firstStatus);
        Assert.NotEqual(IntPtr.Zero, Field<IntPtr>(player, "engine"));
    }

    [Fact] public void OpenUrlPlaysHttpStreamsAndRejectsOtherAddresses()
    {
        // An empty box, a non-HTTP scheme and a missing local path all get the same rejection
        // message.
        foreach (string bad in new[] { "", "ftp://127.0.0.1/clip.ts", "/no/such/file.ts" }) { Do(() => Field<TextBox>(player, "url").Text = bad); Assert.Equal(Bad, Click(player, "Open URL")); }
        Play(provider + "/clip.ts");
    }

    [Fact] public void OpenFileShowsTheMediaFilterAndPlaysTheChosenFile()
    {
        // BeginInvoke because the file dialog is modal and would block Invoke until closed. The
        // dialog is then found by its "Open" title and its empty file-name combo is filled.
        player.BeginInvoke((Action)(() => Button(player, "Open file").PerformClick()));
        Form dialog = null; Until(() => (dialog = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Open"))) != null);
        Do(() => { Assert.NotNull(Find<ComboBox>(dialog, c => c.Text == "Media files")); Find<ComboBox>(dialog, c => c.Text == "").Text = clip; Button(dialog, "Open").PerformClick(); });
        Until(() => Status(player) == "Media loaded.");
        Assert.Equal(clip, Property("path"));
    }

    [Fact] public void EngineSetupHandsTheReleasesPageToTheBrowser()
    {
        string log = Path.GetTempFileName();
        // BROWSER points the launch at the stub script, and the test reads the log file that
        // script writes.
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(root, "stubs/browser")); Environment.SetEnvironmentVariable("BROWSER_LOG", log);
        Click(player, "Engine setup");
        Until(() => File.ReadAllText(log).Contains("https://github.com/mpv-player/mpv/releases"));
    }

    [Fact] public void PlayPauseTogglesPause()
    {
        Play(clip); string before = Property("pause");
        // Expects the opposite of the starting value, so the test holds whether the clip starts
        // paused or playing.
        Click(player, "Play / Pause"); Until(() => Property("pause") == (before == "no" ? "yes" : "no"));
        Click(player, "Play / Pause"); Until(() => Property("pause") == before);
    }

    [Fact] public void StopEndsPlaybackAndReconnectOpensTheLastSourceAgain()
    {
        Play(provider + "/clip.ts");
        Click(player, "Stop"); Until(() => Status(player) == Ended);
        Assert.Equal("Connecting...", Click(player, "Reconnect")); Until(() => Status(player) == "Media loaded.");
        Assert.Equal(provider + "/clip.ts", Property("path"));
    }

    [Fact] public void SeekButtonsMoveThePosition()
    {
        // The defaults "0" and "9" fail their own checks, so a missing time-pos keeps the poll
        // going rather than passing.
        Play(clip); Click(player, "+10 sec"); Until(() => double.Parse(Property("time-pos") ?? "0") > 7);
        Click(player, "-10 sec"); Until(() => double.Parse(Property("time-pos") ?? "9") < 5);
    }

    [Fact] public void FullscreenTakesTheScreenAndEscapeRestoresIt()
    {
        Play(clip); System.Drawing.Rectangle before = On(() => player.Bounds);
        // Real clicks and a real Escape, as a user gives them: the pointer stays where the button was,
        // which is over the playing video once the window is full screen. Xvfb has no window manager
        // to give the window the keyboard back after another test's dialog, so a click in the URL
        // box does.
        Func<Control, string> at = c => { System.Drawing.Point p = c.PointToScreen(new System.Drawing.Point(10, 10)); return "mousemove " + p.X + " " + p.Y + " click 1 "; };
        // One xdotool command: move to (10,10) inside the URL box and click, then the same inside
        // the Fullscreen button.
        System.Diagnostics.Process.Start("xdotool", On(() => at(Field<TextBox>(player, "url")) + at(Button(player, "Fullscreen")))).WaitForExit();
        // Full screen means no border and bounds equal to the screen that holds the form.
        Until(() => On(() => player.FormBorderStyle == FormBorderStyle.None && player.Bounds == Screen.FromControl(player).Bounds));
        System.Diagnostics.Process.Start("xdotool", "key Escape").WaitForExit();
        Until(() => On(() => player.Bounds) == before); Assert.Equal(FormBorderStyle.Sizable, On(() => player.FormBorderStyle));
    }

    [Fact] public void LicencesNamesTheNoticesFile()
    {
        player.BeginInvoke((Action)(() => Button(player, "Licences").PerformClick()));
        // The message box is modal, so it is opened with BeginInvoke and found by its WinForms
        // class name; its text comes from the private msgbox_text field.
        Form box = null; Until(() => (box = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null);
        Assert.Contains("THIRD-PARTY-NOTICES.txt", On(() => Field<string>(box, "msgbox_text")));
        Do(() => box.Close());
    }

    [Fact] public void ClosingTheWindowStopsTheTimerAndDestroysTheEngine()
    {
        // A second Player made through its non-public constructor, so closing it leaves the shared
        // player running.
        Form second = On(() => { Form p = (Form)Activator.CreateInstance(type, true); p.Show(); return p; });
        Until(() => Status(second) == "libmpv ready. Open a stream or file."); int cores = CoreThreads();
        Do(() => second.Close());
        Assert.False(On(() => Field<System.Windows.Forms.Timer>(second, "timer").Enabled)); Assert.True(CoreThreads() < cores);
    }

    // The catalogue dialogs: the text boxes of a dialog are its fields in order, then the search box.
    static Form Dialog(string button) { Click(player, button); return On(() => player.OwnedForms.Last()); }
    /// <summary>
    /// The message label is the last label in the dialog's tree.
    /// </summary>
    static string Message(Form d) { return On(() => All<Label>(d).Last().Text); }
    static string[] Items(Form d) { return On(() => All<ListBox>(d)[0].Items.Cast<MediaItem>().Select(m => m.Name + "|" + m.Url).ToArray()); }
    static void Kind(Form d, string kind) { Do(() => All<ComboBox>(d)[0].SelectedItem = kind); }
    /// <summary>
    /// "Load catalog" is disabled while a load runs, so its re-enabling marks the end of the load.
    /// </summary>
    static string Loaded(Form d) { Until(() => On(() => Button(d, "Load catalog").Enabled)); return Message(d); }
    /// <summary>
    /// Text boxes are filled by position. With no fields, as in Kind followed by Load(d), the
    /// dialog reloads with its current values.
    /// </summary>
    static string Load(Form d, params string[] fields) { Do(() => { for (int i = 0; i < fields.Length; i++) All<TextBox>(d)[i].Text = fields[i]; Button(d, "Load catalog").PerformClick(); }); return Loaded(d); }
    /// <summary>
    /// Selects the row and raises the protected OnDoubleClick, as a user's double-click would, then
    /// reads the status in the same UI call.
    /// </summary>
    static string DoubleClick(Form d, int row) { return On(() => { ListBox list = All<ListBox>(d)[0]; list.SelectedIndex = row; typeof(Control).GetMethod("OnDoubleClick", Members).Invoke(list, new object[] { EventArgs.Empty }); return Status(player); }); }

    [Fact] public void M3uLinkLoadsNamedTitlesAndHlsAndKeepsTheListOnError()
    {
        Form d = Dialog("M3U link");
        Assert.Equal("3 titles loaded. Double-click to play.", Load(d, provider + "/playlist.m3u"));
        Assert.Equal(new[] { "News 24|" + provider + "/clip.ts", "Short Film|" + provider + "/clip.mp4", "Live from the API|" + provider + "/live/demo/secret/102.ts" }, Items(d));
        Assert.Equal("1 titles loaded. Double-click to play.", Load(d, provider + "/hls.m3u8"));
        // Loading player_api.php as a playlist fails, and the check below shows the previous HLS
        // list is kept.
        Assert.StartsWith("Catalog could not load.", Load(d, provider + "/player_api.php"));
        Assert.Equal(new[] { "HLS stream|" + provider + "/hls.m3u8" }, Items(d));
        Do(d.Close);
    }

    [Fact] public void SearchFiltersAndDoubleClickPlaysTheTitle()
    {
        Form d = Dialog("M3U link"); Load(d, provider + "/playlist.m3u");
        // "FILM" matches "Short Film", so the search ignores case.
        Do(() => All<TextBox>(d).Last().Text = "FILM");
        Assert.Equal(new[] { "Short Film|" + provider + "/clip.mp4" }, Items(d));
        Assert.Equal("Connecting...", DoubleClick(d, 0)); Until(() => Status(player) == "Media loaded.");
        Assert.Equal(provider + "/clip.mp4", On(() => Field<string>(player, "current")));
        Do(d.Close);
    }

    [Fact] public void XtreamLogsInAndLoadsLiveTvAndMovies()
    {
        Form d = Dialog("Xtream Codes");
        // A wrong password gives the failure message rather than an empty list.
        Assert.StartsWith("Catalog could not load.", Load(d, provider, "demo", "wrong"));
        Assert.Equal("2 titles loaded. Double-click to play.", Load(d, provider, "demo", "secret"));
        Assert.Equal(new[] { "News 24|" + provider + "/live/demo/secret/101.ts", "Sports One|" + provider + "/live/demo/secret/102.ts" }, Items(d));
        Assert.Equal("Connecting...", DoubleClick(d, 1)); Until(() => Status(player) == "Media loaded.");
        Kind(d, "Movies"); Load(d);
        Assert.Equal(new[] { "Short Film|" + provider + "/movie/demo/secret/201.mp4" }, Items(d));
        Do(d.Close);
    }

    [Fact] public void SeriesRowLoadsItsEpisodesWithTheSavedLoginAndAnEpisodePlays()
    {
        Form d = Dialog("Xtream Codes"); Kind(d, "Series");
        Assert.Equal("1 titles loaded. Double-click to play.", Load(d, provider, "demo", "secret"));
        // Series rows carry "series:" plus an id instead of a playable URL; double-clicking one
        // loads its episodes.
        Assert.Equal(new[] { "Test Series|series:301" }, Items(d));
        // The password box is edited first, yet the episode URLs below still contain "secret", so
        // episodes are fetched with the login saved at load time.
        Do(() => All<TextBox>(d)[2].Text = "edited"); DoubleClick(d, 0); Loaded(d);
        Assert.Equal(new[] { "S01E01 Pilot|" + provider + "/series/demo/secret/3011.ts", "S01E02 Second|" + provider + "/series/demo/secret/3012.mp4" }, Items(d));
        Assert.Equal("Connecting...", DoubleClick(d, 0)); Until(() => Status(player) == "Media loaded.");
        Do(d.Close);
    }

    [Fact] public void ClosingTheDialogClearsTheListAndThePassword()
    {
        Form d = Dialog("Xtream Codes"); Load(d, provider, "demo", "secret");
        // The loaded list lives in the dialog's closure, which the search box's handler holds.
        TextBox search = On(() => All<TextBox>(d).Last());
        // Reads the TextChanged handler from the search box's private Events list; its Target is
        // the object holding the dialog's captured locals.
        object closure = On(() => ((EventHandlerList)typeof(Component).GetProperty("Events", Members).GetValue(search))[typeof(Control).GetField("TextChangedEvent", Members).GetValue(null)].Target);
        Do(d.Close);
        // After Close, that object's entries list is empty and its password box is blank.
        Assert.Empty(Field<List<MediaItem>>(closure, "entries")); Assert.Equal("", On(() => Field<TextBox>(closure, "password").Text));
    }

    [Fact] public void CatalogRejectsAddressesThatWouldCorruptOrLeakAndSkipsNonHttpEntries()
    {
        // Xtream throws for a server address with a query string, and Download throws for a URL
        // with embedded user info. M3u drops the ftp entry but keeps the relative b.ts entry, so
        // only B remains.
        Assert.Throws<Exception>(() => Catalog.Xtream(provider + "/?x=1", "demo", "secret", "Live TV", ""));
        Assert.Throws<Exception>(() => Catalog.Download(provider.Replace("//", "//demo:secret@") + "/playlist.m3u"));
        Assert.Equal(new[] { "B" }, Catalog.M3u("#EXTM3U\n#EXTINF:-1,A\nftp://host/a.ts\n#EXTINF:-1,B\nb.ts", new Uri(provider)).Select(m => m.Name));
    }
}
