/*
 * The server address and support code the agent is installed with, and the rules that check and
 * normalise a server address wherever one is given.
 */
using System;

namespace RalvaLia.Setup;

internal sealed class SetupConfig
{
    public string ServerUrl { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>
    /// Where the settings came from: "entered" on the Server page, "command line" from the start.
    /// </summary>
    public string Source { get; set; } = "";

    /// <summary>
    /// Trims the text, adds https:// when no scheme is given and drops a trailing slash. Only http
    /// and https addresses with a host pass; otherwise reason says why, for the page to show.
    /// </summary>
    public static bool TryValidate(string? text, out string serverUrl, out string reason)
    {
        serverUrl = "";
        reason = "";
        var value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            reason = "Enter the address of your support server.";
            return false;
        }
        if (!value.Contains("://")) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || uri.Host.Length == 0)
        {
            reason = "This is not a valid address. Use an http:// or https:// address with a server name.";
            return false;
        }
        serverUrl = value.TrimEnd('/');
        return true;
    }
}
