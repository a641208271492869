/*
 * Parses setup's arguments, each of the form --name=value: --dir=FOLDER sets the install folder,
 * --server=URL and --code=CODE preset the support server and support code so that the Server page
 * is skipped. An unknown option or a bad server throws an ArgumentException that says why.
 */
using System;

namespace RalvaLia.Setup;

internal sealed class CommandLine
{
    private const string Usage = "Options: --dir=FOLDER --server=URL --code=SUPPORTCODE";

    /// <summary>
    /// Install folder given on the command line, null when none was given.
    /// </summary>
    public string? InstallDir { get; private set; }
    /// <summary>
    /// Server and support code given on the command line, null when no server was given.
    /// </summary>
    public SetupConfig? Config { get; private set; }

    public static CommandLine Parse(string[] args)
    {
        var cli = new CommandLine();
        string? server = null, code = null;
        foreach (var arg in args)
        {
            int eq = arg.IndexOf('=');
            string value = eq < 0 ? "" : arg[(eq + 1)..];
            switch (eq < 0 ? arg : arg[..eq])
            {
                case "--dir": cli.InstallDir = value; break;
                case "--server": server = value; break;
                case "--code": code = value; break;
                default: throw new ArgumentException($"Unknown option: {arg}\n\n{Usage}");
            }
        }
        if (server == null)
        {
            if (code != null) throw new ArgumentException($"--code needs --server.\n\n{Usage}");
            return cli;
        }
        if (!SetupConfig.TryValidate(server, out var serverUrl, out var reason))
            throw new ArgumentException($"--server: {reason}\n\n{Usage}");
        cli.Config = new SetupConfig { ServerUrl = serverUrl, Token = (code ?? "").Trim(), Source = "command line" };
        return cli;
    }
}
