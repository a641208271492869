/*
 * Newer framework members the wizard calls that .NET Framework 4.8 lacks, as C# 14 extension
 * members: Math.Clamp and TextBox.PlaceholderText.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RalvaLia.Setup;

internal static class FrameworkExtensions
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(TextBox box)
    {
        /// <summary>
        /// A grey hint shown in a label over the box while the box is empty. It never becomes the
        /// box's Text.
        /// </summary>
        public string PlaceholderText
        {
            get => box.Controls.OfType<Label>().FirstOrDefault()?.Text ?? "";
            set
            {
                var hint = new Label
                {
                    Text = value,
                    AutoSize = true,
                    Location = new Point(1, 2),
                    ForeColor = SystemColors.GrayText,
                    BackColor = box.BackColor,
                    Cursor = Cursors.IBeam,
                    Visible = box.TextLength == 0
                };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }
}
