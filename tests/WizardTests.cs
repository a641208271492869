using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RalvaLia.Setup.Tests;

public sealed class WizardTests : ScratchTest
{
    private static string Install(Wizard wizard)
    {
        wizard.Click("Install");
        wizard.WaitFor(() => !wizard.Get<bool>("_installing"));
        return wizard.Screen;
    }

    [Fact]
    public void ServerPageChecksTheAddressAndShowsTheNormalisedOne()
    {
        using var wizard = new Wizard();
        Assert.Contains("Not configured yet", wizard.Screen);
        wizard.Click("Next >");
        Assert.Contains("Connect to your support server", wizard.Screen);

        wizard.Click("Next >");
        Assert.Contains("Enter the address of your support server.", wizard.Screen);
        wizard.Get<TextBox>("_serverText").Text = "ftp://gateway.example";
        wizard.Click("Next >");
        Assert.Contains("This is not a valid address.", wizard.Screen);

        wizard.Get<TextBox>("_serverText").Text = " gateway.example/RalvaLia/ ";
        wizard.Click("Next >");
        Assert.Contains("Ready to install", wizard.Screen);
        Assert.Contains("https://gateway.example/RalvaLia", wizard.Screen);
        Assert.DoesNotContain("Enter the address", wizard.Screen);
    }

    [Fact]
    public void CommandLineServerSkipsTheServerPageAndItsFolderIsOffered()
    {
        var dir = Path.Combine(Root, "Chosen");
        using var wizard = new Wizard("--server=http://192.168.1.10:9700/", "--code=4711", "--dir=" + dir);
        Assert.Contains("http://192.168.1.10:9700", wizard.Screen);
        wizard.Click("Next >");
        Assert.Contains("Ready to install", wizard.Screen);
        Assert.Equal(dir, wizard.Get<TextBox>("_installDirText").Text);

        wizard.Click("Back");
        wizard.Click("Back");
        wizard.Click("Change");
        Assert.Equal("http://192.168.1.10:9700", wizard.Get<TextBox>("_serverText").Text);
        Assert.Equal("4711", wizard.Get<TextBox>("_tokenText").Text);
    }

    [Fact]
    public void InstallWithTheDriverAsksForARestartThatFinishRequests()
    {
        using var wizard = new Wizard("--server=gateway.example", "--code=4711");
        wizard.Click("Next >");
        wizard.Get<TextBox>("_installDirText").Text = " ";
        wizard.Click("Install");
        // The window stays open while the install runs.
        wizard.Form.Close();
        Assert.False(wizard.Form.IsDisposed);
        wizard.WaitFor(() => !wizard.Get<bool>("_installing"));

        var dir = Installer.DefaultInstallDir;
        Assert.Contains("RalvaLia Agent 2026.1.0.0 is installed and running.", wizard.Screen);
        Assert.Contains("Install folder: " + dir, wizard.Screen);
        Assert.True(wizard.Get<CheckBox>("_rebootCheck").Visible && wizard.Get<CheckBox>("_rebootCheck").Checked);
        Assert.Contains("Copied RalvaLia.Agent.exe", wizard.Get<TextBox>("_logBox").Text);
        Assert.True(File.Exists(Path.Combine(dir, "driver-installed-by-lanrenor.txt")));
        Assert.Equal("installed", File.ReadAllText(StandIn("interception-driver.txt")));
        Assert.Contains("RalvaLiaAgent\tstate=RUNNING\tstart=auto", File.ReadAllText(StandIn("services.txt")));
        Assert.Equal(new[] { "server=https://gateway.example", "token=4711" }, File.ReadAllLines(Path.Combine(DataDir, "server.ini")));
        Assert.Equal(UninstallScript.Text, File.ReadAllText(Path.Combine(dir, "uninstall.ps1")));
        using (var entry = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RalvaLiaAgent")!)
        {
            Assert.Equal("2026.1.0.0", entry.GetValue("DisplayVersion"));
            Assert.Equal(dir, entry.GetValue("InstallLocation"));
            Assert.Contains(Path.Combine(dir, "uninstall.ps1"), (string)entry.GetValue("UninstallString"));
        }

        Assert.Equal(0, wizard.MessageBoxes(() => wizard.Click("Open the setup log")));
        wizard.WaitFor(() => File.Exists(StandIn("notepad.txt")));
        Assert.Equal(SetupLog.Path, File.ReadAllText(StandIn("notepad.txt")).Trim());
        File.Delete(SetupLog.Path);
        Assert.Equal(1, wizard.MessageBoxes(() => wizard.Click("Open the setup log")));

        Assert.Equal(1, wizard.MessageBoxes(() => wizard.Click("Finish")));
        Assert.Contains("/r /t 10", File.ReadAllText(StandIn("shutdown.txt")));
        Assert.True(wizard.Form.IsDisposed);
    }

    [Fact]
    public void SecondInstallIntoAChosenFolderReplacesTheFirstAndKeepsTheIdentity()
    {
        var dir = Path.Combine(Root, "Chosen");
        using (var first = new Wizard("--server=gateway.example", "--dir=" + dir))
        {
            first.Click("Next >");
            first.Get<CheckBox>("_driverCheck").Checked = false;
            Install(first);
            Assert.False(first.Get<CheckBox>("_rebootCheck").Visible);
            first.Click("Finish");
            Assert.False(File.Exists(StandIn("shutdown.txt")));
        }
        File.WriteAllText(Path.Combine(DataDir, "identity.json"), "this PC");

        using var second = new Wizard("--server=gateway.example", "--dir=" + dir);
        Assert.Contains("RalvaLia Agent 2026.1.0.0 is already installed.", second.Screen);
        second.Click("Next >");
        Assert.Contains("An existing installation (version 2026.1.0.0) will be replaced.", second.Screen);
        Assert.Contains("Install folder: " + dir, Install(second));
        Assert.Contains("[SC] stop RalvaLiaAgent SUCCESS", second.Get<TextBox>("_logBox").Text);
        Assert.Equal("this PC", File.ReadAllText(Path.Combine(DataDir, "identity.json")));
    }

    [Fact]
    public void FailedInstallShowsTheErrorTheLogAndOnlyClose()
    {
        using var wizard = new Wizard("--server=gateway.example");
        wizard.Click("Next >");
        wizard.Get<TextBox>("_installDirText").Text = Path.Combine(Root, "Chosen");
        File.Move(Payload("RalvaLia.Agent.exe"), Payload("agent.bak"));
        try
        {
            var screen = Install(wizard);
            Assert.Contains("Installation failed", screen);
            Assert.Contains("The agent files were not found beside setup", screen);
            Assert.Contains("Details: " + SetupLog.Path, wizard.Get<TextBox>("_logBox").Text);
            Assert.Contains("Close", screen);
            Assert.False(wizard.Get<Button>("_nextBtn").Visible);
            Assert.False(wizard.Get<Button>("_backBtn").Visible);
        }
        finally
        {
            File.Move(Payload("agent.bak"), Payload("RalvaLia.Agent.exe"));
        }
    }
}
