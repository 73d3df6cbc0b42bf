/*
 * Tests the main form under Mono on Linux: its window and menu, the sound setting file, reloading,
 * the monitoring script given to each page, alarm sounds and the close question. Every UI step
 * runs on one shared background STA thread with a WinForms message loop, reached through the Ui
 * synchronization context, and each form is made in a fresh current directory so its settings and
 * sound files stay apart. ALSA is pointed at a config that writes played audio to SoundOut, so
 * Heard detects a sound by that file's size. Served pages come from a local HttpListener that
 * counts requests in the requests field.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using NorlaRex;
using Xunit;

public class MainFormTests
{
    private const string Notice = "Связь с сервером потеряна";
    /// <summary>
    /// Made once per run; each form later gets its own random subfolder inside it.
    /// </summary>
    private static readonly string Temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    // Where ALSA writes what is played, through a config of the tests' own.
    private static readonly string SoundOut = Path.Combine(Temp, "sound.raw");
    /// <summary>
    /// Started during type initialization and shared by every test.
    /// </summary>
    private static readonly SynchronizationContext Ui = StartUi();
    /// <summary>
    /// Incremented on the listener's thread with Interlocked and polled by Until on the UI thread;
    /// xUnit makes a new instance per test, so it starts at zero.
    /// </summary>
    private int requests;

    static MainFormTests()
    {
        string conf = Path.Combine(Temp, "asound.conf");
        // Sends the default ALSA device to a raw file backed by a null device, so sound reaches
        // SoundOut rather than hardware.
        File.WriteAllText(conf, "pcm.!default { type file; slave.pcm { type null }; file \"" + SoundOut + "\"; format \"raw\" }");
        Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", conf);
    }

    [Fact]
    public void Start_shows_the_maximized_window_with_its_menu_and_the_browser_below()
    {
        using var form = NewForm();
        Assert.Equal("Lanvonix ПЦН — АРМ Оператора", form.Text);
        Assert.Equal(FormWindowState.Maximized, form.WindowState);
        var items = form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().ToList();
        Assert.Equal(new[] { "Настройки программы", "Перезагрузить страницу" }, items.Select(i => i.Text));
        Assert.Equal("Звуковое оповещение о тревогах", items[0].DropDownItems[0].Text);
        var web = Browser(form);
        Assert.Equal(DockStyle.Fill, web.Dock);
        Assert.Equal(form.MainMenuStrip.Bottom, web.Top);
        Assert.Equal(form.ClientSize.Height, web.Bottom);
    }

    [Fact]
    public void Sound_setting_is_saved_on_each_toggle_and_read_at_start()
    {
        using (var form = NewForm())
        {
            // No settings file exists in the fresh directory, so sound starts on.
            var item = SoundItem(form);
            Assert.True(item.Checked);
            item.PerformClick();
            // Each click rewrites the file at once: "0" for off, "1" for on.
            Assert.Equal("0", File.ReadAllText("pcn_settings.txt"));
            item.PerformClick();
            Assert.Equal("1", File.ReadAllText("pcn_settings.txt"));
        }
        using (var form = NewForm(settings: "0"))
            Assert.False(SoundItem(form).Checked);
        // Leading spaces and a trailing newline around "1" still read as on.
        using (var form = NewForm(settings: " 1\n"))
            Assert.True(SoundItem(form).Checked);
    }

    [Fact]
    public Task Reload_loads_the_current_address_again_and_from_the_notice_the_operator_page() => OnUi(async (form, web) =>
    {
        const string start = "https://app.monitoring.example/operator.php";
        // The notice page carries a script that sends the browser back to the start address.
        Assert.Contains("location.href=\"" + start + "\"", Shown(web));
        // From the notice page, Reload sets Source to the start address rather than reloading that
        // page.
        form.MainMenuStrip.Items[1].PerformClick();
        Assert.Equal(start, web.Source.AbsoluteUri);
        await Until(() => web.CoreWebView2.ExecutedScripts.Count == 2);
        // Setting Source on the stub issues a real GET, counted by the served listener.
        web.Source = Serve();
        await Until(() => requests == 1);
        // With a real page current, Reload fetches the same address again, so the count reaches 2.
        form.MainMenuStrip.Items[1].PerformClick();
        await Until(() => requests == 2);
    });

    [Fact]
    public Task A_loaded_page_stays_shown_and_gets_the_monitoring_script() => OnUi(async (form, web) =>
    {
        web.Source = Serve();
        // Entry 0 comes from the start notice page and entry 1 from the served page.
        await Until(() => web.CoreWebView2.ExecutedScripts.Count == 2);
        Assert.Contains("Пульт", Shown(web));
        Assert.Contains("postMessage('NEW_ALARM')", web.CoreWebView2.ExecutedScripts[1]);
    });

    [Fact]
    public Task A_lost_connection_shows_the_notice_page_which_gets_the_monitoring_script() => OnUi(async (form, web) =>
    {
        // OnUi waits for the start address, which does not resolve here, to bring the notice page.
        await Until(() => web.CoreWebView2.ExecutedScripts.Count == 1);
        Assert.Contains(Notice, Shown(web));
        Assert.Contains("postMessage('NEW_ALARM')", web.CoreWebView2.ExecutedScripts[0]);
    });

    [Fact]
    public Task Only_NEW_ALARM_plays_a_sound_and_only_while_sound_is_on() => OnUi(async (form, web) =>
    {
        // Heard deletes SoundOut before each action, so each check starts from no sound.
        Assert.False(await Heard(() => web.CoreWebView2.PostWebMessageFromPage("OTHER")));
        Assert.True(await Heard(() => web.CoreWebView2.PostWebMessageFromPage("NEW_ALARM")));
        // Turns sound off.
        SoundItem(form).PerformClick();
        Assert.False(await Heard(() => web.CoreWebView2.PostWebMessageFromPage("NEW_ALARM")));
    });

    [Fact]
    public Task An_alarm_plays_alarm_wav_when_present()
    {
        var wav = new MemoryStream();
        var w = new BinaryWriter(wav);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + 32000);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(8000);
        w.Write(16000);
        w.Write((short)2);
        w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(32000);
        // 16000 little-endian samples, each 0x1234, follow the WAV header.
        for (int i = 0; i < 16000; i++) w.Write((short)0x1234);
        return OnUi(async (form, web) =>
        {
            Assert.True(await Heard(() => web.CoreWebView2.PostWebMessageFromPage("NEW_ALARM")));
            // The raw output has no header, so its first four bytes are the first two samples, 34
            // 12 34 12, which shows alarm.wav's own data was played.
            Assert.Equal(new byte[] { 0x34, 0x12, 0x34, 0x12 }, File.ReadAllBytes(SoundOut).Take(4));
        }, wav: wav.ToArray());
    }

    [Fact]
    public Task Closing_asks_first_and_only_Yes_closes() => OnUi(async (form, web) =>
    {
        // Answer's timer is set before Close, because Close waits in the modal question and the
        // timer ticks inside that loop.
        Answer(DialogResult.No);
        form.Close();
        Assert.False(form.IsDisposed);
        Answer(DialogResult.Yes);
        form.Close();
        Assert.True(form.IsDisposed);
        await Task.CompletedTask;
    });

    private static MainForm NewForm(string? settings = null, byte[]? wav = null)
    {
        // Relative names such as pcn_settings.txt and alarm.wav resolve in this new directory.
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Temp, Path.GetRandomFileName())).FullName);
        if (settings != null) File.WriteAllText("pcn_settings.txt", settings);
        if (wav != null) File.WriteAllBytes("alarm.wav", wav);
        return new MainForm();
    }

    // Runs the steps on the one UI thread, once the start navigation has ended. Mono posts every
    // WinForms continuation to the first thread that had a message loop, so all tests share it.
    private static async Task OnUi(Func<MainForm, WebView2, Task> steps, byte[]? wav = null)
    {
        var done = new TaskCompletionSource<bool>();
        Ui.Post(async _ =>
        {
            var form = NewForm(wav: wav);
            try
            {
                form.Show();
                // Seeing the notice text means the start navigation has ended.
                await Until(() => Shown(Browser(form)).Contains(Notice));
                await steps(form, Browser(form));
                done.SetResult(true);
            }
            catch (Exception ex) { done.SetException(ex); }
            // Runs after success or failure, so no form outlives its test.
            form.Dispose();
        }, null);
        // A hang fails the test after 60 seconds instead of blocking the run.
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(60000)));
        // Rethrows any exception from the steps.
        await done.Task;
    }

    private static SynchronizationContext StartUi()
    {
        var started = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            // The context is made on this thread, so work posted to it runs in the loop below;
            // Application.Run with no form keeps that loop alive for the whole run.
            started.SetResult(new WindowsFormsSynchronizationContext());
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the thread has made its context.
        return started.Task.Result;
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls at most 100 times, 100 ms apart, about 10 seconds; the final assert fails if the
        // condition never held.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    // Whether the action plays a sound within two seconds.
    private static async Task<bool> Heard(Action action)
    {
        // A sound counts as played once SoundOut exists and is not empty.
        bool played() => File.Exists(SoundOut) && new FileInfo(SoundOut).Length > 0;
        File.Delete(SoundOut);
        action();
        for (int i = 0; i < 20 && !played(); i++) await Task.Delay(100);
        return played();
    }

    // Answers the next close question; fails if none is asked.
    private static void Answer(DialogResult answer)
    {
        // A WinForms timer ticks on the UI thread, which keeps pumping messages while the modal
        // question is open.
        var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            // Disposed first so it fires only once.
            timer.Dispose();
            // Single throws unless exactly one such dialog is open; setting DialogResult closes
            // the modal dialog with that answer.
            Application.OpenForms.Cast<Form>().Single(f => f.Text == "Подтверждение выхода").DialogResult = answer;
        };
        timer.Start();
    }

    // A page on this machine that counts its requests.
    private Uri Serve()
    {
        // Port 0 asks the OS for a free port, which is released just before HttpListener takes it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var uri = new Uri("http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/");
        free.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(uri.ToString());
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                // Blocks until a request arrives; each request gets the same page.
                var context = listener.GetContext();
                Interlocked.Increment(ref requests);
                byte[] page = Encoding.UTF8.GetBytes("<html><body>Пульт</body></html>");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        });
        return uri;
    }

    private static WebView2 Browser(MainForm form) => form.Controls.OfType<WebView2>().Single();

    /// <summary>
    /// The stub's first child is the text box that holds the document as text.
    /// </summary>
    private static string Shown(WebView2 web) => web.Controls[0].Text;

    /// <summary>
    /// The first item of the first menu is the sound toggle.
    /// </summary>
    private static ToolStripMenuItem SoundItem(MainForm form) =>
        (ToolStripMenuItem)((ToolStripMenuItem)form.MainMenuStrip.Items[0]).DropDownItems[0];
}
