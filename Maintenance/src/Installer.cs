/*
 * Parses command-line flags in Main and builds an Installer rooted at local application data, or
 * at a folder given with --qa. It then either removes the install directly (--silent) or shows a
 * dialog whose button runs the same removal on a worker thread. Every removal goes through Apply,
 * which holds a named mutex for its whole run and checks the marker file before deleting anything.
 * With a --qa root, only the folder under that root is removed. Failures surface as exception
 * messages in the status label or a message box, or only as exit code 1 when silent.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>Removes the installed application, its Start menu shortcut and its uninstall registry entry.</summary>
internal sealed class Installer {
    private const string Name = "MEME RADAR";
    private const string Version = "1.2.0";
    private const string Marker = ".meme-radar-install";
    private const string Signature = "MemeRadar.Windows";
    private const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MemeRadar.Windows";
    /// <summary>
    /// True only when a --qa root was given; it stops Apply from touching the real Start menu
    /// shortcut and registry entry.
    /// </summary>
    private readonly bool isolated;
    private readonly string target;
    private readonly string maintenance;
    private Installer(string qaRoot) {
        isolated = qaRoot != null;
        // GetFullPath turns a relative --qa argument into an absolute path, so RemoveTree's parent
        // check compares absolute paths.
        string root = Path.GetFullPath(qaRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        target = Path.Combine(root, "Programs", "Meme Radar");
        maintenance = Path.Combine(root, "Meme Radar", "Mantenimiento.exe");
    }
    /// <summary>
    /// A missing directory returns without error; otherwise the directory must be an immediate
    /// child of parent (compared case-insensitively) and not a reparse point. For example,
    /// root\Programs\Meme Radar with parent root\Programs passes.
    /// </summary>
    private static void RemoveTree(string directory, string parent) {
        if (!Directory.Exists(directory)) return;
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(directory)), Path.GetFullPath(parent), StringComparison.OrdinalIgnoreCase)
            || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("La ruta de mantenimiento no es válida.");
        Directory.Delete(directory, true);
    }
    /// <summary>
    /// The marker's whole text must equal Signature exactly, so a trailing newline in the file
    /// makes this false.
    /// </summary>
    private bool OwnsTarget() {
        string marker = Path.Combine(target, Marker);
        return Directory.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) == 0
            && File.Exists(marker) && File.ReadAllText(marker) == Signature;
    }
    private void WithAppClosed(Action action) {
        using (Mutex running = new Mutex(false, "Local\\MemeRadar.Windows.1")) {
            bool owns;
            // WaitOne(0) polls without blocking. AbandonedMutexException means the last holder
            // exited without releasing, and ownership still passes to this thread, so it counts as
            // closed.
            try { owns = running.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
            if (!owns) throw new InvalidOperationException("Cierra MEME RADAR y vuelve a intentarlo.");
            // Reached only when owns is true, and finally releases the mutex even if the action
            // throws.
            try { action(); } finally { running.ReleaseMutex(); }
        }
    }
    private static string Shortcut() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MEME RADAR.lnk");
    }
    private void Apply() {
        WithAppClosed(() => {
            // If this check fails, nothing is removed, including the shortcut and registry entry.
            if (!OwnsTarget()) throw new InvalidOperationException("No se encontró una instalación de MEME RADAR.");
            RemoveTree(target, Path.GetDirectoryName(target));
            if (!isolated) {
                // File.Delete does not throw for an absent shortcut, and DeleteSubKeyTree with
                // false tolerates a missing key, so a partly removed install can still finish.
                File.Delete(Shortcut());
                Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, false);
            }
        });
    }
    private void Show() {
        Color background = Color.FromArgb(16, 16, 40);
        // The form and the bitmap made from its icon are disposed only after Application.Run
        // returns.
        using (Form window = new Form {
            Text = "Desinstalar " + Name,
            ClientSize = new Size(480, 252),
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            BackColor = background,
            Font = new Font("Segoe UI", 10f),
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
        })
        using (Bitmap logo = window.Icon.ToBitmap()) {
            Label title = new Label {
                Text = Name,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 22f, FontStyle.Bold),
                Location = new Point(79, 23),
                Size = new Size(375, 47)
            };
            PictureBox image = new PictureBox {
                Image = logo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(24, 28),
                Size = new Size(46, 46)
            };
            Label status = new Label {
                Text = "Se quitará la aplicación. Tus informes permanecerán en este equipo." + Environment.NewLine + target,
                ForeColor = Color.FromArgb(210, 205, 230),
                Location = new Point(26, 94),
                Size = new Size(428, 89),
                AutoEllipsis = true
            };
            Button proceed = new Button {
                Text = "Desinstalar",
                Location = new Point(320, 192),
                Size = new Size(134, 36),
                BackColor = Color.FromArgb(113, 237, 250),
                ForeColor = background,
                FlatStyle = FlatStyle.Flat
            };
            // Set while Apply runs; the FormClosing handler reads it to cancel any attempt to
            // close the window mid-removal.
            bool busy = false;
            window.FormClosing += (_, e) => e.Cancel = busy;
            proceed.Click += async (_, __) => {
                bool succeeded = false;
                try {
                    busy = true; proceed.Enabled = false; status.Text = "Procesando…";
                    // Apply runs off the UI thread; the await resumes on the UI thread, where the
                    // status label is updated.
                    await Task.Run(new Action(Apply));
                    succeeded = true;
                } catch (Exception error) { status.Text = error.Message; proceed.Enabled = true; }
                finally { busy = false; }
                // Placed after finally, so busy is already false and FormClosing lets the window
                // close.
                if (succeeded) window.Close();
            };
            window.Controls.AddRange(new Control[] { title, image, status, proceed });
            window.AcceptButton = proceed;
            Application.Run(window);
        }
    }
    [STAThread]
    private static int Main(string[] args) {
        string qaRoot = null;
        bool silent = false;
        // Flags may come in any order, and --qa consumes the next argument. An unknown argument,
        // or --qa given last, returns 2 before anything runs.
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--silent") silent = true;
            else if (args[i] == "--qa" && i + 1 < args.Length) qaRoot = args[++i];
            else return 2;
        }
        try {
            Installer app = new Installer(qaRoot);
            // Silent mode shows no window, so a failure is reported only through exit code 1.
            if (silent) app.Apply();
            else { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); app.Show(); }
            return 0;
        } catch (Exception error) {
            if (!silent) MessageBox.Show(error.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
