/*
 * Stand-in for the embedded Python runtime's pythonw.exe, which exists only on Windows. It is a
 * managed program, so Mono runs it even after the installer's unzip has dropped the execute bit,
 * and it replaces itself with the system's python3 and the same arguments: execvp keeps the
 * process id, so the launcher's Kill stops the service itself.
 */
using System.Runtime.InteropServices;

internal static class Pythonw
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execvp(string file, string[] argv);

    private static int Main(string[] args)
    {
        string[] argv = new string[args.Length + 2];
        argv[0] = "python3";
        args.CopyTo(argv, 1);
        execvp("python3", argv);
        // Reached only when python3 could not be started.
        return 127;
    }
}
