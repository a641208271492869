/*
 * Stand-ins for the Windows-only hosts, for runs off Windows (see README). One program is copied
 * under each host's name and acts as the host it was started as. Their state lives in the folder
 * "stand-ins" under %ProgramData%, the machine-wide data folder the setup reads too.
 */
using System;
using System.IO;
using System.Reflection;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        return Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()!.Location).ToLowerInvariant() switch
        {
            "sc" => ServiceManager.Run(args),
            "shutdown" => Shutdown.Run(args),
            "notepad" => Notepad.Run(args),
            "install-interception" => DriverInstaller.Run(args),
            _ => Agent.Run(args)
        };
    }

    public static string StatePath(string name)
    {
        var dir = Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? Path.GetTempPath(), "stand-ins");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }
}
