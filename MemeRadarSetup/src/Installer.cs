/*
 * Installs the application per user by unpacking a zip embedded as the "RadarPayload" resource
 * into a staging folder beside the target, then swapping it in for any earlier install. Main
 * parses the arguments and either calls Apply directly (silent) or shows a dialog that runs Apply
 * on a worker thread. Apply holds a named mutex throughout, refuses a target without the expected
 * marker, and moves the old folder to a backup before moving the stage in. If a later step fails,
 * the new folder is removed and the backup is moved back.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
// Drawing for colours and images, Forms for the UI, Reflection for the embedded zip.

/// <summary>
/// The per-user (HKCU, no admin) installer for MEME RADAR 1.2.0 for Windows.
///
/// Updates overwrite the existing installation in place and never duplicate: install files
/// are recognized by their marker file, staged in a sibling directory and only
/// moved onto the target, so a failed update leaves the previous version intact.
/// </summary>
internal sealed class Installer {
    private const string Name = "MEME RADAR";
    private const string Version = "1.2.0";
    private const string Marker = ".meme-radar-install";
    private const string Signature = "MemeRadar.Windows";
    private const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MemeRadar.Windows";

    private readonly string target;
    private readonly string maintenance;
    private readonly bool isolated;   // QA root: no shortcut, no registration

    /// <summary>
    /// With a QA root, every path lives under that folder and isolated is set; otherwise local
    /// application data is used. The root must already exist. For example, root C:\q gives target
    /// C:\q\Programs\Meme Radar and C:\q\Meme Radar\Mantenimiento.exe for maintenance.
    /// </summary>
    private Installer(string qaRoot) {
        isolated = qaRoot != null;
        string data = Path.GetFullPath(qaRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        if (!Directory.Exists(data)) throw new DirectoryNotFoundException(data);
        target = Path.Combine(data, "Programs", "Meme Radar");
        maintenance = Path.Combine(data, "Meme Radar", "Mantenimiento.exe");
    }

    /// <summary>
    /// Deletes recursively only when the directory's immediate parent equals the given parent
    /// (normalised, case-insensitive) and it is not a reparse point; otherwise it throws rather
    /// than following a junction or touching another path. A missing directory is a no-op, so
    /// Apply's cleanup calls work whether or not the folder exists.
    /// </summary>
    private static void RemoveTree(string directory, string parent) {
        if (!Directory.Exists(directory)) return;
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(directory)), Path.GetFullPath(parent), StringComparison.OrdinalIgnoreCase)
            || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("La ruta de mantenimiento no es válida.");
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// True only for a real directory whose marker file's whole text equals Signature; a missing
    /// target gives false, so Apply tests existence separately.
    /// </summary>
    private bool OwnsTarget() {
        string marker = Path.Combine(target, Marker);
        return Directory.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) == 0
            && File.Exists(marker) && File.ReadAllText(marker) == Signature;
    }

    /// <summary>
    /// Tries the mutex without waiting and throws if another process holds it. An abandoned mutex
    /// still counts as owned, so a crashed holder does not block. The mutex is released after the
    /// action whether or not it throws.
    /// </summary>
    private void WithAppClosed(Action action) {
        using (Mutex mutex = new Mutex(false, @"Local\MemeRadar.Windows.1")) {
            bool owned;
            try { owned = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new InvalidOperationException("Cierra MEME RADAR y vuelve a intentarlo.");
            try { action(); }
            finally { mutex.ReleaseMutex(); }
        }
    }

    private static string Shortcut() {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MEME RADAR.lnk");
    }

    /// <summary>
    /// Each entry's resolved path must start with the stage path plus a separator, so names such as
    /// "../x" are rejected before anything is written. Entries with an empty Name (directory
    /// entries) also throw. CreateNew makes two entries mapping to one file fail instead of
    /// overwriting.
    /// </summary>
    private static void Extract(string stage) {
        string boundary = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("RadarPayload"))
        using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
            foreach (ZipArchiveEntry entry in archive.Entries) {
                string destination = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                if (!destination.StartsWith(boundary, StringComparison.OrdinalIgnoreCase) || entry.Name == "")
                    throw new InvalidDataException("El instalador contiene un archivo fuera del destino.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (Stream input = entry.Open())
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write))
                    input.CopyTo(output);
            }
        }
    }

    private void Register() {
        // In QA mode neither a shortcut nor an uninstall entry is written.
        if (isolated) return;
        string shortcut = Shortcut();
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
        // The WScript.Shell object and its IWshShortcut are bound late, so no COM assembly is needed to compile.
        dynamic wsh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        // Saving the shortcut to an existing path replaces it, so reinstalls keep a single Start
        // menu entry.
        dynamic lnk = wsh.CreateShortcut(shortcut);
        lnk.TargetPath = Path.Combine(target, "Meme Radar.exe");
        lnk.WorkingDirectory = target;
        lnk.Description = "Análisis de tokens de Solana";
        lnk.Save();
        // CreateSubKey opens the key if present, so a reinstall overwrites the same values rather
        // than adding a second entry.
        using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(RegistryKey)) {
            uninstall.SetValue("DisplayName", Name);
            uninstall.SetValue("DisplayVersion", Version);
            uninstall.SetValue("DisplayIcon", Path.Combine(target, "Meme Radar.exe"));
            uninstall.SetValue("InstallLocation", target);
            // Uninstall points at the copy outside the target folder, which the folder swap does
            // not replace.
            uninstall.SetValue("UninstallString", "\"" + maintenance + "\"");
            uninstall.SetValue("QuietUninstallString", "\"" + maintenance + "\" --silent");
            uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
            uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    private void Apply() {
        WithAppClosed(delegate {
            // Runs inside the mutex, so nothing is touched unless the application is closed and
            // the OS is 64-bit.
            if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("Se requiere Windows de 64 bits.");
            string parent = Path.GetDirectoryName(target);
            // An existing folder without the marker is refused, so unrelated content is never
            // overwritten.
            if (Directory.Exists(target) && !OwnsTarget())
                throw new InvalidOperationException("La carpeta de destino ya contiene otra instalación.");
            Directory.CreateDirectory(parent);
            // Fresh GUID names keep leftovers from an interrupted run from colliding with this
            // one.
            string stage = Path.Combine(parent, ".meme-radar-stage-" + Guid.NewGuid().ToString("N"));
            string backup = Path.Combine(parent, ".meme-radar-backup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try {
                Extract(stage);
                string exe = Path.Combine(stage, "Meme Radar.exe");
                string tool = Path.Combine(stage, "maintenance.exe");
                if (!File.Exists(exe) || !File.Exists(tool)) throw new InvalidDataException("La descarga del instalador está incompleta.");
                // Written before the swap so the installed folder passes OwnsTarget on the next
                // update.
                File.WriteAllText(Path.Combine(stage, Marker), Signature);
                // A rename, not a copy: the old install stays intact under the backup name until
                // success.
                if (Directory.Exists(target)) Directory.Move(target, backup);
                try {
                    Directory.Move(stage, target);
                    Directory.CreateDirectory(Path.GetDirectoryName(maintenance));
                    // The tool is copied to the maintenance path with overwrite, then deleted from
                    // the install folder.
                    File.Copy(Path.Combine(target, "maintenance.exe"), maintenance, true);
                    File.Delete(Path.Combine(target, "maintenance.exe"));
                    Register();
                } catch {
                    RemoveTree(target, parent);
                    if (Directory.Exists(backup)) Directory.Move(backup, target);
                    throw;
                }
                // The backup is deleted only after every step succeeded.
                RemoveTree(backup, parent);
            } finally {
                // After a successful move the stage no longer exists, so this mainly cleans up
                // extraction failures.
                RemoveTree(stage, parent);
            }
        });
    }

    private void Show() {
        Color background = Color.FromArgb(16, 16, 40);
        using (Form window = new Form {
            Text = "Instalar " + Name, ClientSize = new Size(480, 252),
            StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog, BackColor = background,
            Font = new Font("Segoe UI", 10), Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
        })
        using (Bitmap logo = window.Icon.ToBitmap()) {
            Label heading = new Label { Text = Name, ForeColor = Color.White, Font = new Font("Segoe UI", 22f, FontStyle.Bold), Location = new Point(79, 23), Size = new Size(375, 47) };
            PictureBox image = new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(24, 28), Size = new Size(46, 46) };
            Label status = new Label { Text = "Análisis local de tokens de Solana para Windows." + Environment.NewLine + target, ForeColor = Color.FromArgb(210, 205, 230), Location = new Point(26, 94), Size = new Size(428, 89), AutoEllipsis = true };
            Button proceed = new Button { Text = "Instalar", Location = new Point(320, 192), Size = new Size(134, 36), BackColor = Color.FromArgb(113, 237, 250), ForeColor = background, FlatStyle = FlatStyle.Flat };
            // While Apply runs, busy cancels closing the window so the swap is not interrupted.
            bool busy = false;
            window.FormClosing += delegate(object sender, FormClosingEventArgs e) { e.Cancel = busy; };
            proceed.Click += async delegate {
                busy = true;
                proceed.Enabled = false;
                status.Text = "Procesando…";
                try {
                    // Apply runs on the thread pool; the await resumes on the UI thread, so the
                    // status and buttons are updated there.
                    await Task.Run(new Action(Apply));
                } catch (Exception error) {
                    status.Text = error.Message;
                    proceed.Enabled = true;
                    // On failure the message is shown and the button re-enabled, allowing a retry;
                    // finally still clears busy.
                    return;
                } finally { busy = false; }
                status.Text = "MEME RADAR está instalado. Puedes abrirlo desde el menú Inicio.";
                // Replaces the install button with one at the same place that launches the
                // installed executable and closes the dialog.
                Button open = new Button { Text = "Abrir " + Name, Location = proceed.Location, Size = proceed.Size, BackColor = proceed.BackColor, ForeColor = background, FlatStyle = FlatStyle.Flat };
                open.Click += delegate {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(target, "Meme Radar.exe")) { UseShellExecute = true });
                    window.Close();
                };
                window.Controls.Remove(proceed);
                proceed.Dispose();
                window.Controls.Add(open);
                window.AcceptButton = open;
                open.Focus();
            };
            window.Controls.AddRange(new Control[] { heading, image, status, proceed });
            window.AcceptButton = proceed;
            Application.Run(window);
        }
    }

    [STAThread]
    private static int Main(string[] args) {
        string qa = null;
        bool silent = false;
        // Only "--silent" and "--qa <root>" are accepted; anything else, including a trailing
        // "--qa" with no path, exits with code 2.
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--silent") silent = true;
            else if (args[i] == "--qa" && i + 1 < args.Length) qa = args[++i];
            else return 2;
        }
        try {
            Installer installer = new Installer(qa);
            // Silent mode calls Apply on the main thread with no window.
            if (silent) installer.Apply();
            else {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                installer.Show();
            }
            return 0;
        } catch (Exception error) {
            // Errors give exit code 1; a message box appears only in dialog mode.
            if (!silent) MessageBox.Show(error.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
