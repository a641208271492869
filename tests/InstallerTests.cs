using System;
using System.IO;
using Xunit;

namespace RalvaLia.Setup.Tests;

public sealed class InstallerTests : ScratchTest
{
    [Fact]
    public void DriverInstallerThatIsMissingOrFailsLeavesAWarningAndNoMarker()
    {
        var options = new InstallOptions("https://gateway.example", "", Path.Combine(Root, "Agent"), true);
        var driver = Payload("install-interception.exe");
        File.Move(driver, driver + ".bak");
        try
        {
            var missing = Installer.Run(options, new Progress<InstallProgress>(), _ => { });
            File.WriteAllText(driver, "not a program");
            var failing = Installer.Run(options, new Progress<InstallProgress>(), _ => { });
            foreach (var result in new[] { missing, failing })
            {
                Assert.True(result.DriverWarning);
                Assert.False(result.RebootRequired);
            }
            Assert.False(File.Exists(Path.Combine(options.InstallDir, "driver-installed-by-lanrenor.txt")));
        }
        finally
        {
            File.Delete(driver);
            File.Move(driver + ".bak", driver);
        }
    }
}
