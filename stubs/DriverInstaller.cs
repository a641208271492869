/*
 * Stand-in for install-interception.exe, the protected-window input driver's installer shipped
 * with the agent: /install and /uninstall record the driver's state in a state file; no driver
 * is installed.
 */
using System;
using System.IO;

internal static class DriverInstaller
{
    public static int Run(string[] args)
    {
        var state = Program.StatePath("interception-driver.txt");
        switch (args.Length == 1 ? args[0] : "")
        {
            case "/install":
                File.WriteAllText(state, "installed");
                Console.WriteLine("Interception driver installed. Restart to finish.");
                return 0;
            case "/uninstall":
                File.Delete(state);
                Console.WriteLine("Interception driver uninstalled. Restart to finish.");
                return 0;
            default:
                Console.WriteLine("Usage: install-interception /install | /uninstall");
                return 1;
        }
    }
}
