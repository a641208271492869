/*
 * Stand-in for sc.exe, the Windows service manager's command line. create, config, start, stop,
 * query and delete work on services kept in a small state file, with the exit codes Windows gives;
 * start checks that the service's program exists but runs nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class ServiceManager
{
    private const int ServiceDoesNotExist = 1060, ServiceExists = 1073, AlreadyRunning = 1056, NotActive = 1062;
    private const int FileNotFound = 2, InvalidCommandLine = 1639;

    public static int Run(string[] args)
    {
        if (args.Length < 2) return Fail(InvalidCommandLine, "Usage: sc <create|config|start|stop|query|delete> name [option= value ...]");
        // One line a service: its name, then key=value fields separated by tabs.
        var file = Program.StatePath("services.txt");
        var services = (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
            .Select(line => line.Split('\t'))
            .ToDictionary(fields => fields[0], fields => fields.Skip(1).ToDictionary(f => f.Split('=')[0], f => f.Substring(f.IndexOf('=') + 1)), StringComparer.OrdinalIgnoreCase);
        var name = args[1];
        services.TryGetValue(name, out var service);
        string verb = args[0].ToLowerInvariant();
        if (verb != "create" && service == null) return Fail(ServiceDoesNotExist, "The specified service does not exist as an installed service.");

        switch (verb)
        {
            case "create":
                if (service != null) return Fail(ServiceExists, "The specified service already exists.");
                services[name] = service = new Dictionary<string, string> { ["state"] = "STOPPED", ["start"] = "demand" };
                goto case "config";
            case "config":
                // Options come in pairs such as "binPath=" "C:\agent.exe", as sc.exe takes them.
                for (int i = 2; i + 1 < args.Length; i += 2) service![args[i].TrimEnd('=').ToLowerInvariant()] = args[i + 1];
                break;
            case "start":
                if (service!["state"] == "RUNNING") return Fail(AlreadyRunning, "An instance of the service is already running.");
                if (!service.TryGetValue("binpath", out var program) || !File.Exists(program.Trim('"')))
                    return Fail(FileNotFound, "The system cannot find the file specified.");
                service["state"] = "RUNNING";
                break;
            case "stop":
                if (service!["state"] != "RUNNING") return Fail(NotActive, "The service has not been started.");
                service["state"] = "STOPPED";
                break;
            case "query":
                Console.WriteLine("SERVICE_NAME: " + name);
                foreach (var field in service!) Console.WriteLine($"        {field.Key.ToUpperInvariant(),-18}: {field.Value}");
                return 0;
            case "delete":
                services.Remove(name);
                break;
            default:
                return Fail(InvalidCommandLine, "Unknown command: " + args[0]);
        }
        File.WriteAllLines(file, services.Select(s => s.Key + string.Concat(s.Value.Select(f => "\t" + f.Key + "=" + f.Value))));
        Console.WriteLine($"[SC] {verb} {name} SUCCESS");
        return 0;
    }

    private static int Fail(int code, string message)
    {
        Console.WriteLine($"[SC] FAILED {code}: {message}");
        return code;
    }
}
