/*
 * Shows the main window, first opening the project path that follows a case-insensitive --project
 * argument, when that argument has a value after it.
 */
using System;
using System.Windows;

namespace PrinoVex.Asset;

public partial class App
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        var idx = Array.FindIndex(e.Args, value => string.Equals(value, "--project", StringComparison.OrdinalIgnoreCase));
        if (idx >= 0 && idx + 1 < e.Args.Length) window.OpenProjectPath(e.Args[idx + 1]);
        MainWindow = window;
        window.Show();
    }
}
