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
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    const string Bad = "Use an HTTP/HTTPS URL or an existing local file.", Ended = "Playback ended or stream unavailable. Reconnect to try again.";
    static readonly Type type = typeof(MediaItem).Assembly.GetType("Player");
    static readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    static readonly string clip = Path.Combine(root, "stubs/www/clip.ts");
    static string provider, firstStatus;
    static Form player;

    [DllImport("libmpv.so.2")] static extern IntPtr mpv_get_property_string(IntPtr h, string name);

    // The provider stand-in and the player start once, the player as Main starts it, on its own UI thread.
    // This is no static constructor: the UI thread calls the helpers, which would wait for it to end.
    public PlayerTests() { lock (type) if (player == null) Start(); }

    static void Start()
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start(); string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString(); free.Stop();
        new Thread(() => Provider.Main(new[] { port })) { IsBackground = true }.Start(); provider = "http://127.0.0.1:" + port;
        Thread ui = new Thread(() => type.GetMethod("Main", Hidden).Invoke(null, null)) { IsBackground = true }; ui.SetApartmentState(ApartmentState.STA); ui.Start();
        Until(() => Application.OpenForms.Count > 0); Form main = Application.OpenForms[0];
        Until(() => !Status(main).StartsWith("Enter an HTTP")); firstStatus = Status(main); player = main;
    }

    static void Until(Func<bool> condition, int seconds = 20) { DateTime end = DateTime.Now.AddSeconds(seconds); while (!condition() && DateTime.Now < end) Thread.Sleep(100); Assert.True(condition()); }
    static T On<T>(Func<T> f) { return (T)Application.OpenForms[0].Invoke(f); }
    static void Do(Action a) { player.Invoke(a); }
    static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, Hidden).GetValue(o); }
    static string Status(Form p) { return On(() => Field<Label>(p, "status").Text); }
    static T Find<T>(Control c, Func<T, bool> match) where T : Control { return c.Controls.Cast<Control>().Select(k => k is T t && match(t) ? t : Find(k, match)).FirstOrDefault(k => k != null); }
    static Button Button(Control c, string text) { return Find<Button>(c, b => b.Text == text); }
    static string Click(Control c, string text) { return On(() => { Button(c, text).PerformClick(); return Status(player); }); }
    static string Property(string name) { return Marshal.PtrToStringAnsi(mpv_get_property_string(Field<IntPtr>(player, "engine"), name)); }
    static void Play(string source) { Do(() => Field<TextBox>(player, "url").Text = source); Assert.Equal("Connecting...", Click(player, "Open URL")); Until(() => Status(player) == "Media loaded."); }
    static int CoreThreads() { return Directory.GetDirectories("/proc/self/task").Count(t => File.ReadAllText(t + "/comm").StartsWith("mpv/mpv core")); }

    [Fact] public void StartInitialisesTheEngineIntoTheVideoPanel()
    {
        Assert.Equal("libmpv ready. Open a stream or file.", firstStatus);
        Assert.NotEqual(IntPtr.Zero, Field<IntPtr>(player, "engine"));
    }

    [Fact] public void OpenUrlPlaysHttpStreamsAndRejectsOtherAddresses()
    {
        foreach (string bad in new[] { "", "ftp://127.0.0.1/clip.ts", "/no/such/file.ts" }) { Do(() => Field<TextBox>(player, "url").Text = bad); Assert.Equal(Bad, Click(player, "Open URL")); }
        Play(provider + "/clip.ts");
    }

    [Fact] public void OpenFileShowsTheMediaFilterAndPlaysTheChosenFile()
    {
        player.BeginInvoke((Action)(() => Button(player, "Open file").PerformClick()));
        Form dialog = null; Until(() => (dialog = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Open"))) != null);
        Do(() => { Assert.NotNull(Find<ComboBox>(dialog, c => c.Text == "Media files")); Find<ComboBox>(dialog, c => c.Text == "").Text = clip; Button(dialog, "Open").PerformClick(); });
        Until(() => Status(player) == "Media loaded.");
        Assert.Equal(clip, Property("path"));
    }

    [Fact] public void EngineSetupHandsTheReleasesPageToTheBrowser()
    {
        string log = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("BROWSER", Path.Combine(root, "stubs/browser")); Environment.SetEnvironmentVariable("BROWSER_LOG", log);
        Click(player, "Engine setup");
        Until(() => File.ReadAllText(log).Contains("https://github.com/mpv-player/mpv/releases"));
    }

    [Fact] public void PlayPauseTogglesPause()
    {
        Play(clip); string before = Property("pause");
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
        Play(clip); Click(player, "+10 sec"); Until(() => double.Parse(Property("time-pos") ?? "0") > 7);
        Click(player, "-10 sec"); Until(() => double.Parse(Property("time-pos") ?? "9") < 5);
    }

    [Fact] public void FullscreenTakesTheScreenAndEscapeRestoresIt()
    {
        System.Drawing.Rectangle before = On(() => player.Bounds);
        Click(player, "Fullscreen");
        Do(() => { Assert.Equal(FormBorderStyle.None, player.FormBorderStyle); Assert.Equal(Screen.FromControl(player).Bounds, player.Bounds); });
        Do(() => typeof(Form).GetMethod("OnKeyDown", Hidden).Invoke(player, new object[] { new KeyEventArgs(Keys.Escape) }));
        Do(() => { Assert.Equal(FormBorderStyle.Sizable, player.FormBorderStyle); Assert.Equal(before, player.Bounds); });
    }

    [Fact] public void LicencesNamesTheNoticesFile()
    {
        player.BeginInvoke((Action)(() => Button(player, "Licences").PerformClick()));
        Form box = null; Until(() => (box = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null);
        Assert.Contains("THIRD-PARTY-NOTICES.txt", On(() => Field<string>(box, "msgbox_text")));
        Do(() => box.Close());
    }

    [Fact] public void ClosingTheWindowStopsTheTimerAndDestroysTheEngine()
    {
        Form second = On(() => { Form p = (Form)Activator.CreateInstance(type, true); p.Show(); return p; });
        Until(() => Status(second) == "libmpv ready. Open a stream or file."); int cores = CoreThreads();
        Do(() => second.Close());
        Assert.False(On(() => Field<System.Windows.Forms.Timer>(second, "timer").Enabled)); Assert.True(CoreThreads() < cores);
    }
}
