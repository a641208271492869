/*
 * Stand-in for shutdown.exe: records each request with its arguments in a state file and restarts
 * nothing.
 */
using System;
using System.IO;

internal static class Shutdown
{
    public static int Run(string[] args)
    {
        File.AppendAllText(Program.StatePath("shutdown.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {string.Join(" ", args)}{Environment.NewLine}");
        Console.WriteLine("Restart request recorded; this stand-in restarts nothing.");
        return 0;
    }
}
