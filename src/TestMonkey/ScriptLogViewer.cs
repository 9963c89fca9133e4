using System;
using System.Drawing;
using System.Windows.Forms;
using Renmeza.Torridon.StandardModules;

namespace TestMonkey
{
    /// <summary>
    ///     The event/debug log window: every command, reply and event of the module screen, one a line. Closing it
    ///     only hides it, so that the log goes on.
    /// </summary>
    public class ScriptLogViewer : Form
    {
        private readonly TextBox mLog;

        /// <summary>In event mode each line carries the time it was logged</summary>
        public bool EventMode { get; set; }

        public ScriptLogViewer(InternalController ParentClass)
        {
            Text = "TestMonkey - Event Log";
            Size = new Size(700, 450);
            mLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9) };
            Controls.Add(mLog);
            FormClosing += (S, E) =>
            {
                // Only a close by the user becomes a hide. An application exit or a system
                // shutdown still closes the form.
                if (E.CloseReason != CloseReason.UserClosing) return;
                E.Cancel = true;
                Hide();
            };
        }

        public void LogLine(string Text, CommsLogLine_Type Type)
        {
            // Lines from other threads are posted to the UI thread in order. Before the handle
            // exists, the line is appended directly, as BeginInvoke needs a handle.
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action<string, CommsLogLine_Type>(LogLine), Text, Type);
                return;
            }
            // The time is taken when the line is appended, so a posted line carries the time the
            // UI thread ran it.
            mLog.AppendText((EventMode ? DateTime.Now.ToString("HH:mm:ss.fff ") : "") + Text + Environment.NewLine);
        }
    }
}
