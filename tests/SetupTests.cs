/*
 * Runs MemeRadarSetup.exe and the maintenance tool it installs as separate mono processes, with
 * --silent and --qa pointing at a fresh temporary root, then checks exit codes and the files left
 * behind. The program lands in root/Programs/Meme Radar and the tool in root/Meme Radar; exit code
 * 0 means done, 1 refused or rolled back, and 2 bad arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>The installer and the maintenance tool, started as a user starts them with --qa.</summary>
public class SetupTests
{
    private static readonly string Setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MemeRadarSetup.exe");

    private static int Start(string exe, params string[] args)
    {
        // Each argument is wrapped in double quotes so that paths with spaces, such as the Meme
        // Radar folders, arrive as one argument.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, arg => "\"" + arg + "\"")))
        { UseShellExecute = false };
        // MONO_IOMAP=all makes Mono map Windows-style paths, ignoring case and backslashes.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process process = Process.Start(info))
        {
            // A child process still running after 60 seconds fails the test.
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    private static string Target(string root)
    {
        return Path.Combine(root, "Programs", "Meme Radar");
    }

    private static string Tool(string root)
    {
        return Path.Combine(root, "Meme Radar", "Mantenimiento.exe");
    }

    [Fact]
    public void SilentInstallPutsTheProgramUnderTheRootAndASecondRunUpdatesIt()
    {
        string root = Desktop.Folder(), target = Target(root);
        Assert.Equal(0, Start(Setup, "--silent", "--qa", root));
        Assert.True(File.Exists(Path.Combine(target, "Meme Radar.exe")));
        Assert.True(File.Exists(Path.Combine(target, "runtime", "pythonw.exe")));
        Assert.True(File.Exists(Path.Combine(target, "desktop", "server.py")));
        Assert.Equal("MemeRadar.Windows", File.ReadAllText(Path.Combine(target, ".meme-radar-install")));
        // The tool must not stay inside the program folder; it goes under root/Meme Radar instead.
        Assert.False(File.Exists(Path.Combine(target, "maintenance.exe")));
        Assert.True(File.Exists(Tool(root)));
        File.WriteAllText(Path.Combine(target, "old.txt"), "");
        // The arguments also work in another order, and the stray file vanishing shows that the
        // update replaces the folder rather than copying over it.
        Assert.Equal(0, Start(Setup, "--qa", root, "--silent"));
        Assert.False(File.Exists(Path.Combine(target, "old.txt")));
        Assert.True(File.Exists(Path.Combine(target, "Meme Radar.exe")));
        // No other folder may remain under Programs.
        Assert.Equal(new[] { target }, Directory.GetDirectories(Path.Combine(root, "Programs")));
    }

    [Fact]
    public void SetupRefusesAForeignFolderAndRollsBackAFailedUpdate()
    {
        string root = Desktop.Folder(), target = Target(root);
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "ajeno.txt"), "");
        Assert.Equal(1, Start(Setup, "--silent", "--qa", root));
        // A refused install must leave the foreign folder exactly as it was found.
        Assert.Equal(new[] { Path.Combine(target, "ajeno.txt") }, Directory.GetFileSystemEntries(target));

        Directory.Delete(target, true);
        Assert.Equal(0, Start(Setup, "--silent", "--qa", root));
        File.WriteAllText(Path.Combine(target, "old.txt"), "");
        // A file where the maintenance tool's folder goes makes the step after the swap fail.
        Directory.Delete(Path.GetDirectoryName(Tool(root)), true);
        File.WriteAllText(Path.GetDirectoryName(Tool(root)), "");
        Assert.Equal(1, Start(Setup, "--silent", "--qa", root));
        // After the failed update, the old folder with old.txt must be back and alone under
        // Programs.
        Assert.True(File.Exists(Path.Combine(target, "old.txt")));
        Assert.Equal(new[] { target }, Directory.GetDirectories(Path.Combine(root, "Programs")));
    }

    [Fact]
    public void MaintenanceRemovesTheInstallAndRefusesAFolderWithoutTheMarker()
    {
        string root = Desktop.Folder(), target = Target(root);
        Assert.Equal(0, Start(Setup, "--silent", "--qa", root));
        Assert.Equal(0, Start(Tool(root), "--silent", "--qa", root));
        Assert.False(Directory.Exists(target));
        Directory.CreateDirectory(target);
        // A folder without the marker file is refused with 1 and kept.
        Assert.Equal(1, Start(Tool(root), "--silent", "--qa", root));
        Assert.True(Directory.Exists(target));
    }

    [Fact]
    public void UnknownArgumentsExitWithTwo()
    {
        string root = Desktop.Folder();
        // A missing root after --qa and an unknown flag both give 2; --force to the tool gives 2
        // and removes nothing.
        Assert.Equal(2, Start(Setup, "--silent", "--qa"));
        Assert.Equal(2, Start(Setup, "--quiet", "--qa", root));
        Assert.Equal(0, Start(Setup, "--silent", "--qa", root));
        Assert.Equal(2, Start(Tool(root), "--silent", "--qa", root, "--force"));
        Assert.True(Directory.Exists(Target(root)));
    }
}
