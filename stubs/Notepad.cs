/*
 * Stand-in for notepad.exe: shows the text file it is given in a read-only window, and records
 * which file that was in a state file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class Notepad
{
    public static int Run(string[] args)
    {
        var path = string.Join(" ", args).Trim('"');
        File.AppendAllText(Program.StatePath("notepad.txt"), path + Environment.NewLine);
        var text = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Dock = DockStyle.Fill,
            Text = File.Exists(path) ? File.ReadAllText(path) : $"Cannot find the {path} file."
        };
        var window = new Form { Text = Path.GetFileName(path) + " - Notepad", ClientSize = new Size(720, 480) };
        window.Controls.Add(text);
        Application.Run(window);
        return 0;
    }
}
