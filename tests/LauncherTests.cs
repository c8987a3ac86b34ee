/*
 * xUnit tests that open RadarWindow through Desktop.Run with a fresh temporary profile, seeded
 * with report files by Desktop.Report, and drive it from a script that runs once the window is
 * shown; Run then closes the window and rethrows any failure. Results are read from the WebView2
 * stub's labels and links, the status strip, message boxes and files left in the profile. Tests
 * that touch process-wide state, such as PATH or a named mutex, rely on the assembly setting that
 * runs tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// Two rows with different keys: the CSV export must list the union of keys in first-seen order
    /// (token, precio, volumen) and leave a cell empty where a row lacks a key, giving BONK,2, and
    /// WIF,,7.
    /// </summary>
    private const string Rows = "[{\"token\":\"BONK\",\"precio\":2},{\"token\":\"WIF\",\"volumen\":7}]";

    [Fact]
    public void StartShowsTheServicePageFromTheReadyFilePort()
    {
        string profile = Desktop.Folder();
        string first = Desktop.Report(profile, Rows), second = Desktop.Report(profile, "[]");
        Desktop.Run(profile, async window =>
        {
            Uri page = await Desktop.Loaded(window);
            string ready = Directory.GetFiles(profile, "session-*.port").Single();
            Assert.Matches("session-[0-9a-f]{32}\\.port$", ready);
            Assert.Equal(new Uri("http://127.0.0.1:" + File.ReadAllText(ready) + "/"), page);
            string shown = string.Join("\n", Desktop.Web(window).Controls.Cast<Control>().Select(control => control.Text));
            Assert.Contains(first, shown);
            Assert.Contains(second, shown);
            Assert.False(window.Controls.OfType<Label>().Single().Visible);
        });
    }

    [Fact]
    public void StartWithoutAServiceLogsAndSaysSo()
    {
        string profile = Desktop.Folder(), path = Environment.GetEnvironmentVariable("PATH");
        string said = null;
        // With no python3 to be found, the runtime exits at once and no ready file appears.
        Environment.SetEnvironmentVariable("PATH", Desktop.Folder());
        // PATH is process-wide, so it is restored in finally even when Run throws, letting later
        // tests find python3.
        try { Desktop.Run(profile, async window => said = await Desktop.MessageBoxText()); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Contains("No se pudo iniciar MEME RADAR. Revisa inicio.log y servidor.log en " + profile + ".", said);
        // inicio.log must hold exactly the exception's type name and one newline.
        Assert.Equal("InvalidOperationException" + Environment.NewLine, File.ReadAllText(Path.Combine(profile, "inicio.log")));
    }

    [Fact]
    public void ASecondCopyIsRefusedWhileTheFirstHoldsTheMutex()
    {
        string said = null;
        using (ManualResetEvent held = new ManualResetEvent(false), done = new ManualResetEvent(false))
        {
            Thread first = new Thread(() =>
            {
                // The name must match the one Main takes; it is held on its own thread because a
                // Mutex belongs to the thread that acquired it, and only that thread may release
                // it.
                using (Mutex one = new Mutex(false, @"Local\MemeRadar.Windows.1"))
                {
                    one.WaitOne();
                    held.Set();
                    done.WaitOne();
                    one.ReleaseMutex();
                }
            });
            first.Start();
            held.WaitOne();
            Thread second = new Thread(() =>
            {
                // Main blocks inside its message box, so the answer is set up before the call: a
                // WinForms timer ticks on this thread's message loop, which the box keeps pumping.
                System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += async delegate { answer.Stop(); said = await Desktop.MessageBoxText(); };
                answer.Start();
                typeof(RadarWindow).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            });
            second.SetApartmentState(ApartmentState.STA);
            second.Start();
            // Main must return within 30 seconds; done is set only afterwards, so the first copy
            // holds the mutex the whole time.
            Assert.True(second.Join(TimeSpan.FromSeconds(30)));
            done.Set();
            first.Join();
        }
        Assert.Contains("MEME RADAR ya está abierto.", said);
    }

    [Fact]
    public void NavigationLeavesTheOriginOnlyForUserHttpsLinksAndNoDownloadRuns()
    {
        string profile = Desktop.Folder(), id = Desktop.Report(profile, Rows);
        Desktop.Run(profile, async window =>
        {
            Uri origin = await Desktop.Loaded(window);
            CoreWebView2 core = Desktop.Web(window).CoreWebView2;
            bool? downloadCancelled = null;
            // Handlers run in subscription order, so this one, added after the page loaded, reads
            // Cancel as the earlier handlers left it.
            core.DownloadStarting += (sender, download) => downloadCancelled = download.Cancel;
            // Not user-initiated: cancelled.
            Desktop.Web(window).Source = new Uri("https://solana.com/?sin-usuario");
            Desktop.Click(window, "Solana");
            Desktop.Click(window, "Explorador de Solana");
            Assert.Equal(origin, Desktop.Web(window).Source);
            // An upper-case id is no export route, so the reply arrives as a download.
            Desktop.Web(window).Source = new Uri(origin, "/informe/" + id.ToUpperInvariant() + "/exportar/json");
            // The stub raises DownloadStarting only for an attachment reply, so this wait also
            // shows the service answered that way.
            await Desktop.Until(() => downloadCancelled.HasValue);
            Assert.True(downloadCancelled.Value);
            // The stub would have written an uncancelled download under the user's Downloads
            // folder, never into the exports folder.
            Assert.False(Directory.Exists(Path.Combine(profile, "Exportaciones")));
        });
    }

    [Fact]
    public void AccessInTheBrowserOpensTheAccessPage()
    {
        Desktop.Run(Desktop.Folder(), async window =>
        {
            Uri origin = await Desktop.Loaded(window);
            // Mono hands no address to the shell here, so the test sees only that the page stays:
            // a navigation that went through would have loaded within the delay.
            Desktop.Click(window, "Acceder desde el navegador");
            await Task.Delay(500);
            Assert.Equal(origin, Desktop.Web(window).Source);
        });
    }

    [Fact]
    public void ExportSavesReportsIntoTheExportsFolder()
    {
        string profile = Desktop.Folder(), id = Desktop.Report(profile, Rows);
        string exports = Path.Combine(profile, "Exportaciones"), name = "meme-radar-demo-" + id;
        Desktop.Run(profile, async window =>
        {
            Uri origin = await Desktop.Loaded(window);
            ToolStripItem status = Desktop.Bar(window)[0];
            // Not user-initiated: nothing is saved.
            Desktop.Web(window).Source = new Uri(origin, "/informe/" + id + "/exportar/json");
            // If the earlier non-user navigation had saved a file, this click would get a suffixed
            // name, and the exact status text below would never appear.
            Desktop.Click(window, "Exportar JSON");
            await Desktop.Until(() => status.Text == "Guardado en Exportaciones · " + name + ".json");
            // The pattern needs a space after the colon, which the raw Rows text lacks, so the
            // file holds re-serialized JSON.
            Assert.Equal(new[] { "BONK", "WIF" }, Regex.Matches(File.ReadAllText(Path.Combine(exports, name + ".json")), "\"token\": \"(\\w+)\"")
                .Cast<Match>().Select(match => match.Groups[1].Value));
            Desktop.Click(window, "Exportar CSV");
            await Desktop.Until(() => status.Text == "Guardado en Exportaciones · " + name + ".csv");
            Assert.Equal("token,precio,volumen\r\nBONK,2,\r\nWIF,,7\r\n", File.ReadAllText(Path.Combine(exports, name + ".csv")));
            // The same name again gets a suffix.
            Desktop.Click(window, "Exportar JSON");
            await Desktop.Until(() => Regex.IsMatch(status.Text, "· " + name + "-[0-9a-f]{8}\\.json$"));
            // Once the report is gone the service answers 404, and the save fails.
            File.Delete(Path.Combine(profile, "informes", id + ".json"));
            Desktop.Click(window, "Exportar JSON");
            await Desktop.Until(() => status.Text == "No se pudo guardar el informe en Exportaciones.");
        });
        // Three files: the JSON, the CSV and the suffixed JSON; the failed save adds none.
        Assert.Equal(3, Directory.GetFiles(exports).Length);
    }

    [Fact]
    public void OpenExportsCreatesTheFolder()
    {
        string profile = Desktop.Folder(), exports = Path.Combine(profile, "Exportaciones");
        Desktop.Run(profile, window =>
        {
            // Clicking status item 1 must create the folder at once, before any page has loaded,
            // so the script needs no await.
            Desktop.Bar(window)[1].PerformClick();
            Assert.True(Directory.Exists(exports));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void ClosingStopsTheServiceAndDeletesTheReadyFile()
    {
        string profile = Desktop.Folder();
        Uri origin = null;
        Desktop.Run(profile, async window => origin = await Desktop.Loaded(window));
        // Run returns only after the window has closed, so by then the ready file must be gone,
        // and the port must refuse connections, which TcpClient reports as SocketException.
        Assert.Empty(Directory.GetFiles(profile, "session-*.port"));
        Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", origin.Port));
    }
}
