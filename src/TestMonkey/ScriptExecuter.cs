using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.StandardModules;
using Renmeza.Torridon.Terminal;

namespace TestMonkey
{
    /// <summary>
    ///     A terminal to the module: a command typed in, or a script of commands (one a line, '#' comments skipped),
    ///     is sent to the module and each reply is shown under it. The screen's own command log is shown too. After
    ///     commands that may have changed the module's state (any that is not a query) the screen is asked to re-sync.
    /// </summary>
    public class ScriptExecuter : Form
    {
        private readonly AttachedDevice mDevice;
        private readonly TextBox mLog, mScript, mCommand;

        /// <summary>Raised after commands that may have changed the module's state</summary>
        public event Action FullSync_Required;

        /// <summary>Reply timeout (ms) of the module's LAN connection</summary>
        public uint Timeout
        {
            // This setter only writes the connection's timeout; the value cannot be read back
            // here.
            set { mDevice.LanTimeout = value; }
        }

        public ScriptExecuter(AttachedDevice Device, PowerMainScreen Owner)
        {
            mDevice = Device;
            Text = "Script Executer - " + Owner.Text;
            Size = new Size(760, 600);
            Font Fixed = new Font(FontFamily.GenericMonospace, 9);
            mLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = Fixed };
            mScript = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Bottom, Height = 180, Font = Fixed, AcceptsReturn = true };
            mCommand = new TextBox { Width = 330, Font = Fixed };
            Button Send = new Button { Text = "Send" }, Run = new Button { Text = "Run Script" }, Load = new Button { Text = "Load Script..." }, Clear = new Button { Text = "Clear Log" };
            // The command box is cleared whatever the outcome of the command.
            Send.Click += (S, E) => { RunCommands(mCommand.Text); mCommand.Clear(); };
            Run.Click += (S, E) => RunCommands(mScript.Text);
            Load.Click += LoadScript;
            Clear.Click += (S, E) => mLog.Clear();
            FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34 };
            Buttons.Controls.AddRange(new Control[] { mCommand, Send, Run, Load, Clear });
            Controls.AddRange(new Control[] { mLog, mScript, Buttons });
            // Enter sends the command line, while the script box accepts Return and so takes Enter
            // as a new line.
            AcceptButton = Send;
        }

        /// <summary>Shows a line of the screen's command log</summary>
        public void AppendLogLine(CommsLogLine Line)
        {
            WriteLine(Line.Text);
        }

        private void WriteLine(string Text)
        {
            mLog.AppendText(Text + Environment.NewLine);
        }

        /// <summary>Sends each command of the text in turn and shows its reply</summary>
        private void RunCommands(string Commands)
        {
            bool ChangesState = false;
            using (new DisplayWaitCursor(this))
            {
                // Splitting on '\n' and trimming also removes the '\r' of CRLF text.
                foreach (string Line in Commands.Split('\n'))
                {
                    string Command = Line.Trim();
                    // Blank lines and '#' lines are neither sent nor logged.
                    if (Command.Length == 0 || Command.StartsWith("#")) continue;
                    WriteLine(Command);
                    // A command that throws is logged, and the rest of the text still runs.
                    try
                    {
                        SynchronousResponseReader Reply = mDevice.ExecuteTerminalCommand(Command);
                        if (!Reply.Success) WriteLine("  Error: " + Reply.Error);
                        else foreach (string ReplyLine in Reply.TerminalResponse) WriteLine("  " + ReplyLine);
                    }
                    catch (Exception Ex)
                    {
                        WriteLine("  Error: " + Ex.Message);
                    }
                    // Any command without '?' counts as changing state, even one that failed or
                    // threw.
                    ChangesState |= !Command.Contains("?");
                }
            }
            // Only one sync is requested per batch, after the wait cursor is gone.
            if (ChangesState) FullSync_Required?.Invoke();
        }

        private void LoadScript(object sender, EventArgs e)
        {
            using (OpenFileDialog Dialog = new OpenFileDialog { Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*" })
            {
                // Loading replaces the script text but does not run it.
                if (Dialog.ShowDialog(this) == DialogResult.OK) mScript.Text = File.ReadAllText(Dialog.FileName);
            }
        }
    }
}
