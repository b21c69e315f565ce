// Stand-in for the game's separate updater program, Updater.exe, which the dashboard starts after it
// has downloaded a patch:
//   Updater.exe --pid N --zip PATCH.zip --target FOLDER [--restart]
// It waits for process N to exit, extracts the patch into the folder, overwriting, and starts
// FOLDER/Dashboard.exe again when --restart is given.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

internal static class Program
{
    private static int Main(string[] args)
    {
        string Option(string name) => Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        try
        {
            Process.GetProcessById(int.Parse(Option("--pid"))).WaitForExit();
        }
        catch (ArgumentException)
        {
            // It has exited already.
        }

        var target = Option("--target");
        using (var archive = ZipFile.OpenRead(Option("--zip")))
        {
            foreach (var entry in archive.Entries)
            {
                var path = Path.Combine(target, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (entry.Name.Length > 0) entry.ExtractToFile(path, true);
            }
        }
        Console.WriteLine("Updater: patch extracted into " + target);

        if (Array.IndexOf(args, "--restart") >= 0)
        {
            Process.Start(new ProcessStartInfo(Path.Combine(target, "Dashboard.exe")) { UseShellExecute = true });
        }
        return 0;
    }
}
