using System;
using Xunit;

namespace RalvaLia.Setup.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void AddressThatIsNoUriIsRefused()
    {
        Assert.False(SetupConfig.TryValidate("https://support example.com", out var serverUrl, out var reason));
        Assert.Equal("", serverUrl);
        Assert.StartsWith("This is not a valid address.", reason);
    }

    [Theory]
    [InlineData("--port=9700", "Unknown option: --port=9700")]
    [InlineData("--server=ftp://gateway.example", "--server: This is not a valid address.")]
    [InlineData("--code=4711", "--code needs --server.")]
    public void BadCommandLineIsRefusedWithTheReason(string arg, string reason) =>
        Assert.StartsWith(reason, Assert.Throws<ArgumentException>(() => CommandLine.Parse(new[] { arg })).Message);
}
