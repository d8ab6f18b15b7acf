/*
 * Decides at startup whether a usable database is configured. Without database.json in the data
 * directory, or when loading or opening fails, it shows the connection dialog and returns its
 * result.
 */
using System;
using System.IO;
using Dalbezo.Data;

namespace SyneRex;

internal static class DatabaseConnectionStartup
{
    internal static bool EnsureConnected() => EnsureConnected(
        AppPaths.DataDirectory,
        () =>
        {
            using var dialog = new DatabaseConnectionForm();
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        });

    internal static bool EnsureConnected(
        string dataDirectory,
        Func<bool> showConnectionSettings)
    {
        if (!File.Exists(Path.Combine(dataDirectory, "database.json")))
            return showConnectionSettings();
        try
        {
            // The opened connection is disposed at once, since only success matters here; any
            // exception goes to the dialog.
            DatabaseSettings.Load(dataDirectory)
                .OpenAsync(dataDirectory)
                .GetAwaiter()
                .GetResult()
                ?.Dispose();
            return true;
        }
        catch
        {
            return showConnectionSettings();
        }
    }
}
