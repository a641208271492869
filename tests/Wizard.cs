/*
 * Test helpers: a scratch machine, whose folders the setup reads from the environment, and a driver
 * that works the wizard through its controls as a user would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RalvaLia.Setup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvaLia.Setup.Tests;

public abstract class ScratchTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "ralvalia-test-" + Guid.NewGuid().ToString("N"));

    protected ScratchTest()
    {
        foreach (var name in new[] { "ProgramFiles", "ProgramData", "LOCALAPPDATA" })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Root, name)).FullName);
        typeof(SetupLog).GetProperty("Path")!.SetValue(null, null);
    }

    protected string DataDir => Path.Combine(Root, "ProgramData", "LanrenorPCRepair");
    protected string StandIn(string name) => Path.Combine(Root, "ProgramData", "stand-ins", name);
    protected static string Payload(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent", name);

    public void Dispose() => Directory.Delete(Root, true);
}

internal sealed class Wizard : IDisposable
{
    public readonly WizardForm Form;

    public Wizard(params string[] args)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var cli = CommandLine.Parse(args);
        Form = new WizardForm(cli.Config, cli);
        Form.Show();
        Application.DoEvents();
    }

    public T Get<T>(string field) => (T)typeof(WizardForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form);

    /// <summary>
    /// The texts of all controls the user can see now.
    /// </summary>
    public string Screen => string.Join("\n", Visible(Form).Select(c => c.Text));

    public void Click(string text)
    {
        var control = Visible(Form).Single(c => c.Text == text && c is ButtonBase or LinkLabel);
        if (control is Button button) button.PerformClick();
        else typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, new object[] { new LinkLabelLinkClickedEventArgs(((LinkLabel)control).Links[0]) });
        Application.DoEvents();
    }

    public void WaitFor(Func<bool> done)
    {
        for (var until = DateTime.Now.AddSeconds(60); !done() && DateTime.Now < until; Thread.Sleep(20)) Application.DoEvents();
        Assert.True(done());
    }

    /// <summary>
    /// Runs act, answering each message box it shows with OK; returns how many were shown.
    /// </summary>
    public int MessageBoxes(Action act)
    {
        int shown = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToList())
            {
                shown++;
                box.Close();
            }
        };
        timer.Start();
        act();
        for (int i = 0; i < 5; i++, Thread.Sleep(100)) Application.DoEvents();
        return shown;
    }

    private static IEnumerable<Control> Visible(Control parent) =>
        parent.Controls.Cast<Control>().Where(c => c.Visible).SelectMany(c => Visible(c).Prepend(c));

    public void Dispose() => Form.Dispose();
}
