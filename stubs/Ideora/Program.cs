// Stand-in for the installed Ideora app, which can't be had here. Started by the updater, it
// appends "Ideora <its own file version> started" to started.txt beside itself and exits.
using System.Diagnostics;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        string exe = typeof(Program).Assembly.Location;
        string version = FileVersionInfo.GetVersionInfo(exe).FileVersion;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "started.txt"), "Ideora " + version + " started\n");
    }
}
