/*
 * A Windows Forms main window for a power switch module with two outputs, port 0 shown as 12V and
 * port 1 as 5V or 3V3. OutputMeasurementProcess_Tick reads cable and output mode, voltage, current
 * and power, writes them to text boxes and a rolling chart table, and then turns the module's
 * run-interrupt status string into trigger, buffer and memory indicators. SelfTestProcess_Tick
 * rebuilds the temperature warning and fault lists on each call, colours the two status labels and
 * refreshes the power buttons. SetupAfterConnection must run once a device is connected: it hooks
 * script logging, reads port data and measurements, then calls SyncAllFromDevice.
 * SyncAllFromDevice raises mIsSyncing while the controls are refilled from the module.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Security.Permissions;
using System.Windows.Forms;
using Renmeza.Torridon.Helpers;
using Renmeza.Torridon.LookAndFeel;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Controls;
using Renmeza.Torridon.StandardModules;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Renmeza.Torridon.ModuleSelector;

namespace TestMonkey
{
    /*******************************************
     * This screen is for the Power Switch module
         * Main menu based
         * Contains manual on/off, scripts etc
         */
    public partial class PowerMainScreen : AbstractMainScreen
    {
        /***************************
         * Power Module Specific Variables
         * 
         *  mModule : Reference to the Renmeza Library TorridonPowerModule Class, allowing them to be reused across any screen
         **************************/
        internal Renmeza.Torridon.StandardModules.TorridonPowerModule mModule;
        private Renmeza.Torridon.Controls.SyncSplash mSyncWaitDialog = null;        //waiting screen to be displayed to indicate initial sync (slow)
        /// <summary>
        /// Holds script log lines while no execute dialog is open; LogScriptLine appends here, and
        /// the constructor creates the list.
        /// </summary>
        private List<CommsLogLine> mScriptLog = null;
        /// <summary>
        /// The "= null" initializer binds only to mTemperatureWarnings; the constructor creates
        /// both lists. SelfTestProcess_Tick clears and refills both lists on each call, so they
        /// only describe the latest check.
        /// </summary>
        private List<string> mModuleFaults, mTemperatureWarnings = null;
        /// <summary>
        /// When this dialog exists and is not disposed, LogScriptLine sends script lines straight
        /// to it instead of buffering them in mScriptLog.
        /// </summary>
        private ScriptExecuter mExecuteDialog = null;
        private bool mIsSyncing = false;                                         //flag to block event handlers running while we load from device
        /// <summary>
        /// While this is true, SelfTestProcess_Tick still fills both lists but shows the pass
        /// colours and texts on the temperature and fault labels.
        /// </summary>
        private volatile bool mModuleInitialising = false;                       //flag to block fault processing while the module is initialising

        PowerPatternEditor mOutputEditor = null;
        PowerRecordViewer mRecordViewer = null;
        /// <summary>
        /// Rolling chart source with seven columns in this order: 5V volts, 12V volts, 5V mA, 12V
        /// mA, 5V mW, 12V mW, total mW. Each measurement tick adds one row and removes row 0, so
        /// the row count stays the same across ticks. The axis scaling check reads columns 2 and 3
        /// as currents and 4 and 5 as powers.
        /// </summary>
        DataTable mPushChartData = null;
        public bool mAbsolutePattern = false;

        int mLast5vValue = 0;
        int mLast12vValue = 0;
        int mLast5iValue = 0;
        int mLast12iValue = 0;
        int mLast12pValue = 0;
        int mLast5pValue = 0;
        bool mSkipLogging = false;
        bool mCableChanged = false;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MenuStrip menuMain;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cmdChangeDevice;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem cmdExit;
        private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cmdScriptExecute;
        private System.Windows.Forms.ToolStripMenuItem scriptingToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cmdSendFullState;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cmdHelp;
        private System.Windows.Forms.ToolStripMenuItem cmdShowVersion;
        private System.Windows.Forms.HelpProvider helpProvider1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn5;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn6;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn7;
        private System.Windows.Forms.DataVisualization.Charting.Chart chartPushVoltage;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox tb5vValue;
        private System.Windows.Forms.TextBox tb12vValue;
        private System.Windows.Forms.TextBox tb5iValue;
        private System.Windows.Forms.TextBox tb12iValue;
        private System.Windows.Forms.TextBox tb5pValue;
        private System.Windows.Forms.TextBox tb12pValue;
        private System.Windows.Forms.Label lab12v;
        private System.Windows.Forms.Label lab5v;
        private System.Windows.Forms.Label lab12i;
        private System.Windows.Forms.Label lab5i;
        private System.Windows.Forms.Label lab12p;
        private System.Windows.Forms.Label lab5p;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox checkRecord12i;
        private System.Windows.Forms.CheckBox checkRecord5i;
        private System.Windows.Forms.CheckBox checkRecord12v;
        private System.Windows.Forms.CheckBox checkRecord5v;
        private System.Windows.Forms.Button bFaultReset;
        private System.Windows.Forms.Label labTriggerInLight;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button bEditPatterns;
        private System.Windows.Forms.ComboBox comboAveMode;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label labPort2ManualControl;
        private System.Windows.Forms.Label labPort1ManualControl;
        private System.Windows.Forms.Button bZeroOutputs;
        private System.Windows.Forms.Button bNominalOutputs;
        public System.Windows.Forms.NumericUpDown numeric12vDcLevel;
        public System.Windows.Forms.NumericUpDown numeric5vDcLevel;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button bPowerUp;
        private System.Windows.Forms.Button bPowerDown;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button bOpenRecord;
        private System.Windows.Forms.Button bManualTrigger;
        private System.Windows.Forms.Button bRunPattern1;
        private System.Windows.Forms.Button bStopPattern;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.GroupBox groupTriggerOutAction;
        private System.Windows.Forms.Label labTriggerOutAction;
        private System.Windows.Forms.ComboBox comboTriggerOutAction;
        private System.Windows.Forms.Label labExtRunTriggerType;
        private System.Windows.Forms.ComboBox comboPatternTriggerType;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.ComboBox comboRecordTriggerType;
        private System.Windows.Forms.Label labExtRunTriggerMode;
        private System.Windows.Forms.ComboBox comboPatternTriggerMode;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ComboBox comboRecordTriggerMode;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.Label labTrigOutThresh_2;
        private System.Windows.Forms.Label labTrigOutThresh_1;
        private System.Windows.Forms.NumericUpDown numeric12vPowerThresh;
        private System.Windows.Forms.NumericUpDown numeric5vPowerThresh;
        private System.Windows.Forms.NumericUpDown numeric12vCurrentThresh;
        private System.Windows.Forms.NumericUpDown numeric5vCurrentThresh;
        private System.Windows.Forms.GroupBox groupOutputLimit;
        private System.Windows.Forms.Label labOutputLimit12v;
        private System.Windows.Forms.Label labOutputLimit5v;
        private System.Windows.Forms.NumericUpDown numeric5vOutputVoltageLimit;
        private System.Windows.Forms.NumericUpDown numeric12vOutputVoltageLimit;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.CheckBox cb5vCurrThreshDisable;
        private System.Windows.Forms.CheckBox cb5vPowerThreshDisable;
        private System.Windows.Forms.CheckBox cb12vCurrThreshDisable;
        private System.Windows.Forms.CheckBox cb12vPowerThreshDisable;
        private System.Windows.Forms.NumericUpDown numericPreRecord;
        private System.Windows.Forms.Label labPreTrigBuffer;
        private System.Windows.Forms.Label labMemoryState;
        private System.Windows.Forms.Label labRecState;
        private System.Windows.Forms.Label labMemState;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.Button bStopRecord;
        private System.Windows.Forms.Label labPowerTriggerMode;
        private System.Windows.Forms.ComboBox comboPowerTriggerMode;
        private System.Windows.Forms.GroupBox groupOutputConfig;
        private System.Windows.Forms.CheckBox checkOutputCaps12v;
        private System.Windows.Forms.CheckBox checkOutputPulldown12v;
        private System.Windows.Forms.CheckBox checkOutputCaps5v;
        private System.Windows.Forms.CheckBox checkOutputPulldown5v;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox tbRecordTime;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.NumericUpDown numericMemoryDepth;
        private System.Windows.Forms.ComboBox comboTrigOut5vCurrent;
        private System.Windows.Forms.ComboBox comboTrigOut5vPower;
        private System.Windows.Forms.ComboBox comboTrigOut12vCurrent;
        private System.Windows.Forms.ComboBox comboTrigOut12vPower;
        private System.Windows.Forms.Label labOutputMode;
        private System.Windows.Forms.ComboBox comboOutputMode;
        private System.Windows.Forms.Label labTotalPower;
        private System.Windows.Forms.TextBox tbTotalPower;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.CheckBox checkShowTotalPower;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cmdShowDebugLog;
        public System.Windows.Forms.Timer timerPushGraph;
        public System.Windows.Forms.Timer timerStatus;
        private System.Windows.Forms.GroupBox groupBox8;
        private System.Windows.Forms.CheckBox checkPatEndMode;
        private System.Windows.Forms.Label labFaults;
        private System.Windows.Forms.GroupBox groupBox9;
        private System.Windows.Forms.Label labBufferStatus;
        private System.Windows.Forms.Label labTempStatus;
        private System.Windows.Forms.GroupBox groupBox10;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label labOutModeValue;
        private System.Windows.Forms.Label labelTriggerInStatus;

        /// <summary>
        /// Indicator colours used by SelfTestProcess_Tick: PassColor for OK, WarnColor for a
        /// temperature in the warning band, and FailColor for a cutoff-level temperature or any
        /// reported module fault.
        /// </summary>
        Color PassColor = Color.Green;
        Color WarnColor = Color.Yellow;
        Color FailColor = Color.Orange;
        Color TripColor = Color.Red;

        /// <summary>
        /// Constructor method.  Calls VisualStdioinitialise routines.
        /// </summary>
        public PowerMainScreen(Renmeza.Torridon.StandardModules.TorridonPowerModule Module, InternalController ParentClass) : base(Module, ParentClass)
        {
            //Initialize the visual designer Window
            InitializeComponent();

            // Puts every per-session field into a known state after the designer controls exist.
            // The base constructor receives the module and parent controller.
            mEventView = null;
            mSyncWaitDialog = null;
            mScriptLog = null;
            mExecuteDialog = null;
            mIsSyncing = false;                     //may be changed below
            mModuleInitialising = false;
            mCableChanged = false;

            mAbsolutePattern = false;

            // The lists are created here so that LogScriptLine and SelfTestProcess_Tick can call
            // Add and Clear without null checks.
            mScriptLog = new List<CommsLogLine>();
            mModuleFaults = new List<string>();
            mTemperatureWarnings = new List<string>();

            mLast5vValue = 0;
            mLast12vValue = 0;
            mLast5iValue = 0;
            mLast12iValue = 0;
            mLast12pValue = 0;
            mLast5pValue = 0;
            mSkipLogging = false;
        }
#region Functions for UI Event Handlers
        /// <summary>
        /// Sends one script line to up to two places. Unless a sync is running, the line goes to
        /// the open execute dialog or is buffered in mScriptLog. Whether or not a sync is running,
        /// it also goes to the event view when that is open. Any exception is swallowed.
        /// </summary>
        void LogScriptLine(string Text, CommsLogLine_Type Type)
        {
            try
            {
                // Lines produced while syncing are dropped from the script record but still reach
                // the event view below.
                if (!mIsSyncing)
                {
                    // A closed dialog leaves a disposed object in the field, so IsDisposed is
                    // checked as well as null.
                    if (mExecuteDialog != null && !mExecuteDialog.IsDisposed)
                    {
                        mExecuteDialog.AppendLogLine(new CommsLogLine (Type, Text));
                    }
                    else
                    {
                        mScriptLog.Add(new CommsLogLine(Type, Text));
                    }
                }
                // The event view is not gated by mIsSyncing, so commands sent during a sync are
                // still visible there.
                if ((mEventView != null) && (!mEventView.IsDisposed))
                {
                    mEventView.LogLine(Text, Type);
                }
            }
            catch 
            {
                // If the event view was disposed between the check and the call, the reference is
                // dropped so later calls skip it.
                if (mEventView != null && mEventView.IsDisposed)
                {
                    mEventView = null;
                }
            }
        }

        /// <summary>
        /// Called by Process_Tick timer.  The measurements are taken in a separate thread to the main window so you don't have to wait to get the
        /// power measurement to see the GUI.  This is the method that is then called by that thread when the values are retrieved.
        /// </summary>
        private void OutputMeasurementProcess_Tick()
        {
            List<TorridonPowerModule.OutputMeasurementValue> measurementList;

            //Whether to show measurements not read from startup or left on 
            bool show5Volt = false;
            // These become true only when the device reports a power reading for that port.
            // Otherwise power is computed below from voltage times current.
            bool show12Volt = false;

            // Latest voltages in mV. They stay 0 for a port the device did not report this tick.
            int outputVal5v = 0;
            int outputVal12v = 0;

            float outputCurrent5v = 0;
            float outputCurrent12v = 0;
            float outputPower5v = 0;
            float outputPower12v = 0;

            // Y-axis ceiling for the current and power chart areas. It is kept only while every
            // charted value stays at or below it; otherwise the axis scales automatically.
            int maxGraphValue = mModule.Model_GetGraphDisplayMin();
            // Both flags start true and are cleared by any row that exceeds maxGraphValue. Despite
            // the names, each flag covers both ports.
            bool scaleTo5vCurrent = true;
            bool scaleTo5vPower = true;

            bool runState = false;

            string triggerStatus = null;

            //Detect EEPROM update of detailed mode if output disabled or if we only have a de-rated cable
            String outMode;
            mModule.GetOutputMode(out outMode, false);
            // The cable check runs when FixtureModeChangeFlag is false or the reported mode is
            // "UNKNOWN".
            if (!mModule.FixtureModeChangeFlag || outMode == "UNKNOWN")
            {
                mModule.CheckCableStatus(out outMode);
                // On a cable change the output mode is read again, the detailed mode is refreshed,
                // and the control options and labels are rebuilt before the combo is reselected.
                // mCableChanged stays true only while this block runs.
                if (mModule.CableStatusChanged)
                {
                    mCableChanged = true;
                    mModule.GetOutputMode(out outMode, true);
                    mModule.RefreshDetailedOutputMode();
                    SetControlOptions();
                    SetControlLabels();
                    if (mModule.CableState != Renmeza.Torridon.StandardModules.TorridonPowerModule.CableStatus.Unknown)
                    {
                        // With a known cable state the combo shows the mode text returned by the
                        // module.
                        comboOutputMode.SelectedItem = outMode;
                    }
                    else
                    {
                        // Clearing the selection raises the combo's change event. mIsSyncing is
                        // raised around it so that the change counts as a sync rather than a user
                        // edit.
                        mIsSyncing = true;
                        comboOutputMode.SelectedIndex = -1;
                        mIsSyncing = false;
                    }
                    // Only the "DISABLED" mode changes the buttons here. With outputs disabled
                    // only Power Up is offered; other modes leave both buttons as they were.
                    if (outMode == "DISABLED")
                    {
                        bPowerDown.Enabled = false;
                        bPowerUp.Enabled = true;
                    }
                    mCableChanged = false;
                }
            }

            //Get the output measurements
            mModule.GetOutputMeasurements(out measurementList);

            // A null or empty list leaves the text boxes, chart table and axes unchanged for this
            // tick.
            if (measurementList != null && measurementList.Count > 0)
            {
                foreach (TorridonPowerModule.OutputMeasurementValue measurement in measurementList)
                {
                    // Negative readings are clamped to 0 on the measurement object itself, before
                    // display, before the power calculation and before charting.
                    if (measurement.Value < 0)
                    {
                        measurement.Value = 0;
                    }

                    // "3v3" readings share the 5V boxes, so the second port's readings appear
                    // there whichever name it has.
                    if (measurement.PortName == "5v" || measurement.PortName == "3v3")
                    {
                        if (measurement.MeasType == TorridonPowerModule.OutputMeasureType.Voltage)
                        {
                            tb5vValue.Text = measurement.Value.ToString() + " mV";
                            //Save most recent value for use in pushes
                            outputVal5v = (int)measurement.Value;
                        }
                        else if (measurement.MeasType == TorridonPowerModule.OutputMeasureType.Current)
                        {
                            tb5iValue.Text = measurement.Value.ToString() + " mA";
                            //Save most recent value for use in pushes
                            outputCurrent5v = measurement.Value;
                        }
                        else if (measurement.MeasType == TorridonPowerModule.OutputMeasureType.Power)
                        {
                            tb5pValue.Text = measurement.Value.ToString() + " mW";
                            show5Volt = true;
                            //Save most recent value for use in pushes - direct to mW
                            outputPower5v = (int)measurement.Value;
                        }
                    }
                    else if (measurement.PortName == "12v")
                    {
                        if (measurement.MeasType == TorridonPowerModule.OutputMeasureType.Voltage)
                        {
                            tb12vValue.Text = measurement.Value.ToString() + " mV";
                            //Save most recent value for use in pushes
                            outputVal12v = (int)measurement.Value;
                        }
                        else if (measurement.MeasType == TorridonPowerModule.OutputMeasureType.Current)
                        {
                            tb12iValue.Text = measurement.Value.ToString() + " mA";
                            //Save most recent value for use in pushes
                            outputCurrent12v = measurement.Value;
                        }
                        else if (measurement.MeasType == TorridonPowerModule.OutputMeasureType.Power)
                        {
                            tb12pValue.Text = measurement.Value.ToString() + " mW";
                            show12Volt = true;
                            //Save most recent value for use in pushes - direct to mW
                            outputPower12v = (int)measurement.Value;
                        }
                    }
                }

                //Cope with scripts setting current or voltage but no power
                if (!show5Volt)
                {
                    // Power in mW is mA times mV divided by 1000. For example, 500 mA at 5000 mV
                    // gives 500 * 5000 / 1000 = 2500 mW, shown as "2500.00 mW".
                    outputPower5v = (float)(System.Convert.ToDouble(outputCurrent5v) * System.Convert.ToDouble(outputVal5v) / 1000.0);
                    tb5pValue.Text = outputPower5v.ToString("0.00#") + " mW";
                }
                if (!show12Volt)
                {
                    outputPower12v = (float)(System.Convert.ToDouble(outputCurrent12v) * System.Convert.ToDouble(outputVal12v) / 1000.0);
                    tb12pValue.Text = outputPower12v.ToString("0.00#") + " mW";
                }
     
                // Total power is the sum of the two port powers, whether each came from the device
                // or was computed above.
                tbTotalPower.Text = (outputPower5v + outputPower12v).ToString("0.00#") + " mW";
                //Update graph data table
                mPushChartData.Rows.Add(outputVal5v / 1000f, outputVal12v / 1000f, outputCurrent5v, outputCurrent12v, outputPower5v, outputPower12v, (outputPower5v + outputPower12v));
                // Removing the oldest row keeps the table length fixed, so the chart scrolls by
                // one sample per tick.
                mPushChartData.Rows.RemoveAt(0);
                for (int count = 0; count < mPushChartData.Rows.Count; count++)
                {
                    // Convert.ToInt32 rounds each cell before comparing. For example, with
                    // maxGraphValue 100, a 12V current of 150 mA in any row clears
                    // scaleTo5vCurrent and releases the current axis ceiling.
                    if ((Convert.ToInt32(mPushChartData.Rows[count][2]) > maxGraphValue) || (Convert.ToInt32(mPushChartData.Rows[count][3]) > maxGraphValue))
                    {
                        scaleTo5vCurrent = false;
                    }
                    if ((Convert.ToInt32(mPushChartData.Rows[count][4]) > maxGraphValue) || (Convert.ToInt32(mPushChartData.Rows[count][5]) > maxGraphValue))
                    {
                        scaleTo5vPower = false;
                    }
                }
                if (scaleTo5vCurrent)
                {
                    this.chartPushVoltage.ChartAreas["CurrentArea"].AxisY.Maximum = maxGraphValue;
                }
                else
                {
                    // Double.NaN restores the chart's automatic maximum for the axis.
                    this.chartPushVoltage.ChartAreas["CurrentArea"].AxisY.Maximum = Double.NaN;
                }
                if (scaleTo5vPower)
                {
                    this.chartPushVoltage.ChartAreas["PowerArea"].AxisY.Maximum = maxGraphValue;
                }
                else
                {
                    this.chartPushVoltage.ChartAreas["PowerArea"].AxisY.Maximum = Double.NaN;
                }
            }

            // Run-interrupt status is only queried on models with an output voltage limit. The
            // status is one string of tokens tested with Contains, so several flags can be present
            // at once.
            if (mModule.Model_OutputVoltageLimit_Present())
            {
                mModule.CheckRunInterruptStatus(out triggerStatus);
                // The trigger-in light is light green while "TRIGGERED" appears anywhere in the
                // status and grey otherwise.
                if (triggerStatus.Contains("TRIGGERED"))
                {
                    labelTriggerInStatus.BackColor = Color.LightGreen;
                }
                else
                {
                    labelTriggerInStatus.BackColor = Color.Gray;
                }
                //if detecting cable status - do we have a new output mode?
                if (triggerStatus.Contains("FIX_CHANGE"))
                {
                    mCableChanged = true;
                    mModule.GetOutputMode(out outMode, true);
                    mModule.RefreshDetailedOutputMode();
                    SetControlLabels();
                    if (mModule.CableState != Renmeza.Torridon.StandardModules.TorridonPowerModule.CableStatus.Unknown)
                    {
                        comboOutputMode.SelectedItem = outMode;
                    }
                    else
                    {
                        mIsSyncing = true;
                        comboOutputMode.SelectedIndex = -1;
                        mIsSyncing = false;
                    }
                    if (outMode == "DISABLED")
                    {
                        bPowerDown.Enabled = false;
                        bPowerUp.Enabled = true;
                    }
                    mCableChanged = false;
                }
                //could be auto-off
                if (triggerStatus.Contains("COMPLETE"))
                {
                    // When "COMPLETE" is reported, all measurements and screen controls are
                    // re-read so the window matches the module's new output state.
                    UpdateAllMeasurements();
                    UpdateScreenControls();
                }

                //Update rec buffer status  - not present in earlier FW hence check with "Contains()"
                if (triggerStatus.Contains("M_BUFF"))
                {
                    labBufferStatus.BackColor = Color.Orange;
                    labBufferStatus.Text = "PRE-FILL";
                }
                else if (triggerStatus.Contains("M_DONE"))
                {
                    labBufferStatus.BackColor = Color.Green;
                    labBufferStatus.Text = "READY";
                }
                else if (triggerStatus.Contains("M_TRIG"))
                {
                    labBufferStatus.BackColor = Color.Green;
                    labBufferStatus.Text = "TRIGGERED";
                }
                else //WAIT or unknown
                {
                    labBufferStatus.BackColor = Color.Gray;
                    labBufferStatus.Text = "STOPPED";
                }

                //Update recording buffer status  - not present in earlier FW hence check with "Contains()"
                if (triggerStatus.Contains("R_PART"))
                {
                    labMemoryState.BackColor = Color.Orange;
                    labMemoryState.Text = "FILLING";
                }
                else if (triggerStatus.Contains("R_FULL"))
                {
                    labMemoryState.BackColor = Color.Green;
                    labMemoryState.Text = "FULL";
                }
                else //WAIT or unknown
                {
                    labMemoryState.BackColor = Color.Gray;
                    labMemoryState.Text = "EMPTY";
                }
            }

            //We only need to check the power up states if we are using ext power triggering
            //so we can update the button state
            //We get both pattern and recording from one - but state will be stale in the main window till re-read manually
            if (mModule.Model_TriggeringPresent() && mModule.Model_PreTriggerOffset_Present() &&
                comboPowerTriggerMode.SelectedItem != null && comboPowerTriggerMode.SelectedItem.ToString() == "EXTERNAL")
            {
                // The power-up state re-read here decides the buttons: powered outputs offer only
                // Power Down, and unpowered outputs offer only Power Up.
                bool runStateRec;
                mModule.GetPowerUpState(out runStateRec, true);
                if (runStateRec)
                {
                    bPowerDown.Enabled = true;
                    bPowerUp.Enabled = false;
                }
                else
                {
                    bPowerDown.Enabled = false;
                    bPowerUp.Enabled = true;
                }
            }

            // Run and Stop share one spot on the form. Each tick shows one and brings it to the
            // front, according to the pattern run state.
            mModule.GetPatternRunState(out runState, true);
            if (runState)
            {
                this.bRunPattern1.Visible = false;
                this.bStopPattern.Visible = true;
                this.bStopPattern.BringToFront();
            }
            else
            {
                this.bRunPattern1.Visible = true;
                this.bRunPattern1.BringToFront();
                this.bStopPattern.Visible = false;
            }
        }

        /* Process all the events in the callback for reading and checking temperatures and currents */
        private void SelfTestProcess_Tick()
        {
            // Reads three temperatures and two module issue lists, fills mTemperatureWarnings and
            // mModuleFaults, colours the two status labels and, if anything is wrong, refreshes
            // the power buttons.
            List<String> issueList;
            int fetTemperature12v;
            int fetTemperature5v;
            int unitTemperature;
            bool GetPowerUp;
            bool faultDetected = false;

            // Clearing first means a cleared condition disappears on the next tick rather than
            // lingering.
            mTemperatureWarnings.Clear();
            mModuleFaults.Clear();


            //check for a local fet over-temp fault
            if (mModule.GetPortTemperatureMeasurement(mModule.Model_GetPort(0).PortName, out fetTemperature12v).Status == CommandResponse_Status.Success)
            {
                // The warning band is from FetWarningTemp up to but not including FetCutoffTemp;
                // at or above the cutoff it counts as a fault. For example, with a warning level
                // of 80 and a cutoff of 100, a reading of 85 warns and a reading of 100 fails.
                if (fetTemperature12v >= mModule.FetWarningTemp && fetTemperature12v < mModule.FetCutoffTemp)
                {
                    mTemperatureWarnings.Add("12V FET Temperature is elevated");
                }
                else if (fetTemperature12v >= mModule.FetCutoffTemp)
                {
                    faultDetected = true;
                    mTemperatureWarnings.Add("12V FET Temperature near cut-off level");
                }
            }

            if (mModule.GetPortTemperatureMeasurement(mModule.Model_GetPort(1).PortName, out fetTemperature5v).Status == CommandResponse_Status.Success)
            {
                if (fetTemperature5v >= mModule.FetWarningTemp && fetTemperature5v < mModule.FetCutoffTemp)
                {
                    // Port 1's messages use its own port name in upper case, so they read "5V" or
                    // "3V3".
                    mTemperatureWarnings.Add(mModule.Model_GetPort(1).PortName.ToUpper() + " FET Temperature is elevated");
                }
                else if (fetTemperature5v >= mModule.FetCutoffTemp)
                {
                    faultDetected = true;
                    mTemperatureWarnings.Add(mModule.Model_GetPort(1).PortName.ToUpper() + " FET Temperature near cut-off level");
                }
            }

            //check for unit over-temp
            if (mModule.GetPortTemperatureMeasurement("Unit", out unitTemperature).Status == CommandResponse_Status.Success)
            {
                // The unit sensor uses the same banding with the separate UnitWarningTemp and
                // UnitCutoffTemp levels.
                if (unitTemperature >= mModule.UnitWarningTemp && unitTemperature < mModule.UnitCutoffTemp)
                {
                    mTemperatureWarnings.Add("Unit Temperature is elevated");
                }
                else if (unitTemperature >= mModule.UnitCutoffTemp)
                {
                    faultDetected = true;
                    mTemperatureWarnings.Add("Unit Temperature near cut-off level");
                }
            }

            //Other fault detected by module
            if (mModule.GetFaultState(out issueList).Status == CommandResponse_Status.Success &&
                issueList != null && issueList.Count > 0 && (issueList[0].Trim().ToLower() != "ok"))
            {
                // A first entry of "ok", compared trimmed and case-insensitively, means no faults.
                // Otherwise the whole list is added, including every entry after the first.
                mModuleFaults.AddRange(issueList);
            }

            //check for overall test status failures
            if (mModule.GetTestState(out issueList).Status == CommandResponse_Status.Success &&
                issueList != null && issueList.Count > 0 && (issueList[0] != "OK"))
            {
                // The test state list is compared against exactly "OK" and merged without
                // duplicating entries already taken from the fault state.
                foreach (String issue in issueList)
                {
                    if (!mModuleFaults.Contains(issue))
                    {
                        mModuleFaults.Add(issue);
                    }
                }
            }

            // Any temperature warning sets faultDetected below, so the power buttons are refreshed
            // even for a warning-band reading. The label shows FailColor only when a cutoff-level
            // reading was seen.
            if (!mModuleInitialising && mTemperatureWarnings.Count > 0)
            {
                if (faultDetected)
                {
                    labTempStatus.BackColor = FailColor;
                    labTempStatus.Text = "Temperature\nFAIL";
                }
                else
                {
                    labTempStatus.BackColor = WarnColor;
                    labTempStatus.Text = "Temperature\nHIGH";
                }
                toolTip1.SetToolTip(labTempStatus, "Click to view details");
                 faultDetected = true;
            }
            else
            {
                labTempStatus.BackColor = PassColor;
                labTempStatus.Text = "Temperature\nOK";
                toolTip1.SetToolTip(labTempStatus, "FET and Unit Temperature are good");
            }

            // Any entry from either module list shows the failure indicator, unless the module is
            // initialising.
            if (!mModuleInitialising && mModuleFaults.Count > 0)
            {
                labFaults.BackColor = FailColor;
                labFaults.Text = "FAILURE\nDETECTED";
                toolTip1.SetToolTip(labFaults, "Click to view failure details");
                faultDetected = true;
            }
            else
            {
                labFaults.BackColor = PassColor;
                labFaults.Text = "Test Status\nOK";
                toolTip1.SetToolTip(labFaults, "No failures");
            }

            //If interrupt on run detected that we have a fault we may need to update the on/off buttons when things change
            if (faultDetected)
            {
                // The power-up state is only read on ticks where a warning or fault was seen, and
                // it sets which of the two power buttons is enabled.
                mModule.GetPowerUpState(out GetPowerUp, true);
                if (GetPowerUp)
                {
                    bPowerDown.Enabled = true;
                    bPowerUp.Enabled = false;
                }
                else
                {
                    bPowerDown.Enabled = false;
                    bPowerUp.Enabled = true;
                }
            }
        }
#endregion // Functions for UI Event Handlers




#region Connection and Device Sync
        /// <summary>
        /// Builds the title as "TestMonkey 2 - serial - module name". In demo mode " (Demo Mode)"
        /// is appended; otherwise a stored alias is appended when one exists. For example, serial
        /// "ABC123", name "Power" and alias "Bench" give "TestMonkey 2 - ABC123 - Power (Bench)".
        /// </summary>
        private void RefreshWindowTitle()
        {
            string serialNo;
            string windowTitle;
            string alias;

            serialNo = mModule.Device.IdentityInfo.PrimarySerialNumber;
            windowTitle = "TestMonkey 2 - " + serialNo + " - " + mModule.IdentityInfo.Name;
            if (mModule.DemoMode)
            {
                windowTitle += " (Demo Mode)";
            }
            else
            {
                // Any failure to read the stored alias is ignored, and the title is kept without
                // it.
                try
                {
                    alias = Renmeza.Torridon.ModuleSelector.SettingsScreen.GetStoredAlias(serialNo);
                    if (alias != null)
                    {
                        windowTitle += " (" + alias + ")";
                    }
                }
                catch 
                { }
            }

            this.Text = windowTitle;
        }

        /// <summary>
        /// Set up the GUI form when we have a new connection.  Sync events and triggers
        /// </summary>
        public bool SetupAfterConnection()
        {
            // Steps run in order: title, wait cursor and sync dialog, script line hook, port data,
            // measurements, then a full sync. A failed sync is reported through ExceptionThrown
            // but still returns true; only an exception returns false.
            bool success = true;

            try
            {
                //Display serial of device in title bar
                RefreshWindowTitle();

                this.Cursor = Cursors.WaitCursor;
                ShowSyncDialog();

                // Each script line the module sends is passed to mModule_ScriptLineSent.
                mModule.ScriptLineSent += new TorridonPowerModule.ScriptLineSent_Handler(mModule_ScriptLineSent);

                // Port data is read before UpdateAllMeasurements and the sync, which read
                // measurements and settings for those ports.
                mModule.Model_GetPortData();
                UpdateAllMeasurements();

                //Sync control from device history - populate settings without touching device
                if (SyncAllFromDevice() == false)
                {
                    ExceptionThrown("Failed to sync with Module", false, null);
                }
            }
            catch (Exception ex) 
            {
                success = false;
                ExceptionThrown("Failed to setup device after connection", true, ex);
            }

            return success;
        }

        public bool SyncAllFromDevice()
        {
            // Runs in two stages: the module reads its settings from the device, then
            // UpdateScreenControls fills the controls from that cached state without device
            // access. A failing stage returns false after only a trace line, and the finally block
            // still runs.
            bool success = true;
            
            try
            {
                this.Cursor = Cursors.WaitCursor;
                ShowSyncDialog();
                // The flag is cleared in the finally block, so it cannot stay set after an early
                // return or an exception.
                mIsSyncing = true;       //blocks ui events

                //generic settings from device
                if (mModule.SyncFromDevice().Status != CommandResponse_Status.Success)
                {
                    Trace.TraceInformation("PowerMainScreen.SyncAllFromDevice, Failed to read settings from the device");
                    return false;
                }

                //Next update the gui with window controls state from the synched state - no device access
                if (UpdateScreenControls() == false)
                {
                    Trace.TraceInformation("PowerMainScreen.SyncAllFromDevice, Failed to update screen controls with sync data from device");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceInformation("PowerMainScreen.SyncAllFromDevice, Error while syncing data from device: " + ex.Message);
                // Unlike the early returns, an exception is also shown through ExceptionThrown.
                ExceptionThrown("Error while syncing data from device", false, ex);
                success = false;
            }
            finally
            {
                mIsSyncing = false;      //allow ui events
                this.Cursor = Cursors.Default;
                // Cursor and sync dialog are restored here on every exit path, including the early
                // returns above.
                CloseSyncDialog();
            }

            return success;
        }

        /// <summary>
        /// Sync pattern state in case opening from an app crash
        /// </summary>
        internal void SyncPatternsFromDevice()
        {
            // Reads the pattern points for port 1 and then port 0. The returned lists are not kept
            // here; each command response goes to LogCmdResponse.
            List<PowerModulePort.PowerModulePatternPoint> points;
            LogCmdResponse(mModule.GetPatternPoints(mModule.Model_GetPort(1).PortName, out points, true)); //5v/3v3
            LogCmdResponse(mModule.GetPatternPoints(mModule.Model_GetPort(0).PortName, out points, true)); //12v
        }

        /// <summary>
        /// Update the module after GUI edits - remove need for cycle hardware, but takes effect unless the pattern has been interrupted
        /// or the pattern is not started yet
        /// </summary>
        internal void UpdateModulePatterns()
        {
            // Writes the module's stored pattern points to the device, port 1 first and then port
            // 0, the same order as SyncPatternsFromDevice, logging each response.
            LogCmdResponse(mModule.StorePatternPoints(mModule.Model_GetPort(1).PortName)); //5v/3v3
            LogCmdResponse(mModule.StorePatternPoints(mModule.Model_GetPort(0).PortName)); //12v
        }
#endregion // Connection and Device Sync
    }
}
