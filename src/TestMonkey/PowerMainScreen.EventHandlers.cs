/*
 * Connects the power screen's window and control events to the module object. On load it reads the
 * module's capabilities and current settings, fills, enables or hides controls to match, builds a
 * fixed-length measurement table bound to three stacked chart areas, checks the self-test result
 * and then starts two timers. The graph timer rebinds the chart to that table after each
 * measurement tick, and the status timer drives the self-test check. Most control handlers pass
 * the new value to the module through LogCmdResponse, but only while the Filling property
 * (mIsSyncing or mFormLoading) is false, so load and sync code can set controls without sending
 * anything back. Script lines from the module go to the open execute dialog or else to a capped
 * backlog in mScriptLog, and also to the event view whenever it exists.
 */
using Renmeza.Torridon.StandardModules;
using Renmeza.Torridon.LookAndFeel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TestMonkey
{
    using System.Drawing.Printing;
    using System.Linq;
    using System.Threading;


    public partial class PowerMainScreen : AbstractMainScreen
    {

        //When the form loads, connect to the appropriate type of module
        protected override void OnLoad(object sender, EventArgs e)
        {
            // Any exception while loading goes to ExceptionThrown with true. mFormLoading is
            // cleared only at the very end of this try block, so a load that throws leaves it as
            // it was.
            try
            {
                // When the configured help file is not found, a file name relative to the working
                // directory is used instead. cmdHelp_Click opens whichever namespace is left here.
                if (!File.Exists(helpProvider1.HelpNamespace))
                    helpProvider1.HelpNamespace = @".\TestMonkey2.chm";

                //Create this before events subscribed to for logging
                mEventView = new ScriptLogViewer(mControllerClass);
                // mModule_ScriptLineSent writes to mEventView only when it is non-null and not
                // disposed. Building it first lets the view record the commands issued by the
                // module queries that follow.
                mEventView.EventMode = true;

                // These bounds limit the two DC level spinners. Their ValueChanged handlers send
                // the spinner value cast to int, so these limits also cap what can be sent.
                numeric12vDcLevel.Minimum = 0;
                numeric12vDcLevel.Maximum = 14400;
                numeric5vDcLevel.Minimum = 0;
                numeric5vDcLevel.Maximum = 6000;

                //fill in average drop-down
                comboAveMode.Items.Add("0: No Averaging / 250KHz");
                // The text before the colon in each entry is what
                // comboAveMode_SelectedIndexChanged sends as the averaging mode. For example,
                // choosing "1k: ~4.1mS / 244Hz" sends "1k"; the rest of the entry is for display
                // only.
                comboAveMode.Items.Add("2: 8uS / 125KHz");
                comboAveMode.Items.Add("4: 16uS / 62.5KHz");
                comboAveMode.Items.Add("8: 32uS / 31.25KHz");
                comboAveMode.Items.Add("16: 64uS / 15.63KHz");
                comboAveMode.Items.Add("32: ~0.13mS / 7.81KHz");
                comboAveMode.Items.Add("64: ~0.25mS / 3.91KHz");
                comboAveMode.Items.Add("128: ~0.5mS / 1.95KHz");
                comboAveMode.Items.Add("256: ~1mS / 980Hz");
                comboAveMode.Items.Add("512: ~2mS / 488Hz");
                comboAveMode.Items.Add("1k: ~4.1mS / 244Hz");
                comboAveMode.Items.Add("2k: ~8.2mS / 122Hz");
                comboAveMode.Items.Add("4k: ~16.4mS / 61Hz");
                comboAveMode.Items.Add("8k: ~32.8mS / 30Hz");
                comboAveMode.Items.Add("16k: ~65.5mS / 15Hz");                
                comboAveMode.Items.Add("32k: ~131mS / 7Hz");

                // GetOutputMode fills outMode, then CheckCableStatus overwrites it. The value
                // later selected in comboOutputMode is therefore the one from CheckCableStatus.
                String outMode;
                //Initialise the module objects for REST access
                mModule.GetOutputMode(out outMode, true);
                mModule.CheckCableStatus(out outMode);
                // These calls run before CableState is tested below and before the control set-up
                // that follows, so those steps see the module object's refreshed state.
                mModule.RefreshDetailedOutputMode();

                //realize these updates
                SetControlOptions();
                // This first SetControlOptions call runs without mIsSyncing set, unlike the two
                // later calls that wrap it. Labels and options are applied again after the
                // capability checks and again after SetupAfterConnection and
                // UpdateAllMeasurements, so the controls follow each stage.
                SetControlLabels();

                //handler logging will treat syncAll is non-echoed
                mIsSyncing = true;

                // With an unknown cable state the combo is set to no selection (-1). Otherwise the
                // mode string is assigned. mIsSyncing, set just above, keeps
                // comboOutputMode_SelectedIndexChanged from sending that value back to the module.
                if (mModule.CableState == TorridonPowerModule.CableStatus.Unknown)
                    comboOutputMode.SelectedIndex = -1;
                else
                    comboOutputMode.SelectedItem = outMode;

                // Cleared straight away so that later user changes to the output mode reach the
                // module.
                mIsSyncing = false;

                //Fill in options on present controls which have a blank start
                List<String> modeOptions = mModule.Model_GetRecordTriggerModes();
                // The record trigger mode strings come from the module model.
                // comboRecordTriggerMode_SelectedIndexChanged later sends the chosen text back
                // unchanged.
                foreach (String modeString in modeOptions)
                    comboRecordTriggerMode.Items.Add(modeString);

                //Fill in options
                modeOptions = mModule.Model_GetOutputModeSwitchOptions();
                // The output mode switch list may be null, and then comboOutputMode gets no items
                // here. Each string added is what SetOutputMode receives when the user picks it.
                if (modeOptions != null)
                {
                    foreach (String modOptionString in modeOptions)
                        comboOutputMode.Items.Add(modOptionString);
                }

                //are trigger settings supported?
                if (mModule.Model_TriggeringPresent())
                {
                    //fill in options
                    List<String> triggerOptions = mModule.Model_GetRecordTriggerTypes();
                    // One trigger type list feeds both the record trigger type combo and the
                    // pattern trigger type combo. Both handlers send the chosen text as is.
                    foreach (String triggerString in triggerOptions)
                    {
                        comboRecordTriggerType.Items.Add(triggerString);
                        comboPatternTriggerType.Items.Add(triggerString);
                    }

                    // comboPatternTriggerMode_SelectedIndexChanged only tests for the text
                    // "EXTERNAL". It sends true for that entry and false for "MANUAL".
                    comboPatternTriggerMode.Items.Add("EXTERNAL");
                    comboPatternTriggerMode.Items.Add("MANUAL");

                    // comboPowerTriggerMode_SelectedIndexChanged sends these strings unchanged.
                    // The combo is enabled just below only when pre-trigger offset support is also
                    // present.
                    comboPowerTriggerMode.Items.Add("MANUAL");
                    comboPowerTriggerMode.Items.Add("EXTERNAL");


                    //trigger outputs, and stops?
                    //fill in options
                    triggerOptions = mModule.Model_GetTriggerOutModes();
                    // Trigger-out modes come from the model and are sent by
                    // comboTriggerOutAction_SelectedIndexChanged as text.
                    foreach (String triggerString in triggerOptions)
                        comboTriggerOutAction.Items.Add(triggerString);

                    //is pre-recording present?
                    if (mModule.Model_PreTriggerOffset_Present())
                    {
                        // The power trigger mode label and combo are enabled here only when both
                        // triggering and pre-trigger offset are supported. The no-triggering
                        // branch disables them.
                        labPowerTriggerMode.Enabled = true;
                        comboPowerTriggerMode.Enabled = true;
                    }
                }
                else
                {
                    //disable all controls
                    comboTriggerOutAction.Items.Clear();
                    // With no triggering support, the trigger-out combo holds the single entry
                    // "NONE" and is disabled just below, so no other mode can be chosen from it.
                    comboTriggerOutAction.Items.Add("NONE");

                    //disable all controls
                    comboTriggerOutAction.Enabled = false;

                    //do we have any settings in the threshold box?
                    if (mModule.Model_ThresholdRecordTrigger_Present() == false)
                    {
                        // With neither triggering nor threshold triggering, the trigger-out group
                        // and all four threshold spinners and unit combos are disabled, so
                        // SetThreshold cannot be reached from the screen.
                        groupTriggerOutAction.Enabled = false;

                        numeric12vCurrentThresh.Enabled = false;
                        numeric12vPowerThresh.Enabled = false;
                        numeric5vCurrentThresh.Enabled = false;
                        numeric5vPowerThresh.Enabled = false;

                        labTrigOutThresh_1.Enabled = false;
                        labTrigOutThresh_2.Enabled = false;

                        comboTrigOut12vPower.Enabled = false;
                        comboTrigOut12vCurrent.Enabled = false;
                        comboTrigOut5vPower.Enabled = false;
                        comboTrigOut5vCurrent.Enabled = false;
                    }
                    else
                    {
                        // Threshold triggering on its own keeps the group usable but retitles it.
                        // Only the trigger-out action label and combo are disabled, so the
                        // threshold controls and SetThreshold stay reachable.
                        groupTriggerOutAction.Enabled = true;
                        groupTriggerOutAction.Text = "Threshold Trigger";
                        labTriggerOutAction.Enabled = false;
                        comboTriggerOutAction.Enabled = false;
                    }

                    //disable external triggers
                    comboPatternTriggerMode.Enabled = false;
                    // External pattern triggers, the trigger-in indicator and the power trigger
                    // mode are disabled in both no-triggering cases.
                    comboPatternTriggerType.Enabled = false;
                    labExtRunTriggerMode.Enabled = false;
                    labExtRunTriggerType.Enabled = false;
                    labTriggerInLight.Enabled = false;
                    labelTriggerInStatus.Enabled = false;
                    labPowerTriggerMode.Enabled = false;
                    comboPowerTriggerMode.Enabled = false;
                }

                //over voltage limit supported?
                if (mModule.Model_OutputVoltageLimit_Present())
                {
                    // The voltage limit spinners are editable only when the model reports output
                    // voltage limit support.
                    numeric5vOutputVoltageLimit.Enabled = true;
                    numeric12vOutputVoltageLimit.Enabled = true;
                }
                else
                {
                    // Without limit support the spinners are disabled and their range is widened
                    // to 0..Int32.MaxValue. NumericUpDown.Value throws when set outside
                    // Minimum..Maximum, so any value assigned later during sync falls inside this
                    // range.
                    numeric5vOutputVoltageLimit.Enabled = false;
                    numeric12vOutputVoltageLimit.Enabled = false;
                    numeric5vOutputVoltageLimit.Minimum = 0;
                    numeric5vOutputVoltageLimit.Maximum = Int32.MaxValue;
                    numeric12vOutputVoltageLimit.Minimum = 0;
                    numeric12vOutputVoltageLimit.Maximum = Int32.MaxValue;
                    labOutputLimit12v.Enabled = false;
                    labOutputLimit5v.Enabled = false;
                    groupOutputLimit.Enabled = false;
                }

                //fill in extra controls for record options
                if (mModule.Model_PreTriggerOffset_Present())
                {
                    //pre-trigger recording supported
                    labBufferStatus.Visible = true;
                    // With pre-trigger recording the manual trigger button becomes "Record
                    // Enable". The stop button, the pre-record spinner and the buffer and memory
                    // state labels are shown, so bManualTrigger_Click and bStopRecord_Click can
                    // send SetRecordState true and false.
                    labMemoryState.Visible = true;
                    bManualTrigger.Text = "Record Enable";

                    //pre-trigger offset field
                    numericPreRecord.Visible = true;
                    labPreTrigBuffer.Visible = true;
                    labMemState.Visible = true;
                    labRecState.Visible = true;
                    labMemoryState.Visible = true;
                    labBufferStatus.Visible = true;
                    bStopRecord.Visible = true;
                }
                else
                {
                    //pre-trigger recording not supported
                    labBufferStatus.Visible = false;
                    labMemoryState.Visible = false;
                    // Without pre-trigger recording the same button starts recording straight
                    // away. The stop button is hidden, so bStopRecord_Click cannot be reached from
                    // the screen.
                    bManualTrigger.Text = "Start Recording";
                    toolTip1.SetToolTip(bManualTrigger, "Starts recording the output immediately");

                    //pre-trigger offset field
                    numericPreRecord.Visible = false;
                    labPreTrigBuffer.Visible = false;
                    labMemState.Visible = false;
                    labRecState.Visible = false;
                    labMemoryState.Visible = false;
                    labBufferStatus.Visible = false;
                    bStopRecord.Visible = false;
                }

                // The record time text is read-only in both branches. Only memory depth can be
                // edited, and only when the model supports sizable memory; otherwise the depth is
                // fixed at 100. Setting Value raises numericMemoryDepth_ValueChanged, which sends
                // SetRecordLimit only if Filling is false at that moment.
                if (mModule.Model_MemorySizable_Present())
                {
                    tbRecordTime.ReadOnly = true;
                    numericMemoryDepth.ReadOnly = false;
                }
                else
                {
                    //capture time is fixed
                    numericMemoryDepth.ReadOnly = true;
                    numericMemoryDepth.Value = 100;
                    tbRecordTime.ReadOnly = true;
                }

                //realize these updates
                SetControlLabels();
                // From here on SetControlOptions is wrapped in mIsSyncing. The values it writes
                // into controls are then not echoed to the module by the Filling-guarded handlers,
                // and script lines sent meanwhile are kept out of the script log unless
                // mSkipLogging is set.
                mIsSyncing = true;
                SetControlOptions();
                mIsSyncing = false;

                //Refresh from module connection and controls in main thread

                bool setupOk = SetupAfterConnection();
                // A failed SetupAfterConnection is passed to ExceptionThrown with true, the same
                // flag the load catch block uses.
                if (!setupOk)
                {
                    ExceptionThrown("Failed to setup module correctly", true, null);
                }

                //scripts are only those during initialisation
                mScriptLog.Clear();

                //measurements refreshed from sync
                UpdateAllMeasurements();

                //realize these updates
                SetControlLabels();
                // mScriptLog was emptied just before the measurement refresh. This third pass over
                // labels and options follows UpdateAllMeasurements, so the controls show the
                // freshly read state.
                mIsSyncing = true;
                SetControlOptions();
                mIsSyncing = false;

                //create our table to hold measurement history
                mPushChartData = new DataTable();
                // There are seven float columns, one per chart series. timerPushGraph_Tick rebinds
                // each series to this table's DefaultView on every tick, so whatever rows the
                // table holds at that moment are drawn.
                mPushChartData.Columns.Add("5v Voltage", typeof(float));
                mPushChartData.Columns.Add("12v Voltage", typeof(float));
                mPushChartData.Columns.Add("5v Current", typeof(float));
                mPushChartData.Columns.Add("12v Current", typeof(float));
                mPushChartData.Columns.Add("5v Power", typeof(float));
                mPushChartData.Columns.Add("12v Power", typeof(float));
                mPushChartData.Columns.Add("Total Power", typeof(float));

                // Current readings below 6 are seeded as 0. For example, mLast5iValue 4 gives 0,
                // while 6 or 250 is kept. The two currents go into the rows as int, while the
                // other columns are cast to float.
                int last5i = mLast5iValue < 6 ? 0 : mLast5iValue;
                // Each of the PUSH_CHART_LENGTH rows gets the same last readings, so the chart
                // opens as flat lines. Voltages are divided by 1000, so mLast5vValue 5000 becomes
                // 5.0 on the 0 to 15 V axis. Total Power is the sum of the two power readings, so
                // 200 and 300 give 500.
                int last12i = mLast12iValue < 6 ? 0 : mLast12iValue;

                //create fixed amount of rows to pre-populate table
                for (int i = 0; i < PUSH_CHART_LENGTH; i++)
                    mPushChartData.Rows.Add((float)(mLast5vValue / 1000.0),
                                            (float)(mLast12vValue / 1000.0),
                                             last5i,
                                             last12i,
                                            (float)mLast5pValue,
                                            (float)mLast12pValue,
                                            (float)(mLast5pValue + mLast12pValue));

                //clean our chart series, and populate with persistant values
                chartPushVoltage.Series.Clear();

                // Series.Clear removes any existing series before seven series are added by name.
                // VoltageArea, CurrentArea and PowerArea are indexed by name, so those chart areas
                // must already exist on the chart.
                chartPushVoltage.Series.Add("5v Voltage");
                chartPushVoltage.Series.Add("12v Voltage");

                chartPushVoltage.Series["5v Voltage"].Color = Color.Red;
                chartPushVoltage.Series["5v Voltage"].ChartArea = "VoltageArea";
                // Each value label takes the colour of its series, because the legends are cleared
                // below and the labels act as the key.
                lab5v.ForeColor = Color.Red;

                chartPushVoltage.Series["12v Voltage"].Color = Color.Blue;
                chartPushVoltage.Series["12v Voltage"].ChartArea = "VoltageArea";
                lab12v.ForeColor = Color.Blue;

                // A border width of 2 draws the lines two pixels thick.
                chartPushVoltage.Series["5v Voltage"].BorderWidth = 2;
                chartPushVoltage.Series["12v Voltage"].BorderWidth = 2;

                chartPushVoltage.Series["5v Voltage"].ChartType =  System.Windows.Forms.DataVisualization.Charting.SeriesChartType.FastLine;
                // DataBindY takes the y values from the named column of the table's view. The x
                // values are the point positions, so the newest row is at the right.
                chartPushVoltage.Series["5v Voltage"].Points.DataBindY(mPushChartData.DefaultView, "5V Voltage");

                chartPushVoltage.Series["12v Voltage"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.FastLine;
                chartPushVoltage.Series["12v Voltage"].Points.DataBindY(mPushChartData.DefaultView, "12V Voltage");

                // The voltage axis is fixed at 0 to 15 rather than auto-scaled, so the scale does
                // not jump between ticks.
                chartPushVoltage.ChartAreas["VoltageArea"].AxisY.Minimum = 0;
                chartPushVoltage.ChartAreas["VoltageArea"].AxisY.Maximum = 15;

                //tidy up legends
                chartPushVoltage.Legends.Clear();
                // Legends are cleared after each group of series. The axis title then shows the
                // unit instead of a legend.
                chartPushVoltage.ChartAreas["VoltageArea"].AxisY.Title = "V";
                // Current area
                chartPushVoltage.Series.Add("5v Current");
                chartPushVoltage.Series.Add("12v Current");

                // The current series use lighter shades of the voltage colours, with red for 5v
                // and blue for 12v, and go into CurrentArea.
                chartPushVoltage.Series["5v Current"].Color = Color.PaleVioletRed;
                chartPushVoltage.Series["5v Current"].ChartArea = "CurrentArea";
                lab5i.ForeColor = Color.PaleVioletRed;

                chartPushVoltage.Series["12v Current"].Color = Color.DeepSkyBlue;
                chartPushVoltage.Series["12v Current"].ChartArea = "CurrentArea";
                lab12i.ForeColor = Color.DeepSkyBlue;

                chartPushVoltage.Series["5v Current"].BorderWidth = 2;
                chartPushVoltage.Series["12v Current"].BorderWidth = 2;

                chartPushVoltage.Series["5v Current"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.FastLine;
                chartPushVoltage.Series["5v Current"].Points.DataBindY(mPushChartData.DefaultView, "5V Current");

                chartPushVoltage.Series["12v Current"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.FastLine;
                chartPushVoltage.Series["12v Current"].Points.DataBindY(mPushChartData.DefaultView, "12V Current");

                chartPushVoltage.Legends.Clear();
                // Only the voltage axis has fixed limits; the current and power axes keep the
                // chart's own scaling.
                chartPushVoltage.ChartAreas["CurrentArea"].AxisY.Title = "mA";

                // Power area

                chartPushVoltage.Series.Add("5v Power");
                chartPushVoltage.Series.Add("12v Power");
                // Total Power gets its own series. timerPushGraph_Tick fills it only while
                // checkShowTotalPower is checked.
                chartPushVoltage.Series.Add("Total Power");

                chartPushVoltage.Series["5v Power"].Color = Color.MediumPurple;
                chartPushVoltage.Series["5v Power"].ChartArea = "PowerArea";
                lab5p.ForeColor = Color.MediumPurple;

                chartPushVoltage.Series["12v Power"].Color = Color.Cyan;
                chartPushVoltage.Series["12v Power"].ChartArea = "PowerArea";
                lab12p.ForeColor = Color.Cyan;

                chartPushVoltage.Series["Total Power"].Color = Color.Gray;
                chartPushVoltage.Series["Total Power"].ChartArea = "PowerArea";
                labTotalPower.ForeColor = Color.Gray;

                chartPushVoltage.Series["5v Power"].BorderWidth = 2;
                chartPushVoltage.Series["12v Power"].BorderWidth = 2;
                chartPushVoltage.Series["Total Power"].BorderWidth = 2;

                chartPushVoltage.Series["5v Power"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.FastLine;
                chartPushVoltage.Series["5v Power"].Points.DataBindY(mPushChartData.DefaultView, "5V Power");

                chartPushVoltage.Series["12v Power"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.FastLine;
                chartPushVoltage.Series["12v Power"].Points.DataBindY(mPushChartData.DefaultView, "12V Power");

                chartPushVoltage.Series["Total Power"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.FastLine;
                chartPushVoltage.Series["Total Power"].Points.DataBindY(mPushChartData.DefaultView, "Total Power");

                chartPushVoltage.Legends.Clear();
                chartPushVoltage.ChartAreas["PowerArea"].AxisY.Title = "mW";


                // CurrentArea is aligned to VoltageArea and PowerArea to CurrentArea, vertically
                // and in all alignment styles. The three stacked plots therefore share position,
                // axis view and cursor.
                chartPushVoltage.ChartAreas["CurrentArea"].AlignWithChartArea = "VoltageArea";
                chartPushVoltage.ChartAreas["CurrentArea"].AlignmentOrientation = System.Windows.Forms.DataVisualization.Charting.AreaAlignmentOrientations.Vertical;
                chartPushVoltage.ChartAreas["CurrentArea"].AlignmentStyle = System.Windows.Forms.DataVisualization.Charting.AreaAlignmentStyles.All;

                chartPushVoltage.ChartAreas["PowerArea"].AlignWithChartArea = "CurrentArea";
                chartPushVoltage.ChartAreas["PowerArea"].AlignmentOrientation = System.Windows.Forms.DataVisualization.Charting.AreaAlignmentOrientations.Vertical;
                chartPushVoltage.ChartAreas["PowerArea"].AlignmentStyle = System.Windows.Forms.DataVisualization.Charting.AreaAlignmentStyles.All;

                //initial refresh of self test results
                List<string> faults;
                // A null or empty fault list leaves the fault indicator untouched, with no pass or
                // fail shown.
                mModule.GetTestState(out faults);

                //if we got a list and at least one fault...
                if (faults != null && faults.Count > 0)
                {
                    // Only the first entry is compared with "OK". Any other first entry marks a
                    // failure, and every entry is then treated as a fault message.
                    if (faults[0] != "OK") //something bad
                    {
                        //add to overall list of faults
                        foreach (String errorString in faults)
                        {
                            // Faults already in mModuleFaults are not added again, so repeated
                            // self-test reads do not grow the list shown by labFaults_Click.
                            if (!mModuleFaults.Contains(errorString))
                                mModuleFaults.Add(errorString);
                        }

                        //update indicator
                        labFaults.BackColor = FailColor;
                        labFaults.Text = "FAILURE\nDETECTED";
                        toolTip1.SetToolTip(labFaults, "Click to view failure details");

                        String errorText = "Unit failed self test with the following error:";

                        // For a fault list of "A" and "B", this yields "Unit failed self test with
                        // the following error:\n\t* A\n\t* B".
                        errorText += "\n\t* " + String.Join("\n\t* ", faults);

                        // A self-test failure is reported with false, unlike the setup and load
                        // failures, which pass true.
                        ExceptionThrown(errorText, false);
                    }
                    else //ok
                    {
                        //update indicator
                        labFaults.BackColor = PassColor;
                        // On a pass, the indicator shows the pass colour, and labFaults_Click
                        // shows nothing while mModuleFaults is empty.
                        labFaults.Text = "Test Status\nOK";
                        toolTip1.SetToolTip(labFaults, "No failures");
                    }
                }

                //enable our comp edge callback timer
                timerPushGraph.Enabled = true;
                // Both timers start only after the table and all series exist, because
                // timerPushGraph_Tick indexes the series by name.
                timerStatus.Enabled = true;

                //loading is done
                mFormLoading = false;
            }
            catch (Exception ex)
            {
                // Any failure in the steps above lands here. The timers are not started and
                // mFormLoading stays set.
                ExceptionThrown("Error on load of screen", true, ex);
            }
        }

        /// <summary>
        /// This handler is subscribed in cmdScriptExecute_Click. It re-reads all device state
        /// through SyncAllFromDevice when the execute dialog asks for a full sync, and reports a
        /// failed sync as non-fatal.
        /// </summary>
        private void mExecuteDialog_FullSync_Required()
        {
            if (!SyncAllFromDevice())
            {
                ExceptionThrown("Failed to sync with Module", false);   //doesn't apply to this class, as we don't attempt tp add the module on failure
            }
        }

        /// <summary>
        /// Runs one measurement step, then rebinds every series to mPushChartData so the chart
        /// shows the table's current rows.
        /// </summary>
        private void timerPushGraph_Tick(object sender, EventArgs e)
        {
            if (mModule != null)
            {
                try
                {
                    //tick the output, get the latest voltsages
                    OutputMeasurementProcess_Tick();

                    // If the measurement step has turned this timer off, the chart is not redrawn
                    // on this tick.
                    if (!timerPushGraph.Enabled) return;

                    //update the chart source table data
                    chartPushVoltage.Series["5v Voltage"].Points.DataBindY(mPushChartData.DefaultView, "5V Voltage");
                    chartPushVoltage.Series["12v Voltage"].Points.DataBindY(mPushChartData.DefaultView, "12V Voltage");
                    chartPushVoltage.Series["5v Current"].Points.DataBindY(mPushChartData.DefaultView, "5V Current");
                    chartPushVoltage.Series["12v Current"].Points.DataBindY(mPushChartData.DefaultView, "12V Current");
                    chartPushVoltage.Series["5v Power"].Points.DataBindY(mPushChartData.DefaultView, "5V Power");
                    chartPushVoltage.Series["12v Power"].Points.DataBindY(mPushChartData.DefaultView, "12V Power");
                    // While Total Power is unchecked its points are cleared on each tick. The
                    // table still holds the values, so checking the box again redraws the full
                    // history on the next tick.
                    if (checkShowTotalPower.Checked) chartPushVoltage.Series["Total Power"].Points.DataBindY(mPushChartData.DefaultView, "Total Power");
                    else chartPushVoltage.Series["Total Power"].Points.Clear();

                }
                catch (Exception ex)
                {
                    // Once mFormClosing is set, failures here are dropped. Before that they
                    // propagate out of the Tick handler.
                    if (!mFormClosing) //suppress exceptions on update after close
                        throw ex;
                }
            }
        }

        /// <summary>
        /// Drives the self-test status check on its own timer, separate from the chart refresh.
        /// </summary>
        private void timerStatus_Tick(object sender, EventArgs e)
        {
            if (mModule != null)
            {
                try
                {
                    //tick the self test status
                    SelfTestProcess_Tick();

                }
                catch (Exception ex)
                {
                    // Exceptions are rethrown unless the form is closing, the same as in the graph
                    // timer.
                    if (!mFormClosing) //suppress exceptions on update after close
                        throw ex;
                }
            }
        }

        private void PowerMainScreen_FormClosing(object sender, FormClosingEventArgs e)
        {
            //stop the comp edge timer first, or we might get ticks while still closing
            StopAllTimers();

            //close any other modules
            try
            {
                // Each child window is closed only if it exists, is visible and is not disposed.
                if ((mOutputEditor != null) && mOutputEditor.Visible && !mOutputEditor.IsDisposed)
                    mOutputEditor.Close();

                if ((mRecordViewer != null) && mRecordViewer.Visible && !mRecordViewer.IsDisposed)
                    mRecordViewer.Close();

                if (mExecuteDialog != null && mExecuteDialog.Visible && !mExecuteDialog.IsDisposed)
                    mExecuteDialog.Close();
            }
            catch //local force close - ignore any issues
            {
                // If any Close throws, the handler returns, but the finally block below still runs
                // first.
                return;
            }
            finally //somehow this hasn't closed?
            {
                // The finally block calls Close again on the output editor and record viewer
                // whenever they are non-null, visible or not. The execute dialog is not closed a
                // second time.
                if (mOutputEditor != null)
                    mOutputEditor.Close();
                if (mRecordViewer != null)
                    mRecordViewer.Close();
            }

        }

        private void cmdHelp_Click(object sender, EventArgs e)
        {
            // This opens whatever HelpNamespace OnLoad left, which is the configured file or the
            // local fallback.
            Help.ShowHelp(this, helpProvider1.HelpNamespace);
        }

        private void cmdShowVersion_Click(object sender, EventArgs e)
        {
            // Application.ProductVersion comes from the running assembly's version attributes.
            MessageBox.Show("Version: " + Application.ProductVersion.ToString(), "Software Version",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void cmdSendFullState_Click(object sender, EventArgs e)
        {
            // No command is sent to the module; the user only sees a non-fatal message.
            ExceptionThrown("Sorry, this function is not yet available for Power modules", false);
        }

        private void bStartStream_Click(object sender, EventArgs e)
        {
            // Starts a data stream to a fixed CSV path. The second argument is passed through as
            // is.
            mModule.BeginDataStream("c:\\temp\\stream_test.csv", 5);
        }

        private void cmdScriptExecute_Click(object sender, EventArgs e)
        {
            // Each click builds a new dialog and overwrites mExecuteDialog, so
            // mModule_ScriptLineSent sends later lines only to the newest one. The timeout comes
            // from the LAN timeout setting.
            mExecuteDialog = new ScriptExecuter(mModule.Device, this);
            mExecuteDialog.Timeout = Renmeza.Torridon.ModuleSelector.SettingsScreen.LanTimeout;
            //add any logs we got in the startup process
            foreach (CommsLogLine line in mScriptLog) mExecuteDialog.AppendLogLine(line);
            // The backlog is cleared after being copied, so the same startup lines are not handed
            // to a later dialog again.
            mScriptLog.Clear();

            // Subscribing here lets the dialog trigger mExecuteDialog_FullSync_Required, which
            // re-reads everything from the device.
            mExecuteDialog.FullSync_Required += mExecuteDialog_FullSync_Required;
            mExecuteDialog.Show();
        }

        private void labFaults_Click(object sender, EventArgs e)
        {
            // Messages appear only when faults were collected. For faults "A" and "B" the text
            // reads "* A\n* B".
            if (mModuleFaults.Count > 0)
            {
                String messString = "* " + String.Join("\n* ", mModuleFaults);
                MessageBox.Show(this, messString, "Self Test Failures", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void bFaultReset_Click(object sender, EventArgs e)
        {
            // Setting mModuleInitialising keeps the module from showing a warning while its state
            // is reloaded after the reset.
            using (DisplayWaitCursor app = new DisplayWaitCursor(this))
            {
                //stops warning appearing on load of module state
                mModuleInitialising = true;

                Boolean pwrState;

                //reset state and give it a second
                LogCmdResponse(mModule.ResetFaultState());
                // Thread.Sleep blocks the UI thread for one second between the reset and
                // re-reading the power-up state.
                Thread.Sleep(1000);

                //module state may have been affected - detect and change controls to match
                mModuleInitialising = false;
                // The flag is cleared before the power-up state is read again with true.
                // UpdateScreenControls then brings the controls in line with the module.
                mModule.GetPowerUpState(out pwrState, true);
                UpdateScreenControls();
            }
        }

        private void panelTemperatureStatus_Click(object sender, EventArgs e)
        {
            // Temperature warnings are listed the same way as faults, under the same dialog title.
            if (mTemperatureWarnings.Count > 0)
            {
                String messString = "* " + String.Join("\n* ", mTemperatureWarnings);
                MessageBox.Show(this, messString, "Self Test Failures", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void cmdChangeDevice_Click(object sender, EventArgs e)
        {
            // Any answer other than OK leaves the current connection open.
            if (MessageBox.Show("This will close the currently connected module", "Close Current Device?", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;

            //close current module and show the module selector to open another
            mModule.Device.CloseConnection();
            // The connection is closed first, then the controller is asked to swap this form for a
            // module selection.
            mControllerClass.ChildFormChangeModule(this);
        }

        private void cmdExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        void mModule_ScriptLineSent(String Text, CommsLogLine_Type Type)
        {
            try
            {
                // While mIsSyncing is set, lines skip the dialog and the backlog unless
                // mSkipLogging is set. The event view below still gets every line.
                if (!mIsSyncing || mSkipLogging)
                {
                    if (mExecuteDialog != null && !mExecuteDialog.IsDisposed)
                    {
                        mExecuteDialog.AppendLogLine(new CommsLogLine(Type, Text));
                    }
                    else
                    {
                        mScriptLog.Add(new CommsLogLine(Type, Text));
                        // The backlog holds at most 1000 lines by dropping the oldest. Adding the
                        // 1001st line removes entry 0.
                        if (mScriptLog.Count > 1000) mScriptLog.RemoveAt(0);
                    }
                }

                if (mEventView != null && !mEventView.IsDisposed)
                    mEventView.LogLine(Text, Type);
            }
            catch
            {
                // Any failure while logging is swallowed. If the event view has been disposed, the
                // reference is dropped so later lines skip it.
                if (mEventView != null && mEventView.IsDisposed)
                    mEventView = null;
            }
        }

        //Powers up the target module , under manual control
        private void bPowerUp_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            // true asks for power-up; bPowerDown_Click sends false through the same call.
            CommandResponse onResponse = mModule.RunPowerUpEvent(true);

            // A failed power-up with this exact error code opens the output override dialog
            // instead of logging the response. Other failures fall through to logging with the
            // buttons unchanged.
            if ((onResponse.Status == CommandResponse_Status.Failed) && (onResponse.ErrorCode == 0x60)) 
            {
                OutputOverrideSelect outSelect = new OutputOverrideSelect();

                //show selection screen
                DialogResult result = outSelect.ShowDialog();
                if (result == DialogResult.OK)
                {
                    if (outSelect.OverrideMode == OutputOverrideSelect.OverrideSelectResult.Override3v3)
                    {
                        // If the combo already shows the chosen mode, selecting it again would not
                        // raise SelectedIndexChanged, so SetOutputMode is sent directly. Otherwise
                        // selecting the item lets comboOutputMode_SelectedIndexChanged send it.
                        if (comboOutputMode.Text == "3V3")
                            LogCmdResponse(mModule.SetOutputMode("3V3"));
                        else
                            comboOutputMode.SelectedItem = "3V3";
                    }
                    else if (outSelect.OverrideMode == OutputOverrideSelect.OverrideSelectResult.Override5v)
                    {
                        if (comboOutputMode.Text == "5V")
                            LogCmdResponse(mModule.SetOutputMode("5V"));
                        else
                            comboOutputMode.SelectedItem = "5V";
                    }
                }

                //Ensure the cursor reverts to the arrow
                this.Cursor = Cursors.Default;
                // This path returns without logging the power-up response or refreshing
                // measurements. Any dialog result other than OK changes nothing.
                return;
            }

            LogCmdResponse(onResponse);

            UpdateAllMeasurements();
            // The power buttons swap only on success, so a failed power-up leaves both as they
            // were.
            if (onResponse.Status == CommandResponse_Status.Success)
            {
                bPowerDown.Enabled = true;
                bPowerUp.Enabled = false;
            }

            //Ensure the cursor reverts to the arrow
            this.Cursor = Cursors.Default;
        }

        //Powers down the target module , under manual control
        private void bPowerDown_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            // The power-down response is logged and measurements are refreshed before the buttons
            // swap on success.
            CommandResponse offResponse = mModule.RunPowerUpEvent(false);
            LogCmdResponse(offResponse);
            UpdateAllMeasurements();
            if (offResponse.Status == CommandResponse_Status.Success)
            {
                bPowerDown.Enabled = false;
                bPowerUp.Enabled = true;
            }
            this.Cursor = Cursors.Default;
        }

        //when the form is maximized, force it to redraw
        private void PowerMainScreen_Resize(object sender, System.EventArgs e)
        {
            // Only the maximized state forces a repaint.
            if (this.WindowState == FormWindowState.Maximized)
            {
                this.Invalidate();
            }
        }


        private void bRefreshMeas_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            // This re-reads all measurements from the module with the wait cursor shown.
            UpdateAllMeasurements();
            this.Cursor = Cursors.Default;
        }

        private void bZeroOutputs_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;

            // Every port the model reports gets DC level 0, with each response logged, and then
            // measurements are re-read.
            foreach (PowerModulePort port in mModule.Model_GetPortData())
                LogCmdResponse(mModule.SetPortDcLevel(port.PortName, 0));
                
            UpdateAllMeasurements();
            this.Cursor = Cursors.Default;
        }

        private void bNominalOutputs_Click(object sender, EventArgs e)
        {
            String unsafe_ports = "";
            using (DisplayAppStartingCursor app = new DisplayAppStartingCursor(this))
            {
                foreach (PowerModulePort port in mModule.Model_GetPortData())
                {
                    // A port gets its nominal voltage only when that does not exceed its user
                    // voltage limit. For a port "p1" with nominal 5000 and limit 4500, the text
                    // "Port (P1) has a user set maximum of 4500mV" is added and that port is
                    // skipped, while the other ports are still set.
                    if (port.NominalVoltage <= port.UserOutputVoltageLimit)
                    {
                        LogCmdResponse(mModule.SetPortDcLevel(port.PortName, port.NominalVoltage));
                    }
                    else
                    {
                        unsafe_ports += "Port (" + port.PortName.ToUpper() + ") has a user set maximum of " + port.UserOutputVoltageLimit.ToString() + "mV\n"; //non-fatal
                    }
                }
                // Measurements are refreshed before any skipped ports are reported as a non-fatal
                // message.
                UpdateAllMeasurements();

                //anything wrong?
                if (unsafe_ports.Length > 0)
                    ExceptionThrown("User set output limits are below nominal: " + unsafe_ports, false);

            }


        }

        private void bEditPatterns_Click(object sender, EventArgs e)
        {
            // An existing editor is reused until it is disposed. The pattern for model port 1 is
            // passed before the one for port 0.
            if (mOutputEditor == null || mOutputEditor.IsDisposed)
                mOutputEditor = new PowerPatternEditor(this, mModule.Model_GetPort(1).OutputPattern, mModule.Model_GetPort(0).OutputPattern);

            mOutputEditor.Show();
            mOutputEditor.BringToFront();
        }

        private void bOpenRecord_Click(object sender, EventArgs e)
        {
            // This guard depends on labMemoryState showing exactly "FILLING" and on the module
            // disallowing mid-record viewing.
            if (labMemoryState.Text == "FILLING" && mModule.DisallowMidwayRecordViewing)
            {
                ExceptionThrown("Unable to Display Data: This Module does not support the viewing of part-recorded data.\n\n" +
                    "Please stop the recording or wait for it to complete before viewing the result.", false);
                return;
            }

            // An existing viewer is reused until it is disposed, then a new one is built on the
            // same module.
            if (mRecordViewer == null || mRecordViewer.IsDisposed)
                mRecordViewer = new PowerRecordViewer(this, mModule);

            mRecordViewer.Show();
            mRecordViewer.BringToFront();
        }

        //---------------- settings the user changes: each goes to the module, unless the screen is filling itself ----------------

        private bool Filling
        {
            // This is true while a sync or the form load is writing controls. Every guarded
            // handler below then skips sending to the module.
            get { return mIsSyncing || mFormLoading; }
        }

        private void cmdShowDebugLog_Click(object sender, EventArgs e)
        {
            // This shows the same log viewer that mModule_ScriptLineSent feeds.
            mEventView.Show();
            mEventView.BringToFront();
        }

        private void numeric12vDcLevel_ValueChanged(object sender, EventArgs e)
        {
            // In this and every other per-port handler below, port 0 carries the 12v controls and
            // port 1 the 5v ones.
            if (!Filling) LogCmdResponse(mModule.SetPortDcLevel(mModule.Model_GetPort(0).PortName, (int)numeric12vDcLevel.Value));
        }

        private void numeric5vDcLevel_ValueChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetPortDcLevel(mModule.Model_GetPort(1).PortName, (int)numeric5vDcLevel.Value));
        }

        private void bRunPattern1_Click(object sender, EventArgs e)
        {
            LogCmdResponse(mModule.RunPatternOnce());
        }

        private void bStopPattern_Click(object sender, EventArgs e)
        {
            LogCmdResponse(mModule.StopPattern());
        }

        private void bManualTrigger_Click(object sender, EventArgs e)
        {
            // Sends true to start or enable recording; bStopRecord_Click sends false.
            LogCmdResponse(mModule.SetRecordState(true));
        }

        private void bStopRecord_Click(object sender, EventArgs e)
        {
            LogCmdResponse(mModule.SetRecordState(false));
        }

        private void comboAveMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // UpdateRecordTime runs even while Filling, so the shown record time follows the
            // controls during sync too.
            if (!Filling) LogCmdResponse(mModule.SetRecordAverageMode(comboAveMode.Text.Split(':')[0]));
            UpdateRecordTime();
        }

        private void checkRecord_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox record = (CheckBox)sender;
            // The 12v boxes map to port 0 and the voltage boxes to Voltage. Any sender other than
            // those named gives port 1 with Current.
            int port = (record == checkRecord12v || record == checkRecord12i) ? 0 : 1;
            TorridonPowerModule.RecordChannelType type = (record == checkRecord12v || record == checkRecord5v) ? TorridonPowerModule.RecordChannelType.Voltage : TorridonPowerModule.RecordChannelType.Current;
            if (!Filling) LogCmdResponse(mModule.SetRecordChannelEnableState(mModule.Model_GetPort(port).PortName, type, record.Checked));
            UpdateRecordTime();
        }

        private void numericMemoryDepth_ValueChanged(object sender, EventArgs e)
        {
            // The depth is sent as a float, and the record time is recalculated either way.
            if (!Filling) LogCmdResponse(mModule.SetRecordLimit((float)numericMemoryDepth.Value));
            UpdateRecordTime();
        }

        private void numericPreRecord_ValueChanged(object sender, EventArgs e)
        {
            // The pre-record offset is sent as an int.
            if (!Filling) LogCmdResponse(mModule.SetTriggerOffset((int)numericPreRecord.Value));
        }

        private void comboRecordTriggerMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetRecordTriggerMode(comboRecordTriggerMode.Text));
        }

        private void comboRecordTriggerType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetRecordTriggerType(comboRecordTriggerType.Text));
        }

        private void comboPatternTriggerMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the text "EXTERNAL" enables the external trigger; any other text sends false.
            if (!Filling) LogCmdResponse(mModule.SetPatternRunExternalTriggerEnable(comboPatternTriggerMode.Text == "EXTERNAL"));
        }

        private void comboPatternTriggerType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetPatternRunExternalTriggerType(comboPatternTriggerType.Text));
        }

        private void comboPowerTriggerMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetPowerUpTriggerMode(comboPowerTriggerMode.Text));
        }

        private void comboTriggerOutAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetTriggerOutMode(comboTriggerOutAction.Text));
        }

        private void threshold12vCurrent_Changed(object sender, EventArgs e)
        {
            // All four threshold handlers pass their port, channel type, spinner, unit combo and
            // disable box to SetThreshold.
            SetThreshold(0, TorridonPowerModule.ThresholdChannelType.Current, numeric12vCurrentThresh, comboTrigOut12vCurrent, cb12vCurrThreshDisable);
        }

        private void threshold12vPower_Changed(object sender, EventArgs e)
        {
            SetThreshold(0, TorridonPowerModule.ThresholdChannelType.Power, numeric12vPowerThresh, comboTrigOut12vPower, cb12vPowerThreshDisable);
        }

        private void threshold5vCurrent_Changed(object sender, EventArgs e)
        {
            SetThreshold(1, TorridonPowerModule.ThresholdChannelType.Current, numeric5vCurrentThresh, comboTrigOut5vCurrent, cb5vCurrThreshDisable);
        }

        private void threshold5vPower_Changed(object sender, EventArgs e)
        {
            SetThreshold(1, TorridonPowerModule.ThresholdChannelType.Power, numeric5vPowerThresh, comboTrigOut5vPower, cb5vPowerThreshDisable);
        }

        //the unit boxes list nano (power only), micro and milli units; a disabled threshold is sent as -1 (OFF)
        private void SetThreshold(int Port, TorridonPowerModule.ThresholdChannelType Type, NumericUpDown Value, ComboBox Unit, CheckBox Disable)
        {
            // Returns before touching the controls while Filling, so enable states are not updated
            // during sync either.
            if (Filling) return;
            Value.Enabled = !Disable.Checked;
            // The unit combo is enabled only when the threshold is on and the model supports
            // multiple ranges.
            Unit.Enabled = !Disable.Checked && mModule.Model_MultiRangeThresh_Present();
            // Text starting with "n" gives Nano and "u" gives Micro; anything else, including
            // empty text, gives Milli. For example, "uA" gives Micro.
            TorridonPowerModule.UnitValueMultiplier multiplier = Unit.Text.StartsWith("n") ? TorridonPowerModule.UnitValueMultiplier.Nano
                : Unit.Text.StartsWith("u") ? TorridonPowerModule.UnitValueMultiplier.Micro : TorridonPowerModule.UnitValueMultiplier.Milli;
            // A disabled threshold sends -1 with the chosen multiplier. Otherwise the spinner
            // value is cast to int.
            LogCmdResponse(mModule.SetTriggerOutThreshold(mModule.Model_GetPort(Port).PortName, Type, Disable.Checked ? -1 : (int)Value.Value, multiplier));
        }

        private void numeric12vOutputVoltageLimit_ValueChanged(object sender, EventArgs e)
        {
            // Voltage limit changes go to the module only outside of Filling; OnLoad disables
            // these spinners when limits are unsupported.
            if (!Filling) LogCmdResponse(mModule.SetPortVoltageLimit(mModule.Model_GetPort(0).PortName, (int)numeric12vOutputVoltageLimit.Value));
        }

        private void numeric5vOutputVoltageLimit_ValueChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetPortVoltageLimit(mModule.Model_GetPort(1).PortName, (int)numeric5vOutputVoltageLimit.Value));
        }

        private void checkOutputPulldown12v_CheckedChanged(object sender, EventArgs e)
        {
            // The pulldown enable state is sent per port from the checkbox state.
            if (!Filling) LogCmdResponse(mModule.SetOutputPulldownEnable(mModule.Model_GetPort(0).PortName, checkOutputPulldown12v.Checked));
        }

        private void checkOutputPulldown5v_CheckedChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetOutputPulldownEnable(mModule.Model_GetPort(1).PortName, checkOutputPulldown5v.Checked));
        }

        private void checkOutputCaps12v_CheckedChanged(object sender, EventArgs e)
        {
            // The capacitance enable state is sent per port from the checkbox state.
            if (!Filling) LogCmdResponse(mModule.SetOutputCapacitanceEnable(mModule.Model_GetPort(0).PortName, checkOutputCaps12v.Checked));
        }

        private void checkOutputCaps5v_CheckedChanged(object sender, EventArgs e)
        {
            if (!Filling) LogCmdResponse(mModule.SetOutputCapacitanceEnable(mModule.Model_GetPort(1).PortName, checkOutputCaps5v.Checked));
        }

        private void comboOutputMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo text is sent as is. This includes a mode selected by bPowerUp_Click after
            // the override dialog.
            if (!Filling) LogCmdResponse(mModule.SetOutputMode(comboOutputMode.Text));
        }
    }
}
