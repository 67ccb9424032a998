/*
 * Waits for a given process to exit, copies every file from a source folder over a target folder,
 * starts a program there and logs the outcome under local application data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reads "--name value" pairs, so a trailing flag without a value is ignored and a repeated
        // name keeps its last value.
        for (int i = 0; i < args.Length; i++) if (args[i].StartsWith("--") && i + 1 < args.Length) values[args[i][2..]] = args[++i];
        // A missing key throws here, before the try, so it is never logged.
        string source = Path.GetFullPath(values["source"]);
        string target = Path.GetFullPath(values["target"]);
        int pid = int.Parse(values["pid"]);
        string launch = Path.GetFullPath(values["launch"]);
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORRADOR", "CharacterCreator");
        Directory.CreateDirectory(root);
        string log = Path.Combine(root, "update.log");
        try
        {
            // An already exited process throws ArgumentException; after 30 seconds copying
            // proceeds regardless.
            try { Process.GetProcessById(pid).WaitForExit(30000); } catch (ArgumentException) { }
            Directory.CreateDirectory(target);
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps subfolders, so source\a\b.dll lands at target\a\b.dll.
                string relative = Path.GetRelativePath(source, file);
                string destination = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, true);
            }
            File.AppendAllText(log, $"{DateTimeOffset.Now:O} update-ok source={source} target={target}{Environment.NewLine}");
            // A missing launch file is skipped silently.
            if (File.Exists(launch)) Process.Start(new ProcessStartInfo(launch) { UseShellExecute = true, WorkingDirectory = target });
        }
        catch (Exception exception)
        {
            File.AppendAllText(log, $"{DateTimeOffset.Now:O} update-failed {exception}{Environment.NewLine}");
        }
    }
}
