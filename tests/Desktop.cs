using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the launcher's window with Application.Run on a UI thread, as Main does, and drives it.</summary>
internal static class Desktop
{
    internal static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "radar-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static string Report(string profile, string json)
    {
        string id = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.Combine(profile, "informes"));
        File.WriteAllText(Path.Combine(profile, "informes", id + ".json"), json);
        return id;
    }

    /// <summary>
    /// One UI thread for all windows: Mono's WinForms does not show a window on a new thread once
    /// an earlier UI thread has ended.
    /// </summary>
    private static readonly BlockingCollection<Action> Windows = new BlockingCollection<Action>();

    static Desktop()
    {
        Thread ui = new Thread(() => { foreach (Action window in Windows.GetConsumingEnumerable()) { window(); } }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    internal static void Run(string profile, Func<RadarWindow, Task> script)
    {
        Exception failure = null;
        using (ManualResetEventSlim closed = new ManualResetEventSlim())
        {
            Windows.Add(() =>
            {
                using (RadarWindow window = new RadarWindow(profile))
                {
                    window.Shown += async delegate
                    {
                        try { await script(window); }
                        catch (Exception error) { failure = error; }
                        // Closed once no message box is open: Mono's WinForms never ends Application.Run
                        // for a window closed inside a message box's own loop.
                        System.Windows.Forms.Timer close = new System.Windows.Forms.Timer { Interval = 50 };
                        close.Tick += delegate { if (Application.OpenForms.Count == 1) { window.Close(); } };
                        window.FormClosed += delegate { close.Dispose(); };
                        close.Start();
                    };
                    Application.Run(window);
                }
                closed.Set();
            });
            if (!closed.Wait(TimeSpan.FromSeconds(90))) { throw new TimeoutException("The window did not close."); }
        }
        if (failure != null) { ExceptionDispatchInfo.Capture(failure).Throw(); }
    }

    internal static async Task Until(Func<bool> condition)
    {
        Stopwatch wait = Stopwatch.StartNew();
        while (!condition())
        {
            if (wait.Elapsed > TimeSpan.FromSeconds(20)) { throw new TimeoutException("Condition not met."); }
            await Task.Delay(50);
        }
    }

    internal static WebView2 Web(RadarWindow window)
    {
        return window.Controls.OfType<WebView2>().Single();
    }

    internal static ToolStripItemCollection Bar(RadarWindow window)
    {
        return window.Controls.OfType<StatusStrip>().Single().Items;
    }

    /// <summary>Waits until the service's first page is shown and returns its address.</summary>
    internal static async Task<Uri> Loaded(RadarWindow window)
    {
        WebView2 web = Web(window);
        await Until(() => web.Visible && web.Controls.OfType<LinkLabel>().Any());
        return web.Source;
    }

    /// <summary>Clicks a link of the shown page, as a user does.</summary>
    internal static void Click(RadarWindow window, string text)
    {
        LinkLabel link = Web(window).Controls.OfType<LinkLabel>().First(label => label.Text == text);
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }

    /// <summary>Waits for a message box, closes it and returns all that it says.</summary>
    internal static async Task<string> MessageBoxText()
    {
        Form box = null;
        await Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name.Contains("MessageBox"))) != null);
        string text = string.Join("\n", box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(box)));
        box.Controls.OfType<Button>().First().PerformClick();
        return text;
    }
}
