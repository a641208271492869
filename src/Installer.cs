/*
 * Installs the agent: copies the agent files shipped beside setup into the install folder, writes
 * the agent's server settings, the uninstall script and its Apps entry, registers and starts the
 * RalvaLiaAgent service through sc.exe and, when asked, installs the protected-window input driver.
 * Each step is reported as progress and written to the setup log. The names here are the ones that
 * UninstallScript removes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RalvaLia.Setup;

internal sealed record InstallOptions(string ServerUrl, string Token, string InstallDir, bool InstallDriver);

/// <summary>
/// One progress report; a negative Percent marks a report that only adds Detail to the log.
/// </summary>
internal sealed record InstallProgress(int Percent, string Status, string Detail);

internal sealed record InstallResult(string Version, string InstallDir, bool DriverWarning, bool RebootRequired);

internal static class Installer
{
    private const string ServiceName = "RalvaLiaAgent";
    private const string FolderName = "LanrenorPCRepair";
    private const string AgentExe = "RalvaLia.Agent.exe";
    private const string DriverInstaller = "install-interception.exe";
    private const string DriverMarker = "driver-installed-by-lanrenor.txt";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + ServiceName;

    public static string DefaultInstallDir => Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", FolderName);

    /// <summary>
    /// The file version of the agent installed in dir, or null when none is installed there.
    /// </summary>
    public static string? InstalledVersion(string dir)
    {
        var agent = Path.Combine(dir, AgentExe);
        return File.Exists(agent) ? FileVersionInfo.GetVersionInfo(agent).FileVersion : null;
    }

    public static InstallResult Run(InstallOptions options, IProgress<InstallProgress> progress, Action<string> log)
    {
        void Log(string line)
        {
            SetupLog.Write(line);
            log(line);
        }
        void Step(int percent, string status, string detail)
        {
            SetupLog.Write(detail);
            progress.Report(new InstallProgress(percent, status, detail));
        }

        var payload = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent");
        Step(5, "Checking the agent files", "Agent files: " + payload);
        if (!File.Exists(Path.Combine(payload, AgentExe)))
            throw new FileNotFoundException($"The agent files were not found beside setup in {payload}. Download the complete setup package again.");

        var dir = options.InstallDir;
        var agent = Path.Combine(dir, AgentExe);
        // An existing service means an update: it is stopped before its files are replaced.
        bool update = RunTool("sc.exe", "query " + ServiceName, _ => { }) == 0;
        if (update)
        {
            Step(15, "Stopping the running agent", "Updating the agent service " + ServiceName);
            RunTool("sc.exe", "stop " + ServiceName, Log);
        }

        Step(30, "Copying the agent files", "Installing to " + dir);
        Directory.CreateDirectory(dir);
        foreach (var file in Directory.GetFiles(payload))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            Log("Copied " + Path.GetFileName(file));
        }
        var version = InstalledVersion(dir) ?? "";

        // Other files in the data folder, such as the agent identity, stay as they are.
        var dataDir = Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? "", FolderName);
        Step(50, "Saving the server settings", "Server: " + options.ServerUrl);
        Directory.CreateDirectory(dataDir);
        File.WriteAllLines(Path.Combine(dataDir, "server.ini"), new[] { "server=" + options.ServerUrl, "token=" + options.Token });

        var script = Path.Combine(dir, "uninstall.ps1");
        Step(60, "Registering the uninstaller", "Writing " + script);
        File.WriteAllText(script, UninstallScript.Text);
        using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "RalvaLia Agent");
            key.SetValue("DisplayVersion", version);
            key.SetValue("InstallLocation", dir);
            key.SetValue("UninstallString", $"powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{script}\"");
        }

        Step(75, "Registering the agent service", $"Service {ServiceName}: {agent}, starts with Windows");
        var settings = $"{ServiceName} binPath= \"\\\"{agent}\\\"\" start= auto DisplayName= \"RalvaLia Agent\"";
        int code = RunTool("sc.exe", (update ? "config " : "create ") + settings, Log);
        if (code != 0) throw new InvalidOperationException($"The {ServiceName} service could not be registered (sc.exe exit code {code}).");

        Step(85, "Starting the agent", "Starting service " + ServiceName);
        code = RunTool("sc.exe", "start " + ServiceName, Log);
        if (code != 0) throw new InvalidOperationException($"The {ServiceName} service could not be started (sc.exe exit code {code}).");

        bool driverWarning = false, rebootRequired = false;
        if (options.InstallDriver)
        {
            Step(92, "Installing protected-window input", "Running " + DriverInstaller + " /install");
            try
            {
                var driver = Path.Combine(dir, DriverInstaller);
                if (!File.Exists(driver)) throw new FileNotFoundException(DriverInstaller + " is missing from " + dir + ".");
                code = RunTool(driver, "/install", Log);
                if (code != 0) throw new InvalidOperationException($"{DriverInstaller} exited with code {code}.");
                // The uninstall script removes the driver only when this marker exists.
                File.WriteAllText(Path.Combine(dir, DriverMarker), $"Installed by RalvaLia Agent setup on {DateTime.Now:yyyy-MM-dd HH:mm:ss}.");
                rebootRequired = true;
                Log("Protected-window input installed; Windows must restart once.");
            }
            catch (Exception ex)
            {
                driverWarning = true;
                Log("Protected-window input was not installed: " + ex.Message);
            }
        }

        Step(100, "Installation complete", $"RalvaLia Agent {version} installed in {dir}");
        return new InstallResult(version, dir, driverWarning, rebootRequired);
    }

    /// <summary>
    /// Runs a tool without a window, logs each line it prints and returns its exit code.
    /// </summary>
    private static int RunTool(string file, string arguments, Action<string> log)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        })!;
        foreach (var line in process.StandardOutput.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            log(Path.GetFileName(file) + ": " + line.Trim());
        process.WaitForExit();
        return process.ExitCode;
    }
}
