/*
 * The setup log: time-stamped lines appended to one file in the temp folder, created by the first
 * line written.
 */
using System;
using System.IO;

namespace RalvaLia.Setup;

internal static class SetupLog
{
    /// <summary>
    /// The log file, null until the first line is written.
    /// </summary>
    public static string? Path { get; private set; }

    public static void Write(string line)
    {
        Path ??= System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"RalvaLiaSetup-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
    }
}
