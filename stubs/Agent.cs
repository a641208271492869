/*
 * Stand-in for RalvaLia.Agent.exe, the agent program that setup installs. It carries a file
 * version (set in Stubs.csproj) for setup to read, and does no agent work.
 */
using System;

internal static class Agent
{
    public static int Run(string[] args)
    {
        Console.WriteLine("RalvaLia Agent stand-in: no agent work is done here.");
        return 0;
    }
}
