/*
 * Runs one launcher window that starts a bundled Python process and then shows, in an embedded
 * WebView2 browser, the page served on the loopback port read from a per-session ready file. Start
 * sets the origin field before it attaches the navigation handlers, and the handlers compare every
 * address against that origin. Addresses outside the origin are cancelled, and only user-initiated
 * HTTPS ones go on to the default browser. Export routes are cancelled and fetched again over a
 * separate HttpClient, with the body written into the profile's Exportaciones folder. Closing the
 * window kills the process and deletes the ready file.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class RadarWindow : Form
{
    /// <summary>
    /// The profile folder, which serves as the child's working directory and as the parent of the
    /// ready file, the WebView2 user data, the logs and the exports.
    /// </summary>
    private readonly string data;
    private readonly string exports;
    private readonly WebView2 web;
    private readonly Label loading;
    private readonly ToolStripStatusLabel status;
    /// <summary>
    /// Matches the whole path only: a 36-character id of lowercase hex digits and hyphens, then
    /// json or csv. A query string is not part of AbsolutePath, so it never affects the match.
    /// </summary>
    private static readonly Regex ExportRoute = new Regex(
        "^/informe/(?<id>[0-9a-f-]{36})/exportar/(?<format>json|csv)$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode. The proxy is
    /// bypassed, so loopback requests go direct. A body over 4,194,304 bytes makes GetAsync throw
    /// HttpRequestException, which SaveReport shows as a failed save.
    /// </summary>
    private static readonly HttpClient LocalHttp = new HttpClient(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseProxy = false
    })
    { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 4 * 1024 * 1024 };
    /// <summary>
    /// The three fields below stay null until Start sets them, and StopServer checks each one for
    /// null.
    /// </summary>
    private Process server;
    private string ready;
    private Uri origin;

    internal RadarWindow(string profile)
    {
        data = profile;
        exports = Path.Combine(profile, "Exportaciones");
        Text = "MEME RADAR";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new System.Drawing.Size(1180, 850);
        MinimumSize = new System.Drawing.Size(720, 550);
        BackColor = System.Drawing.Color.FromArgb(16, 16, 40);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Hidden until Start sets the source, so the loading label fills the window while the
        // service starts.
        web = new WebView2 { Dock = DockStyle.Fill, Visible = false, DefaultBackgroundColor = BackColor };
        loading = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = System.Drawing.Color.FromArgb(113, 237, 250),
            Font = new System.Drawing.Font("Segoe UI", 13F),
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Text = "Abriendo MEME RADAR…"
        };
        Controls.Add(web);
        Controls.Add(loading);
        status = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        ToolStripStatusLabel folder = new ToolStripStatusLabel("Abrir exportaciones")
        {
            IsLink = true,
            LinkColor = System.Drawing.Color.FromArgb(113, 237, 250)
        };
        folder.Click += delegate
        {
            // The folder is created first so the shell always has something to open. Any failure
            // only changes the status text.
            try { Directory.CreateDirectory(exports); Process.Start(new ProcessStartInfo(exports) { UseShellExecute = true }); }
            catch (Exception)
            { status.Text = "No se pudo abrir la carpeta de exportaciones."; }
        };
        StatusStrip bar = new StatusStrip { BackColor = BackColor, ForeColor = System.Drawing.Color.White, SizingGrip = false };
        bar.Items.Add(status);
        bar.Items.Add(folder);
        Controls.Add(bar);
        // Runs on Shown, so the window and its loading label are visible during the wait.
        Shown += Start;
        FormClosed += delegate { StopServer(); };
    }

    private async void Start(object sender, EventArgs args)
    {
        try
        {
            Directory.CreateDirectory(data);
            string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime");
            string app = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "desktop", "server.py");
            // A fresh GUID in the name keeps a file left over from an earlier session from being
            // taken as this session's port.
            ready = Path.Combine(data, "session-" + Guid.NewGuid().ToString("N") + ".port");
            // Python's -I flag runs the script in isolated mode, and -B stops it from writing .pyc
            // files.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(runtime, "pythonw.exe"), "-I -B \"" + app + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = data;
            info.EnvironmentVariables["MEME_RADAR_DATA"] = data;
            info.EnvironmentVariables["MEME_RADAR_READY"] = ready;
            info.EnvironmentVariables["MEME_RADAR_PARENT"] = Process.GetCurrentProcess().Id.ToString();
            server = Process.Start(info);
            Stopwatch wait = Stopwatch.StartNew();
            // Polls every 100 ms until the file appears, the process exits, or 15 s pass. If the
            // process exits at once, the loop ends, no file exists, and the check below throws.
            while (!File.Exists(ready) && !server.HasExited && wait.ElapsedMilliseconds < 15000)
                await Task.Delay(100);
            // The window may have closed during the await; returning here avoids touching disposed
            // controls.
            if (IsDisposed) { return; }
            int port;
            if (!File.Exists(ready) || !int.TryParse(File.ReadAllText(ready), out port) || port < 1 || port > 65535)
                throw new InvalidOperationException("No se pudo iniciar el servicio local.");
            origin = new Uri("http://127.0.0.1:" + port + "/");
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2"), null);
            if (IsDisposed) { return; }
            await web.EnsureCoreWebView2Async(environment);
            if (IsDisposed) { return; }
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.UserAgent += " MEMERadarDesktop/1.2.0";
            web.CoreWebView2.Settings.IsWebMessageEnabled = false;
            web.CoreWebView2.NavigationStarting += GuardNavigation;
            // Every download is cancelled; exports are saved through GuardNavigation instead.
            web.CoreWebView2.DownloadStarting += delegate(object view, CoreWebView2DownloadStartingEventArgs download)
            { download.Cancel = true; };
            // No popup window ever opens inside the app. Its address goes to OpenExternal, which
            // drops anything that is not HTTPS.
            web.CoreWebView2.NewWindowRequested += delegate(object view, CoreWebView2NewWindowRequestedEventArgs popup)
            {
                popup.Handled = true;
                OpenExternal(popup.Uri);
            };
            // The source is set only after the handlers are attached, so the first navigation
            // already passes through GuardNavigation.
            web.Source = origin;
            loading.Visible = false;
            web.Visible = true;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (IsDisposed) { return; }
            if (MessageBox.Show(this, "MEME RADAR requiere Microsoft Edge WebView2 Runtime. ¿Abrir la descarga oficial?",
                "MEME RADAR", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/");
            Close();
        }
        catch (Exception error)
        {
            if (IsDisposed) { return; }
            // Only the exception type name is logged. Write failures are ignored so the message
            // box still appears.
            try { File.WriteAllText(Path.Combine(data, "inicio.log"), error.GetType().Name + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            MessageBox.Show(this, "No se pudo iniciar MEME RADAR. Revisa inicio.log y servidor.log en " + data + ".",
                "MEME RADAR", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private async void GuardNavigation(object sender, CoreWebView2NavigationStartingEventArgs navigation)
    {
        Uri target;
        if (!Uri.TryCreate(navigation.Uri, UriKind.Absolute, out target) || !BelongsToApp(target))
        {
            navigation.Cancel = true;
            if (navigation.IsUserInitiated) { OpenExternal(navigation.Uri); }
            return;
        }
        if (target.AbsolutePath == "/acceso/en-navegador")
        {
            navigation.Cancel = true;
            if (navigation.IsUserInitiated) { LaunchBrowser(new Uri(origin, "/acceso")); }
            return;
        }
        Match export = ExportRoute.Match(target.AbsolutePath);
        // Any other in-app path loads normally.
        if (!export.Success) { return; }
        // Cancel is set before the await, because an async void handler returns to WebView2 at its
        // first await.
        navigation.Cancel = true;
        // Export navigations that the user did not start are cancelled without saving.
        if (!navigation.IsUserInitiated) { return; }
        await SaveReport(target, export);
    }

    private bool BelongsToApp(Uri target)
    {
        // Uri reports port 80 for an http address with no explicit port, so both forms compare
        // equal.
        return target.Scheme == origin.Scheme && target.Host == origin.Host && target.Port == origin.Port;
    }

    private async Task SaveReport(Uri source, Match export)
    {
        status.Text = "Guardando informe…";
        try
        {
            using (var response = await LocalHttp.GetAsync(source))
            {
                response.EnsureSuccessStatusCode();
                var disposition = response.Content.Headers.ContentDisposition;
                string extension = "." + export.Groups["format"].Value;
                string reportId = export.Groups["id"].Value;
                // The name the server suggests is kept only if it exactly equals one of the two
                // expected forms for this id and format. For example, meme-radar-real-<id>.csv is
                // kept, while any other name becomes meme-radar-<id>.csv.
                string name = disposition == null ? "" : (disposition.FileName ?? "").Trim('"');
                if (name != "meme-radar-demo-" + reportId + extension
                    && name != "meme-radar-real-" + reportId + extension)
                    name = "meme-radar-" + reportId + extension;
                Directory.CreateDirectory(exports);
                string destination = Path.Combine(exports, name);
                // If the name is taken, the first 8 hex digits of a GUID are appended before the
                // extension. CreateNew then throws IOException if even that name exists, and the
                // catch below handles it.
                if (File.Exists(destination))
                    destination = Path.Combine(exports,
                        Path.GetFileNameWithoutExtension(name) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + extension);
                byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                    await output.WriteAsync(bytes, 0, bytes.Length);
                if (!IsDisposed) { status.Text = "Guardado en Exportaciones · " + Path.GetFileName(destination); }
            }
        }
        catch (Exception error)
        {
            // Only I/O, access, HTTP and timeout failures are shown in the status bar.
            // TaskCanceledException covers the 15 s client timeout; anything else is rethrown.
            if (!(error is IOException || error is UnauthorizedAccessException
                || error is HttpRequestException || error is TaskCanceledException)) { throw; }
            if (!IsDisposed) { status.Text = "No se pudo guardar el informe en Exportaciones."; }
        }
    }

    private static void OpenExternal(string address)
    {
        Uri target;
        // Addresses that do not parse or are not HTTPS are dropped silently.
        if (!Uri.TryCreate(address, UriKind.Absolute, out target) || target.Scheme != Uri.UriSchemeHttps) { return; }
        LaunchBrowser(target);
    }

    private static void LaunchBrowser(Uri target)
    {
        // A Win32Exception, raised when the shell cannot open the address, is ignored.
        try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }

    private void StopServer()
    {
        if (server != null)
        {
            // Waits up to 3 s after Kill. InvalidOperationException covers a process that exits
            // between the HasExited check and Kill.
            try { if (!server.HasExited) { server.Kill(); server.WaitForExit(3000); } }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
            server.Dispose();
        }
        if (ready != null)
        {
            // File.Delete does not throw when the file is already gone.
            try { File.Delete(ready); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // Only exactly "--profile <path>" is accepted; a relative path is resolved against the
        // current directory. Any other arguments use the default folder under
        // LocalApplicationData.
        string profile = args.Length == 2 && args[0] == "--profile"
            ? Path.GetFullPath(args[1])
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Meme Radar", "Datos");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The Local\ prefix scopes the mutex to the current session, so one copy can run per
        // logged-on session.
        using (Mutex one = new Mutex(false, @"Local\MemeRadar.Windows.1"))
        {
            bool owner;
            // WaitOne(0) returns at once. An abandoned mutex, left when an earlier owner ended
            // without releasing it, still grants ownership.
            try { owner = one.WaitOne(0); }
            catch (AbandonedMutexException) { owner = true; }
            if (!owner)
            {
                MessageBox.Show("MEME RADAR ya está abierto.", "MEME RADAR");
                return;
            }
            // Release runs in finally, so the next launch can acquire the mutex even after an
            // exception.
            try { Application.Run(new RadarWindow(profile)); }
            finally { one.ReleaseMutex(); }
        }
    }
}
