/*
 * Appends timestamped lines to log.txt under the user's local application data folder, creating
 * the folder on each access if needed.
 */
using System;
using System.IO;

namespace Scan2View;

internal static class Log
{
    /// <summary>%LOCALAPPDATA%\Structoze\Scan2View\, created on first use.</summary>
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Garvirel", "Scan2View");
            // Runs on every read of DataDir; CreateDirectory does nothing when the folder already
            // exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static void Write(string msg)
    {
        try
        {
            File.AppendAllText(Path.Combine(DataDir, "log.txt"),
                $"{DateTime.Now:u}  {msg}{Environment.NewLine}");
        }
        catch { /* logging must never break the host */ }
    }
}
