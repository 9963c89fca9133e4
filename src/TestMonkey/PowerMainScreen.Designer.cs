using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace TestMonkey
{
    public partial class PowerMainScreen
    {
        /// <summary>
        ///     Creates the screen's controls: the menu, the measurement chart with its voltage, current and power areas,
        ///     the measurement and status boxes beside it and the settings tabs below, and wires their handlers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            toolTip1 = new ToolTip(components);
            helpProvider1 = new HelpProvider { HelpNamespace = System.IO.Path.Combine(Application.StartupPath, "TestMonkey2.chm") };
            timerPushGraph = new Timer(components) { Interval = 500 };
            timerStatus = new Timer(components) { Interval = 2000 };
            timerPushGraph.Tick += timerPushGraph_Tick;
            timerStatus.Tick += timerStatus_Tick;

            // ---------------- menu ----------------
            cmdChangeDevice = MenuCommand("&Change Device", cmdChangeDevice_Click);
            toolStripMenuItem1 = new ToolStripSeparator();
            cmdExit = MenuCommand("E&xit", cmdExit_Click);
            cmdScriptExecute = MenuCommand("&Script Executer...", cmdScriptExecute_Click);
            cmdSendFullState = MenuCommand("Send &Full State", cmdSendFullState_Click);
            cmdShowDebugLog = MenuCommand("&Debug Log", cmdShowDebugLog_Click);
            cmdHelp = MenuCommand("&Help", cmdHelp_Click);
            cmdShowVersion = MenuCommand("&Version", cmdShowVersion_Click);
            fileToolStripMenuItem = new ToolStripMenuItem("&File", null, cmdChangeDevice, toolStripMenuItem1, cmdExit);
            viewToolStripMenuItem = new ToolStripMenuItem("&View", null, cmdScriptExecute);
            scriptingToolStripMenuItem = new ToolStripMenuItem("S&cripting", null, cmdSendFullState);
            toolsToolStripMenuItem = new ToolStripMenuItem("&Tools", null, cmdShowDebugLog);
            helpToolStripMenuItem = new ToolStripMenuItem("&Help", null, cmdHelp, cmdShowVersion);
            menuMain = new MenuStrip();
            menuMain.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, viewToolStripMenuItem, scriptingToolStripMenuItem, toolsToolStripMenuItem, helpToolStripMenuItem });

            // ---------------- chart ----------------
            chartPushVoltage = new Chart { Dock = DockStyle.Fill };
            chartPushVoltage.ChartAreas.Add(new ChartArea("VoltageArea"));
            chartPushVoltage.ChartAreas.Add(new ChartArea("CurrentArea"));
            chartPushVoltage.ChartAreas.Add(new ChartArea("PowerArea"));

            // ---------------- measurements and status ----------------
            label1 = Caption("Voltage"); label2 = Caption("Current"); label3 = Caption("Power");
            lab12v = Caption("12v Channel"); lab5v = Caption("5v Channel"); lab12i = Caption("12v Channel"); lab5i = Caption("5v Channel");
            lab12p = Caption("12v Channel"); lab5p = Caption("5v Channel"); labTotalPower = Caption("Total Power");
            tb12vValue = ReadOut(); tb5vValue = ReadOut(); tb12iValue = ReadOut(); tb5iValue = ReadOut(); tb12pValue = ReadOut(); tb5pValue = ReadOut(); tbTotalPower = ReadOut();
            checkShowTotalPower = CheckOption("Show Total Power");
            labFaults = Light("Test Status\nOK"); labTempStatus = Light("Temperature\nOK");
            labFaults.Click += labFaults_Click;
            labTempStatus.Click += panelTemperatureStatus_Click;
            bFaultReset = PushButton("Reset Faults", bFaultReset_Click);
            label13 = Caption("Output Mode:"); labOutModeValue = Caption("");
            labTriggerInLight = Caption("Trigger In"); labelTriggerInStatus = Light("");
            groupBox9 = Arrange(new GroupBox(), "Measurements", 2, label1, new Label(), lab12v, tb12vValue, lab5v, tb5vValue, label2, new Label(), lab12i, tb12iValue, lab5i, tb5iValue,
                label3, new Label(), lab12p, tb12pValue, lab5p, tb5pValue, labTotalPower, tbTotalPower, checkShowTotalPower);
            groupBox10 = Arrange(new GroupBox(), "Module Status", 2, labFaults, labTempStatus, bFaultReset, new Label(), label13, labOutModeValue);
            groupBox5 = Arrange(new GroupBox(), "Trigger Input", 2, labTriggerInLight, labelTriggerInStatus);
            panel1 = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 290, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            panel1.Controls.AddRange(new Control[] { groupBox9, groupBox10, groupBox5 });

            // ---------------- output control tab ----------------
            bPowerUp = PushButton("Power Up", bPowerUp_Click); bPowerDown = PushButton("Power Down", bPowerDown_Click);
            bZeroOutputs = PushButton("Zero Outputs", bZeroOutputs_Click); bNominalOutputs = PushButton("Nominal Outputs", bNominalOutputs_Click);
            groupBox3 = Arrange(new GroupBox(), "Power", 2, bPowerUp, bPowerDown, bZeroOutputs, bNominalOutputs);
            labPort1ManualControl = Caption("12v Output (mV)"); labPort2ManualControl = Caption("5v Output (mV)");
            numeric12vDcLevel = NumberBox(numeric12vDcLevel_ValueChanged); numeric5vDcLevel = NumberBox(numeric5vDcLevel_ValueChanged);
            groupBox1 = Arrange(new GroupBox(), "Output Levels", 2, labPort1ManualControl, numeric12vDcLevel, labPort2ManualControl, numeric5vDcLevel);
            label4 = Caption("Output Pattern");
            bEditPatterns = PushButton("Edit Patterns", bEditPatterns_Click);
            bRunPattern1 = PushButton("Run Pattern", bRunPattern1_Click); bStopPattern = PushButton("Stop Pattern", bStopPattern_Click);
            checkPatEndMode = CheckOption("Pattern End Mode");
            checkPatEndMode.Visible = false;    // not used by the screen
            groupBox8 = Arrange(new GroupBox(), "Pattern", 2, label4, bEditPatterns, bRunPattern1, checkPatEndMode);
            groupBox8.Controls.Add(bStopPattern);   // in the place of Run Pattern, shown while a pattern runs
            bStopPattern.Location = bRunPattern1.Location;
            bStopPattern.Visible = false;
            bManualTrigger = PushButton("Record Enable", bManualTrigger_Click); bStopRecord = PushButton("Stop Recording", bStopRecord_Click);
            bOpenRecord = PushButton("Open Record", bOpenRecord_Click);
            labRecState = Caption("Buffer"); labBufferStatus = Light("STOPPED"); labMemState = Caption("Memory"); labMemoryState = Light("EMPTY");
            groupBox2 = Arrange(new GroupBox(), "Recording", 2, bManualTrigger, bStopRecord, bOpenRecord, new Label(), labRecState, labBufferStatus, labMemState, labMemoryState);
            tabPage1 = TabOf("Output Control", groupBox3, groupBox1, groupBox8, groupBox2);

            // ---------------- recording and triggers tab ----------------
            label8 = Caption("Averaging"); comboAveMode = ChoiceBox(comboAveMode_SelectedIndexChanged);
            checkRecord12v = CheckOption("Record 12v Voltage", checkRecord_CheckedChanged); checkRecord12i = CheckOption("Record 12v Current", checkRecord_CheckedChanged);
            checkRecord5v = CheckOption("Record 5v Voltage", checkRecord_CheckedChanged); checkRecord5i = CheckOption("Record 5v Current", checkRecord_CheckedChanged);
            label6 = Caption("Memory Depth (%)"); numericMemoryDepth = NumberBox(numericMemoryDepth_ValueChanged, 1, 100);
            label7 = Caption("Record Time"); tbRecordTime = ReadOut();
            labPreTrigBuffer = Caption("Pre-Trigger (%)"); numericPreRecord = NumberBox(numericPreRecord_ValueChanged, 0, 100);
            groupBox6 = Arrange(new GroupBox(), "Record Settings", 2, label8, comboAveMode, checkRecord12v, checkRecord12i, checkRecord5v, checkRecord5i,
                label6, numericMemoryDepth, label7, tbRecordTime, labPreTrigBuffer, numericPreRecord);
            label9 = Caption("Record Trigger Mode"); comboRecordTriggerMode = ChoiceBox(comboRecordTriggerMode_SelectedIndexChanged);
            label16 = Caption("Record Trigger Type"); comboRecordTriggerType = ChoiceBox(comboRecordTriggerType_SelectedIndexChanged);
            labExtRunTriggerMode = Caption("Pattern Trigger Mode"); comboPatternTriggerMode = ChoiceBox(comboPatternTriggerMode_SelectedIndexChanged);
            labExtRunTriggerType = Caption("Pattern Trigger Type"); comboPatternTriggerType = ChoiceBox(comboPatternTriggerType_SelectedIndexChanged);
            labPowerTriggerMode = Caption("Power-Up Trigger Mode"); comboPowerTriggerMode = ChoiceBox(comboPowerTriggerMode_SelectedIndexChanged);
            groupBox7 = Arrange(new GroupBox(), "Triggers", 2, label9, comboRecordTriggerMode, label16, comboRecordTriggerType, labExtRunTriggerMode, comboPatternTriggerMode,
                labExtRunTriggerType, comboPatternTriggerType, labPowerTriggerMode, comboPowerTriggerMode);
            labTriggerOutAction = Caption("Trigger Out Action"); comboTriggerOutAction = ChoiceBox(comboTriggerOutAction_SelectedIndexChanged);
            label5 = Caption("Current"); label15 = Caption("Power");
            labTrigOutThresh_1 = Caption("12v Channel Thresholds"); labTrigOutThresh_2 = Caption("5v Channel Thresholds");
            numeric12vCurrentThresh = NumberBox(threshold12vCurrent_Changed); comboTrigOut12vCurrent = ChoiceBox(threshold12vCurrent_Changed, "uA", "mA"); cb12vCurrThreshDisable = CheckOption("Off", threshold12vCurrent_Changed);
            numeric12vPowerThresh = NumberBox(threshold12vPower_Changed); comboTrigOut12vPower = ChoiceBox(threshold12vPower_Changed, "nW", "uW", "mW"); cb12vPowerThreshDisable = CheckOption("Off", threshold12vPower_Changed);
            numeric5vCurrentThresh = NumberBox(threshold5vCurrent_Changed); comboTrigOut5vCurrent = ChoiceBox(threshold5vCurrent_Changed, "uA", "mA"); cb5vCurrThreshDisable = CheckOption("Off", threshold5vCurrent_Changed);
            numeric5vPowerThresh = NumberBox(threshold5vPower_Changed); comboTrigOut5vPower = ChoiceBox(threshold5vPower_Changed, "nW", "uW", "mW"); cb5vPowerThreshDisable = CheckOption("Off", threshold5vPower_Changed);
            groupTriggerOutAction = Arrange(new GroupBox(), "Trigger Out", 4, labTriggerOutAction, comboTriggerOutAction, new Label(), new Label(),
                labTrigOutThresh_1, new Label(), new Label(), new Label(),
                label5, numeric12vCurrentThresh, comboTrigOut12vCurrent, cb12vCurrThreshDisable, Caption("Power"), numeric12vPowerThresh, comboTrigOut12vPower, cb12vPowerThreshDisable,
                labTrigOutThresh_2, new Label(), new Label(), new Label(),
                Caption("Current"), numeric5vCurrentThresh, comboTrigOut5vCurrent, cb5vCurrThreshDisable, label15, numeric5vPowerThresh, comboTrigOut5vPower, cb5vPowerThreshDisable);
            tabPage2 = TabOf("Recording and Triggers", groupBox6, groupBox7, groupTriggerOutAction);

            // ---------------- configuration tab ----------------
            labOutputLimit12v = Caption("12v Voltage"); numeric12vOutputVoltageLimit = NumberBox(numeric12vOutputVoltageLimit_ValueChanged);
            labOutputLimit5v = Caption("5v Voltage"); numeric5vOutputVoltageLimit = NumberBox(numeric5vOutputVoltageLimit_ValueChanged);
            groupOutputLimit = Arrange(new GroupBox(), "Output Voltage Limits (mV)", 2, labOutputLimit12v, numeric12vOutputVoltageLimit, labOutputLimit5v, numeric5vOutputVoltageLimit);
            checkOutputPulldown12v = CheckOption("12v Output Pull-Down Enable", checkOutputPulldown12v_CheckedChanged);
            checkOutputPulldown5v = CheckOption("5v Output Pull-Down Enable", checkOutputPulldown5v_CheckedChanged);
            checkOutputCaps12v = CheckOption("12v Output Capacitance Enable", checkOutputCaps12v_CheckedChanged);
            checkOutputCaps5v = CheckOption("5v Output Capacitance Enable", checkOutputCaps5v_CheckedChanged);
            groupOutputConfig = Arrange(new GroupBox(), "Output Configuration", 1, checkOutputPulldown12v, checkOutputPulldown5v, checkOutputCaps12v, checkOutputCaps5v);
            labOutputMode = Caption("Output Mode"); comboOutputMode = ChoiceBox(comboOutputMode_SelectedIndexChanged);
            groupBox4 = Arrange(new GroupBox(), "Output Mode", 2, labOutputMode, comboOutputMode);
            tabPage3 = TabOf("Configuration", groupOutputLimit, groupOutputConfig, groupBox4);

            tabControl1 = new TabControl { Dock = DockStyle.Bottom, Height = 280 };
            tabControl1.TabPages.AddRange(new[] { tabPage1, tabPage2, tabPage3 });

            // ---------------- form ----------------
            Text = "TestMonkey 2";
            ClientSize = new Size(1060, 720);
            MinimumSize = new Size(800, 600);
            MainMenuStrip = menuMain;
            Controls.AddRange(new Control[] { chartPushVoltage, panel1, tabControl1, menuMain });
            FormClosing += PowerMainScreen_FormClosing;
            Resize += PowerMainScreen_Resize;
        }

        private static ToolStripMenuItem MenuCommand(string Text, System.EventHandler Click)
        {
            return new ToolStripMenuItem(Text, null, Click);
        }

        private static Label Caption(string Text)
        {
            return new Label { Text = Text, AutoSize = true };
        }

        /// <summary>A status light: a coloured box whose text the screen changes</summary>
        private static Label Light(string Text)
        {
            return new Label { Text = Text, Size = new Size(110, 36), BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Gray };
        }

        private static TextBox ReadOut()
        {
            return new TextBox { ReadOnly = true, Width = 110 };
        }

        private static Button PushButton(string Text, System.EventHandler Click)
        {
            Button Button = new Button { Text = Text, Width = 120 };
            Button.Click += Click;
            return Button;
        }

        private static CheckBox CheckOption(string Text, System.EventHandler Changed = null)
        {
            CheckBox Check = new CheckBox { Text = Text, AutoSize = true };
            Check.CheckedChanged += Changed;
            return Check;
        }

        private static NumericUpDown NumberBox(System.EventHandler Changed, int Minimum = 0, int Maximum = int.MaxValue)
        {
            NumericUpDown Number = new NumericUpDown { Minimum = Minimum, Maximum = Maximum, Width = 110 };
            Number.ValueChanged += Changed;
            return Number;
        }

        private static ComboBox ChoiceBox(System.EventHandler Changed, params object[] Items)
        {
            ComboBox Choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Items.Length > 0 ? 60 : 150 };
            Choice.Items.AddRange(Items);
            Choice.SelectedIndexChanged += Changed;
            return Choice;
        }

        /// <summary>Lays the controls out in the box in rows of the given number of columns, each column as wide as its widest control</summary>
        private static GroupBox Arrange(GroupBox Box, string Text, int Columns, params Control[] Children)
        {
            int[] Widths = new int[Columns];
            foreach (Label Caption in Children.OfType<Label>().Where(L => L.AutoSize)) Caption.Height = Caption.PreferredSize.Height;     // the height it takes once shown
            for (int i = 0; i < Children.Length; i++)
                Widths[i % Columns] = Math.Max(Widths[i % Columns], Math.Max(Children[i].Width, Children[i].PreferredSize.Width));
            int Top = 20;
            for (int Row = 0; Row * Columns < Children.Length; Row++)
            {
                Control[] Cells = Children.Skip(Row * Columns).Take(Columns).ToArray();
                int Height = Cells.Max(C => C.Height), Left = 8;
                for (int Column = 0; Column < Cells.Length; Column++)
                {
                    Cells[Column].Location = new Point(Left, Top + (Height - Cells[Column].Height) / 2);
                    Left += Widths[Column] + 6;
                }
                Top += Height + 4;
            }
            Box.Text = Text;
            Box.Size = new Size(Widths.Sum() + 6 * Columns + 10, Top + 6);
            Box.Controls.AddRange(Children);
            return Box;
        }

        private static TabPage TabOf(string Text, params Control[] Groups)
        {
            FlowLayoutPanel Flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            Flow.Controls.AddRange(Groups);
            TabPage Page = new TabPage(Text);
            Page.Controls.Add(Flow);
            return Page;
        }
    }
}
