/*
 * Keeps a dual-output power module screen in step with the module: it reads settings into the
 * controls, derives the available record time, polls live voltage, current and power readings,
 * sets control ranges and port-named labels, and handles timers, disconnection and demo/live
 * switching. Port index 0 feeds every control named for 12v and port index 1 every control named
 * for 5v, so the two stay consistent as long as the module keeps that port order.
 * UpdateScreenControls and UpdateAllMeasurements both hold the shared mIsSyncing flag true while
 * they write controls and clear it in a finally block. UpdateScreenControls finishes by calling
 * UpdateRecordTime, so the displayed record time reflects the channel, averaging and depth values
 * it has just loaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Torridon.Controls;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Helpers;
using Renmeza.Torridon.StandardModules;
using Renmeza.Torridon.LookAndFeel;

namespace TestMonkey
{
    /// <summary>
    /// This screen allows the user to control a dual output power module.
    /// </summary>
    public partial class PowerMainScreen : AbstractMainScreen
    {
        /// <summary>
        /// Pulls every configurable setting from the module and writes it into the matching
        /// control, enabling, disabling or hiding controls according to the feature checks on the
        /// module model. It returns true on success; any exception is traced, reported through
        /// ExceptionThrown and turned into a false result rather than passed to the caller.
        /// </summary>
        private bool UpdateScreenControls()
        {
            // Starts true and is only cleared by the catch block, so a partial refresh that throws
            // part way still reports failure.
            bool success = true;
            try
            {
                //Stop updating controls
                mIsSyncing = true;

                //Fetch port details
                mModule.Model_GetPortData();

                //Common items
                bool bData;
                string sData;
                int iData;

                //------------------  DC output controls  ------------------

                mModule.GetPortDcLevel(mModule.Model_GetPort(1).PortName, out iData, false);
                // Port index 1 drives the 5v controls here and throughout the file, and port index
                // 0 drives the 12v controls.
                numeric5vDcLevel.Value = iData;

                mModule.GetPortDcLevel(mModule.Model_GetPort(0).PortName, out iData, false);
                numeric12vDcLevel.Value = iData;

                // The power-up state makes exactly one of the two power buttons enabled: when
                // powered up only Power Down can be pressed, otherwise only Power Up.
                mModule.GetPowerUpState(out bData, false);
                if (bData)
                {
                    bPowerDown.Enabled = true;
                    bPowerUp.Enabled = false;
                }
                else
                {
                    bPowerDown.Enabled = false;
                    bPowerUp.Enabled = true;
                }

                //------------------  Measure controls  ------------------

                string tmpSetRes;
                // The averaging text is matched by prefix, and each combo index is the position of
                // that prefix in the sequence 0, 2, 4 … 32k. The trailing space keeps "16 " from
                // matching "16k …" and "2 " from matching "2k …". If no prefix matches, the
                // current selection is left unchanged.
                mModule.GetRecordAverageMode(out tmpSetRes, false);
                if (tmpSetRes.IndexOf("0 ") == 0)
                {
                    // Index 0 means no averaging; UpdateRecordTime relies on this index order,
                    // doubling the 4 uS base interval once per index step.
                    comboAveMode.SelectedIndex = 0;
                }
                else if (tmpSetRes.IndexOf("2 ") == 0)
                {
                    comboAveMode.SelectedIndex = 1;
                }
                else if (tmpSetRes.IndexOf("4 ") == 0)
                {
                    comboAveMode.SelectedIndex = 2;
                }
                else if (tmpSetRes.IndexOf("8 ") == 0)
                {
                    comboAveMode.SelectedIndex = 3;
                }
                else if (tmpSetRes.IndexOf("16 ") == 0)
                {
                    comboAveMode.SelectedIndex = 4;
                }
                else if (tmpSetRes.IndexOf("32 ") == 0)
                {
                    comboAveMode.SelectedIndex = 5;
                }
                else if (tmpSetRes.IndexOf("64 ") == 0)
                {
                    comboAveMode.SelectedIndex = 6;
                }
                else if (tmpSetRes.IndexOf("128 ") == 0)
                {
                    comboAveMode.SelectedIndex = 7;
                }
                else if (tmpSetRes.IndexOf("256 ") == 0)
                {
                    comboAveMode.SelectedIndex = 8;
                }
                else if (tmpSetRes.IndexOf("512 ") == 0)
                {
                    comboAveMode.SelectedIndex = 9;
                }
                else if (tmpSetRes.IndexOf("1k ") == 0)
                {
                    comboAveMode.SelectedIndex = 10;
                }
                else if (tmpSetRes.IndexOf("2k ") == 0)
                {
                    comboAveMode.SelectedIndex = 11;
                }
                else if (tmpSetRes.IndexOf("4k ") == 0)
                {
                    comboAveMode.SelectedIndex = 12;
                }
                else if (tmpSetRes.IndexOf("8k ") == 0)
                {
                    comboAveMode.SelectedIndex = 13;
                }
                else if (tmpSetRes.IndexOf("16k ") == 0)
                {
                    comboAveMode.SelectedIndex = 14;
                }
                else if (tmpSetRes.IndexOf("32k ") == 0)
                {
                    comboAveMode.SelectedIndex = 15;
                }

                // These combos are selected by the exact text the module returns, so the item
                // strings in each combo must match the module's responses.
                mModule.GetRecordTriggerMode(out tmpSetRes, false);
                comboRecordTriggerMode.SelectedItem = tmpSetRes;

                mModule.GetRecordTriggerType(out tmpSetRes, false);
                comboRecordTriggerType.SelectedItem = tmpSetRes;

                mModule.GetPatternRunExternalTriggerType(out tmpSetRes, false);
                comboPatternTriggerType.SelectedItem = tmpSetRes;

                mModule.GetTriggerOutMode(out tmpSetRes, false);
                comboTriggerOutAction.SelectedItem = tmpSetRes;

                // Each record check box mirrors one channel's enable state: voltage and current
                // for each of the two ports.
                mModule.GetRecordChannelEnableState(mModule.Model_GetPort(1).PortName, TorridonPowerModule.RecordChannelType.Voltage, out bData, false);
                checkRecord5v.Checked = bData;
                mModule.GetRecordChannelEnableState(mModule.Model_GetPort(1).PortName, TorridonPowerModule.RecordChannelType.Current, out bData, false);
                checkRecord5i.Checked = bData;
                mModule.GetRecordChannelEnableState(mModule.Model_GetPort(0).PortName, TorridonPowerModule.RecordChannelType.Voltage, out bData, false);
                checkRecord12v.Checked = bData;
                mModule.GetRecordChannelEnableState(mModule.Model_GetPort(0).PortName, TorridonPowerModule.RecordChannelType.Current, out bData, false);
                checkRecord12i.Checked = bData;

                // Pattern trigger mode is shown only as EXTERNAL when the external trigger is
                // enabled and MANUAL otherwise; it is left untouched on modules without
                // triggering.
                if (mModule.Model_TriggeringPresent() == true)
                {
                    mModule.GetPatternRunExternalTriggerEnable(out bData, false);
                    if (bData)
                    {
                        comboPatternTriggerMode.SelectedItem = "EXTERNAL";
                    }
                    else
                    {
                        comboPatternTriggerMode.SelectedItem = "MANUAL";
                    }
                }

                string tmpMode;
                float tmpValue;

                // Threshold controls are loaded when the module supports either triggering or
                // threshold-based record triggering; a threshold value of -1 from the module means
                // that threshold is disabled.
                if ((mModule.Model_TriggeringPresent() == true) || (mModule.Model_ThresholdRecordTrigger_Present() == true))
                {
                    long temp;

                    // 5 Volt Current Threshold

                    mModule.GetTriggerOutThreshold(mModule.Model_GetPort(1).PortName, TorridonPowerModule.ThresholdChannelType.Current, out temp, false);
                    // A disabled threshold ticks its disable box, parks the numeric at the value
                    // the current limits report as closest to int.MaxValue, greys out the numeric
                    // and its unit combo, and selects the last unit item.
                    if (temp == -1)
                    {
                        cb5vCurrThreshDisable.Checked = true;

                        numeric5vCurrentThresh.Value = mModule.Model_GetPort(1).CurrentMeasureLimits.GetClosestValue(int.MaxValue);
                        numeric5vCurrentThresh.Enabled = false;
                        comboTrigOut5vCurrent.Enabled = false;
                        comboTrigOut5vCurrent.SelectedIndex = (comboTrigOut5vCurrent.Items.Count - 1);
                    }
                    else
                    {
                        numeric5vCurrentThresh.Enabled = true;
                        cb5vCurrThreshDisable.Checked = false;

                        // Current thresholds below 1,000,000 are shown divided by 1000 with unit
                        // index 0, larger ones divided by 1,000,000 with unit index 1. For example
                        // 250,000 shows as 250 on index 0, and 2,500,000 shows as 2.5 on index 1.
                        if (temp < 1000000)
                        {
                            numeric5vCurrentThresh.Value = (decimal)(temp / 1000.0);
                            comboTrigOut5vCurrent.SelectedIndex = 0;
                        }
                        else
                        {
                            numeric5vCurrentThresh.Value = (decimal)(temp / 1000000.0);
                            comboTrigOut5vCurrent.SelectedIndex = 1;
                        }
                        comboTrigOut5vCurrent.Enabled = true;
                    }

                    // 12 Volt Current Threshold

                    mModule.GetTriggerOutThreshold(mModule.Model_GetPort(0).PortName, TorridonPowerModule.ThresholdChannelType.Current, out temp, false);
                    // Same disabled-or-scaled handling as the 5v current threshold, applied to
                    // port 0.
                    if (temp == -1)
                    {
                        cb12vCurrThreshDisable.Checked = true;

                        numeric12vCurrentThresh.Value = mModule.Model_GetPort(0).CurrentMeasureLimits.GetClosestValue(int.MaxValue);
                        numeric12vCurrentThresh.Enabled = false;
                        comboTrigOut12vCurrent.Enabled = false;
                        comboTrigOut12vCurrent.SelectedIndex = (comboTrigOut12vCurrent.Items.Count - 1);
                    }
                    else
                    {
                        numeric12vCurrentThresh.Enabled = true;
                        cb12vCurrThreshDisable.Checked = false;

                        if (temp < 1000000)
                        {
                            numeric12vCurrentThresh.Value = (decimal)(temp / 1000.0);
                            comboTrigOut12vCurrent.SelectedIndex = 0;
                        }
                        else
                        {
                            numeric12vCurrentThresh.Value = (decimal)(temp / 1000000.0);
                            comboTrigOut12vCurrent.SelectedIndex = 1;
                        }
                        comboTrigOut12vCurrent.Enabled = true;
                    }

                    // 5 Volt Power Threshold

                    mModule.GetTriggerOutThreshold(mModule.Model_GetPort(1).PortName, TorridonPowerModule.ThresholdChannelType.Power, out temp, false);
                    // When the power threshold is disabled, the numeric is parked at the top
                    // current limit times the top voltage limit divided by 1000, matching the
                    // maximum SetControlOptions gives this control.
                    if (temp == -1)
                    {
                        cb5vPowerThreshDisable.Checked = true;

                        numeric5vPowerThresh.Value = (decimal)(mModule.Model_GetPort(1).CurrentMeasureLimits.GetClosestValue(int.MaxValue) * ((double)mModule.Model_GetPort(1).VoltageLimits.GetClosestValue(long.MaxValue) / 1000));
                        numeric5vPowerThresh.Enabled = false;
                        comboTrigOut5vPower.Enabled = false;
                        comboTrigOut5vPower.SelectedIndex = (comboTrigOut5vPower.Items.Count - 1);
                    }
                    else
                    {
                        numeric5vPowerThresh.Enabled = true;
                        cb5vPowerThreshDisable.Checked = false;

                        // Power thresholds use three units: below 1000 the raw value with index 0,
                        // below 1,000,000 divided by 1000 with index 1, otherwise divided by
                        // 1,000,000 with index 2. For example 750 shows as 750 on index 0, 42,000
                        // as 42 on index 1, and 3,000,000 as 3 on index 2.
                        if (temp < 1000)
                        {
                            numeric5vPowerThresh.Value = temp;
                            comboTrigOut5vPower.SelectedIndex = 0;
                        }

                        else if (temp < 1000000)
                        {
                            numeric5vPowerThresh.Value = (decimal)(temp / 1000.0);
                            comboTrigOut5vPower.SelectedIndex = 1;
                        }
                        else
                        {
                            numeric5vPowerThresh.Value = (decimal)(temp / 1000000.0);
                            comboTrigOut5vPower.SelectedIndex = 2;
                        }
                        comboTrigOut5vPower.Enabled = true;
                    }

                    // 12 Volt Power Threshold

                    mModule.GetTriggerOutThreshold(mModule.Model_GetPort(0).PortName, TorridonPowerModule.ThresholdChannelType.Power, out temp, false);
                    // Same three-range power handling as the 5v power threshold, applied to port
                    // 0.
                    if (temp == -1)
                    {
                        cb12vPowerThreshDisable.Checked = true;

                        numeric12vPowerThresh.Value = (decimal)(mModule.Model_GetPort(0).CurrentMeasureLimits.GetClosestValue(int.MaxValue) * ((double)mModule.Model_GetPort(0).VoltageLimits.GetClosestValue(long.MaxValue) / 1000));
                        numeric12vPowerThresh.Enabled = false;
                        comboTrigOut12vPower.Enabled = false;
                        comboTrigOut12vPower.SelectedIndex = (comboTrigOut12vPower.Items.Count - 1);
                    }
                    else
                    {
                        numeric12vPowerThresh.Enabled = true;
                        cb12vPowerThreshDisable.Checked = false;

                        if (temp < 1000)
                        {
                            numeric12vPowerThresh.Value = temp;
                            comboTrigOut12vPower.SelectedIndex = 0;
                        }
                        else if (temp < 1000000)
                        {
                            numeric12vPowerThresh.Value = (decimal)(temp / 1000.0);
                            comboTrigOut12vPower.SelectedIndex = 1;
                        }
                        else
                        {
                            numeric12vPowerThresh.Value = (decimal)(temp / 1000000.0);
                            comboTrigOut12vPower.SelectedIndex = 2;
                        }
                        comboTrigOut12vPower.Enabled = true;
                    }

                    // Without multi-range thresholds the unit combos are greyed out after their
                    // selection has been set, so the unit chosen above still shows but cannot be
                    // changed.
                    if (mModule.Model_MultiRangeThresh_Present() == false)
                    {
                        comboTrigOut12vPower.Enabled = false;
                        comboTrigOut5vPower.Enabled = false;
                        comboTrigOut5vCurrent.Enabled = false;
                        comboTrigOut12vCurrent.Enabled = false;
                    }

                    // The power-up trigger mode is read only when the module has both threshold
                    // support and the output voltage limit feature.
                    if (mModule.Model_OutputVoltageLimit_Present() == true)
                    {
                        mModule.GetPowerUpTriggerMode(out tmpMode, false);
                        comboPowerTriggerMode.SelectedItem = tmpMode;
                    }

                }

                //------------------  Power output controls  ------------------
                if (mModule.Model_OutputVoltageLimit_Present() == true)
                {
                    mModule.GetPortVoltageLimit(mModule.Model_GetPort(1).PortName, out iData, false);
                    // NumericUpDown throws when Value is set outside Minimum..Maximum, so a limit
                    // above the control's maximum is clamped to the floored maximum first.
                    if (iData > numeric5vOutputVoltageLimit.Maximum)
                    {
                        iData = (int)Math.Floor(numeric5vOutputVoltageLimit.Maximum);
                    }
                    numeric5vOutputVoltageLimit.Value = iData;

                    mModule.GetPortVoltageLimit(mModule.Model_GetPort(0).PortName, out iData, false);
                    if (iData > numeric12vOutputVoltageLimit.Maximum)
                    {
                        iData = (int)Math.Floor(numeric12vOutputVoltageLimit.Maximum);
                    }
                    numeric12vOutputVoltageLimit.Value = iData;
                }

                // Pull-down and capacitance share groupOutputConfig. The capacitance block runs
                // second, so it re-enables the group when present and disables it only if
                // pull-down is also absent; reordering these blocks would change the group's final
                // state.
                if (mModule.Model_OutputPullDown_Present() == true)
                {
                    groupOutputConfig.Enabled = true;
                    mModule.GetOutputPulldownEnable(mModule.Model_GetPort(0).PortName, out bData, false);
                    checkOutputPulldown12v.Checked = bData;
                    mModule.GetOutputPulldownEnable(mModule.Model_GetPort(1).PortName, out bData, false);
                    checkOutputPulldown5v.Checked = bData;
                }
                else
                {
                    // Unsupported check boxes are hidden rather than just disabled.
                    groupOutputConfig.Enabled = false;
                    checkOutputPulldown12v.Visible = false;
                    checkOutputPulldown5v.Visible = false;
                }

                if (mModule.Model_OutputCapacitance_Present() == true)
                {
                    groupOutputConfig.Enabled = true;
                    mModule.GetOutputCapacitanceEnable(mModule.Model_GetPort(0).PortName, out bData, false);
                    checkOutputCaps12v.Checked = bData;
                    mModule.GetOutputCapacitanceEnable(mModule.Model_GetPort(1).PortName, out bData, false);
                    checkOutputCaps5v.Checked = bData;
                }
                else
                {
                    // The group is disabled only when neither output option exists; the pull-down
                    // block has already settled it otherwise.
                    if (mModule.Model_OutputPullDown_Present() == false)
                    {
                        groupOutputConfig.Enabled = false;
                    }
                    checkOutputCaps12v.Visible = false;
                    checkOutputCaps5v.Visible = false;
                }

                // When output mode switching exists, the combo is enabled but a DISABLED reply
                // leaves its previous selection in place.
                if (mModule.Model_OutputModeSwitch_Present() == true)
                {
                    mModule.GetOutputMode(out tmpMode, false);
                    comboOutputMode.Enabled = true;
                    labOutputMode.Enabled = true;
                    if (tmpMode != "DISABLED")
                    {
                        comboOutputMode.SelectedItem = tmpMode;
                    }

                }



                // The pre-record numeric is shown only on modules with a pre-trigger offset, and
                // is loaded from the module in that case.
                if (mModule.Model_PreTriggerOffset_Present())
                {
                    numericPreRecord.Visible = true;
                    mModule.GetTriggerOffset(out iData, false);
                    numericPreRecord.Value = iData;
                }
                else
                {
                    numericPreRecord.Visible = false;
                }

                if (mModule.Model_MemorySizable_Present() == true)
                {
                    numericMemoryDepth.Enabled = true;
                    mModule.GetRecordDepth(out tmpValue, false);
                    // A depth strictly between 0 and 1 rounds up to 1, and any other value is
                    // truncated. For example 0.4 becomes 1 and 37.9 becomes 37.
                    if ((0.0F < tmpValue) && (tmpValue < 1.0F))
                    {
                        numericMemoryDepth.Value = 1;
                    }
                    else
                    {
                        numericMemoryDepth.Value = (int)tmpValue;
                    }
                }
                else
                {
                    numericMemoryDepth.Enabled = false;
                    // Without a sizable memory the depth is fixed at 100, which UpdateRecordTime
                    // treats as the full buffer.
                    numericMemoryDepth.Value = 100;
                }

                // Recomputed last so the record time uses the channel, averaging and depth values
                // loaded above.
                UpdateRecordTime();
            }
            catch (Exception ex)
            {
                Trace.TraceInformation("PowerMainScreen.UpdateScreenControls, Exception: " + ex.Message);
                Trace.TraceInformation("\tTrace:" + ex.StackTrace);
                ExceptionThrown("Failed to update screen controls", true, ex);
                success = false;
            }
            finally
            {
                // Runs on both success and failure, so an exception cannot leave the syncing flag
                // stuck true.
                mIsSyncing = false;
            }
            return success;
        }

        /// <summary>
        /// Safe to call repeatedly: the dialog is closed only if one exists, and the field is
        /// cleared so a later ShowSyncDialog creates a new one.
        /// </summary>
        private void CloseSyncDialog()
        {
            if (mSyncWaitDialog != null)
            {
                mSyncWaitDialog.Close();
                mSyncWaitDialog = null;
            }
        }

        private void ShowSyncDialog()
        {
            // Only one splash exists at a time. It is placed at the form's centre point, and
            // DoEvents lets pending window messages run so the splash can paint before the caller
            // continues work on the UI thread.
            if (mSyncWaitDialog == null)
            {
                mSyncWaitDialog = new SyncSplash(new Point(Location.X + (Width / 2), Location.Y + (Height / 2)));
                mSyncWaitDialog.Show();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Updated whenever recording settings are changed.
        /// </summary>
        private void UpdateRecordTime()
        {
            //--------------------------------------------------
            //  Calculate the buffer memory available
            //--------------------------------------------------
            long maxSamples = mModule.Model_MemoryCapacity() * 2;
            // Capacity is doubled, then scaled by the depth percentage and rounded to the nearest
            // integer by adding 0.5. For example, a capacity of 1,000,000 gives 2,000,000, and a
            // depth of 50 leaves 1,000,000.
            float decimatedSamples = (float)numericMemoryDepth.Value / 100.0F;
            maxSamples = (int)((maxSamples * (double)decimatedSamples) + 0.5);  // rounding to integer

            //--------------------------------------------------
            //  Calculate the number of channels in use
            //--------------------------------------------------
            int numChannelsInUse = 0;
            // This total counts bytes per sample set rather than channels: 2 for each recorded
            // voltage and Model_CurrentMeasSize for each recorded current.
            if (checkRecord12v.Checked == true)
            {
                numChannelsInUse = numChannelsInUse + 2; // 2 bytes per record
            }
            if (checkRecord5v.Checked == true)
            {
                numChannelsInUse = numChannelsInUse + 2; // 2 bytes per record
            }
            if (checkRecord12i.Checked == true)
            {
                numChannelsInUse = numChannelsInUse + mModule.Model_CurrentMeasSize(); // N bytes per record based on module type
            }
            if (checkRecord5i.Checked == true)
            {
                numChannelsInUse = numChannelsInUse + mModule.Model_CurrentMeasSize(); // N bytes per record based on module type
            }

            //--------------------------------------------------
            //  Calculate the number of samples available
            //--------------------------------------------------
            if (numChannelsInUse != 0)
            {
                // Dividing by bytes per sample set gives the number of samples, and with nothing
                // recorded the sample count is 0. Continuing the example, two voltage channels
                // give 4 bytes, so 1,000,000 / 4 = 250,000 samples.
                maxSamples = maxSamples / numChannelsInUse;
            }
            else
            {
                maxSamples = 0;
            }

            //--------------------------------------------------
            //  Account for changes in sampling period
            //--------------------------------------------------
            long sampleInterval = 4/*uS*/;

            //  Account for changes in sampling rate
            for (int i = 0; i < comboAveMode.SelectedIndex; i++)
            {
                // The 4 uS base interval doubles once per averaging index step. Index 2 gives 16
                // uS, and 250,000 samples then span 4,000,000 uS.
                sampleInterval = sampleInterval * 2;
            }
            sampleInterval = sampleInterval * maxSamples;

            //--------------------------------------------------
            //  Re-scale the time
            //--------------------------------------------------
            int tmpScale;
            string tmpLabel;
            // Picks a display unit from the total time: 0 shows a bare number, under 1000 shows
            // uS, under 5,000,000 shows mS, and anything larger shows S. The example's 4,000,000
            // uS falls in the mS band.
            if (sampleInterval == 0)
            {
                tmpScale = 1;
                tmpLabel = "";
            }
            else if (sampleInterval < 1000)
            {
                tmpScale = 1;
                tmpLabel = "uS";
            }
            else if (sampleInterval < 5000000)
            {
                tmpScale = 1000;
                tmpLabel = "mS";
            }
            else
            {
                tmpScale = 1000000;
                tmpLabel = "S";
            }

            float tmpResult = ((float)sampleInterval) / ((float)tmpScale);
            // The scaled time is floored, so 4,000,000 / 1000 shows as 4000 mS and any fractional
            // part is dropped.
            tmpResult = (float)Math.Floor(tmpResult);

            string tmpDisplay;
            // A zero total shows as "0" with no unit; otherwise the number and unit are joined by
            // a space and written to tbRecordTime.
            if (tmpLabel != "")
            {
                tmpDisplay = tmpResult + " " + tmpLabel;
            }
            else
            {
                tmpDisplay = "" + tmpResult;
            }

            //--------------------------------------------------
            //  Update Control
            //--------------------------------------------------
            tbRecordTime.Text = tmpDisplay;
        }

        /// <summary>
        /// Reads voltage, current and temperature for every port and writes the voltage, current
        /// and power readings to the two readout groups. Unlike UpdateScreenControls this method
        /// has no catch, so a module exception reaches the caller, though mIsSyncing is still
        /// cleared by the finally block.
        /// </summary>
        private void UpdateAllMeasurements()
        {
            int tmpV = 0, tmpI = 0, tmpP, tmpChannels;
            int count = 0;

            mIsSyncing = true;
            try
            {
                int tmpData;

                foreach (PowerModulePort port in mModule.Model_GetPortData())
                {
                    // A failed read status is turned into -1 so later steps can tell a failed
                    // reading from a real one.
                    if (mModule.GetPortVoltageMeasurement(port.PortName, out tmpV).Status != CommandResponse_Status.Success)
                        tmpV = -1;

                    if (mModule.GetPortCurrentMeasurement(port.PortName, out tmpI).Status != CommandResponse_Status.Success)
                        tmpI = -1;

                    if (mModule.GetPortTemperatureMeasurement(port.PortName, out tmpChannels).Status != CommandResponse_Status.Success)
                        tmpChannels = -1;

                    // Power is computed in mW from mV and mA: for 3300 mV and 500 mA, 3.3 × 0.5 ×
                    // 1000 = 1650, plus 0.5 for rounding. If either input failed, power becomes
                    // -1.
                    tmpP = (tmpV < 0 || tmpI < 0) ? -1 : (int)((tmpV / 1000f) * (tmpI / 1000f) * 1000 + 0.5);     //no power from a failed reading

                    // A port named 5v or 3v3 (case-insensitive) feeds the 5v readouts; other names
                    // besides 12v update nothing.
                    if (port.PortName.ToLower() == "5v" || port.PortName.ToLower() == "3v3")
                    {
                        // Only non-negative readings overwrite the stored last values, so a failed
                        // read leaves the previous good value on screen.
                        if (tmpV >= 0) mLast5vValue = tmpV;
                        if (tmpI >= 0) mLast5iValue = tmpI;
                        if (tmpP >= 0) mLast5pValue = tmpP;
                        tb5vValue.Text = mLast5vValue.ToString() + " mV";
                        tb5iValue.Text = mLast5iValue.ToString() + " mA";
                        tb5pValue.Text = mLast5pValue.ToString() + " mW";
                        // Reads the DC level with the true flag and then shows the port object's
                        // DcVoltage in the numeric.
                        mModule.GetPortDcLevel(port.PortName, out tmpData, true);
                        numeric5vDcLevel.Value = port.DcVoltage;
                    }
                    else if (port.PortName.ToLower() == "12v")
                    {
                        if (tmpV >= 0) mLast12vValue = tmpV;
                        if (tmpI >= 0) mLast12iValue = tmpI;
                        if (tmpP >= 0) mLast12pValue = tmpP;
                        tb12vValue.Text = mLast12vValue.ToString() + " mV";
                        tb12iValue.Text = mLast12iValue.ToString() + " mA";
                        tb12pValue.Text = mLast12pValue.ToString() + " mW";
                        mModule.GetPortDcLevel(port.PortName, out tmpData, true);
                        numeric12vDcLevel.Value = port.DcVoltage;
                    }
                    count++;
                }
                // The output editor is redrawn only while it is open and not disposed.
                if ((mOutputEditor != null) && (!mOutputEditor.IsDisposed))
                {
                    mOutputEditor.RedrawGraphics(false, false);
                }
            }
            finally
            {
                mIsSyncing = false;
            }
        }

        /// <summary>
        /// Sets numeric ranges from the port limit objects. It gives threshold controls ranges only
        /// when a threshold feature exists, and gives output-limit controls either the port voltage
        /// limits or a wide 0..int.MaxValue range.
        /// </summary>
        private void SetControlOptions()
        {
            if ((mModule.Model_TriggeringPresent() == true) || (mModule.Model_ThresholdRecordTrigger_Present() == true))
            {
                numeric5vCurrentThresh.Minimum = mModule.Model_GetPort(1).CurrentMeasureLimits.GetClosestValue(int.MinValue);
                numeric5vCurrentThresh.Maximum = mModule.Model_GetPort(1).CurrentMeasureLimits.GetClosestValue(int.MaxValue);
                numeric12vCurrentThresh.Minimum = mModule.Model_GetPort(0).CurrentMeasureLimits.GetClosestValue(int.MinValue);
                numeric12vCurrentThresh.Maximum = mModule.Model_GetPort(0).CurrentMeasureLimits.GetClosestValue(int.MaxValue);
                // Power bounds are the current limit times the top voltage limit divided by 1000.
                // For example, a current limit of 5000 and a voltage limit of 5000 give 25,000.
                numeric5vPowerThresh.Minimum = (decimal)(mModule.Model_GetPort(1).CurrentMeasureLimits.GetClosestValue(int.MinValue) * (double)mModule.Model_GetPort(1).VoltageLimits.GetClosestValue(int.MaxValue) / 1000.0);
                numeric5vPowerThresh.Maximum = (decimal)(mModule.Model_GetPort(1).CurrentMeasureLimits.GetClosestValue(int.MaxValue) * (double)mModule.Model_GetPort(1).VoltageLimits.GetClosestValue(int.MaxValue) / 1000.0);
                numeric12vPowerThresh.Minimum = (decimal)(mModule.Model_GetPort(0).CurrentMeasureLimits.GetClosestValue(int.MinValue) * (double)mModule.Model_GetPort(0).VoltageLimits.GetClosestValue(int.MaxValue) / 1000.0);
                numeric12vPowerThresh.Maximum = (decimal)(mModule.Model_GetPort(0).CurrentMeasureLimits.GetClosestValue(int.MaxValue) * (double)mModule.Model_GetPort(0).VoltageLimits.GetClosestValue(int.MaxValue) / 1000.0);
            }
            if (mModule.Model_OutputVoltageLimit_Present() == true)
            {
                numeric5vOutputVoltageLimit.Minimum = mModule.Model_GetPort(1).VoltageLimits.GetClosestValue(int.MinValue);
                numeric5vOutputVoltageLimit.Maximum = mModule.Model_GetPort(1).VoltageLimits.GetClosestValue(int.MaxValue);
                numeric12vOutputVoltageLimit.Minimum = mModule.Model_GetPort(0).VoltageLimits.GetClosestValue(int.MinValue);
                numeric12vOutputVoltageLimit.Maximum = mModule.Model_GetPort(0).VoltageLimits.GetClosestValue(int.MaxValue);
            }
            else
            {
                // Without the voltage-limit feature, the range is opened wide before Value is set
                // so the top voltage limit cannot fall outside Minimum..Maximum.
                numeric5vOutputVoltageLimit.Minimum = 0;
                numeric5vOutputVoltageLimit.Maximum = int.MaxValue;
                numeric12vOutputVoltageLimit.Minimum = 0;
                numeric12vOutputVoltageLimit.Maximum = int.MaxValue;
                numeric5vOutputVoltageLimit.Value = mModule.Model_GetPort(1).VoltageLimits.GetClosestValue(int.MaxValue);
                numeric12vOutputVoltageLimit.Value = mModule.Model_GetPort(0).VoltageLimits.GetClosestValue(int.MaxValue);
            }

            // The output mode combo is usable only once the cable state is known;
            // UpdateScreenControls also enables it when output mode switching exists.
            if (mModule.CableState == TorridonPowerModule.CableStatus.Unknown)
            {
                comboOutputMode.Enabled = false;
            }
            else
            {
                comboOutputMode.Enabled = true;
            }
        }

        /// <summary>
        /// Puts each port's reported name into the labels, so the screen shows the module's real
        /// port names even though the control names say 12v and 5v. Port 0's name goes on every 12
        /// control and port 1's on every 5 control.
        /// </summary>
        private void SetControlLabels()
        {
            labPort1ManualControl.Text = mModule.Model_GetPort(0).PortName + " Output (mV)";
            labPort2ManualControl.Text = mModule.Model_GetPort(1).PortName + " Output (mV)";

            lab12v.Text = mModule.Model_GetPort(0).PortName + " Channel";
            lab5v.Text = mModule.Model_GetPort(1).PortName + " Channel";
            lab12i.Text = mModule.Model_GetPort(0).PortName + " Channel";
            lab5i.Text = mModule.Model_GetPort(1).PortName + " Channel";
            lab12p.Text = mModule.Model_GetPort(0).PortName + " Channel";
            lab5p.Text = mModule.Model_GetPort(1).PortName + " Channel";

            checkRecord12v.Text = "Record " + mModule.Model_GetPort(0).PortName + " Voltage";
            checkRecord12i.Text = "Record " + mModule.Model_GetPort(0).PortName + " Current";
            checkRecord5v.Text = "Record " + mModule.Model_GetPort(1).PortName + " Voltage";
            checkRecord5i.Text = "Record " + mModule.Model_GetPort(1).PortName + " Current";

            labTrigOutThresh_1.Text = mModule.Model_GetPort(0).PortName + " Channel Thresholds";
            labTrigOutThresh_2.Text = mModule.Model_GetPort(1).PortName + " Channel Thresholds";

            labOutputLimit12v.Text = mModule.Model_GetPort(0).PortName + " Voltage";
            labOutputLimit5v.Text = mModule.Model_GetPort(1).PortName + " Voltage";

            checkOutputPulldown12v.Text = mModule.Model_GetPort(0).PortName + " Output Pull-Down Enable";
            checkOutputPulldown5v.Text = mModule.Model_GetPort(1).PortName + " Output Pull-Down Enable";
            checkOutputCaps12v.Text = mModule.Model_GetPort(0).PortName + " Output Capacitance Enable";
            checkOutputCaps5v.Text = mModule.Model_GetPort(1).PortName + " Output Capacitance Enable";

            // Shows the description text attached to the current detailed output mode value.
            labOutModeValue.Text = EnumHandler.GetDescriptionFromEnum(mModule.DetailedOutputMode);
        }

        /// <summary>
        /// Turn off the update timers, and remember which ones were runnning before.
        /// </summary>
        protected internal override void StopAllTimers()
        {
            // A fresh dictionary is built on every call, so only the states from the latest stop
            // are kept. Each timer's Enabled value is recorded before it is switched off, so the
            // record shows which timers were running.
            mPreviousEnabledStates = new Dictionary<System.Windows.Forms.Timer, bool>();

            mPreviousEnabledStates.Add(this.timerPushGraph, this.timerPushGraph.Enabled);
            mPreviousEnabledStates.Add(this.timerStatus, this.timerStatus.Enabled);

            //Stop updates
            this.timerPushGraph.Enabled = false;
            this.timerStatus.Enabled = false;
        }

        /// <summary>
        /// Closes the device connection, logs the disconnect as a system error, and hands display
        /// of the disconnect message to the controller.
        /// </summary>
        public override void DeviceDisconnected()
        {
            //Attempt to close
            Module.Device.CloseConnection();
            LogEventMessage("#Module disconnected!", CommsLogLine_Type.SystemError);
            mControllerClass.DisplayDisconnectMessage(this);
        }

        internal override void SwitchToDemoMode()
        {
            // Calls from other threads are marshalled onto the UI thread with Invoke, and the
            // original call then returns without doing the work itself.
            if (this.InvokeRequired)
            {
                this.Invoke(new VoidDelegate(SwitchToDemoMode));
                return;
            }

            // The title suffix added here is what SwitchToLiveMode strips off again.
            this.Text = this.Text + " (Demo Mode)";
            Module.DemoMode = true;
        }

        internal override void SwitchToLiveMode(AttachedDevice Device)
        {
            // The controller builds the module object for the attached device; a null result
            // leaves the current Module in place, shows an error, marks the screen as not
            // connected and stops.
            ITorridonBaseModule tmpModule = mControllerClass.CreateModuleForDevice(Device);

            if (tmpModule == null)
            {
                System.Windows.Forms.MessageBox.Show(this, "The Device failed to load correctly\n\nContinuing in Offline Mode", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                mConnected = false;
                return;
            }

            ((ITorridonBaseModule)tmpModule).Device.TimeoutHasBeenFlagged = false;

            // Assigning through the Module property runs its type check. The demo suffix is then
            // removed from the title, and a full sync is attempted, with a warning shown if it
            // fails.
            Module = tmpModule as TorridonPowerModule;
            this.Text = this.Text.Replace(" (Demo Mode)", "");

            if (SyncAllFromDevice() != true)
            {
                System.Windows.Forms.MessageBox.Show(this, "Failed to Sync from the Module", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #region Properties
        /// <summary>
        /// Exposes the module as the base interface while storing it as TorridonPowerModule in
        /// mModule, the typed reference that every other method here uses.
        /// </summary>
        public override ITorridonBaseModule Module
        {
            get
            {
                return mModule;
            }
            set
            {
                // A value that is not a TorridonPowerModule is reported through ExceptionThrown
                // before the assignment.
                if (!(value is TorridonPowerModule))
                {
                    ExceptionThrown("Failed to setup Module screen", true);
                }

                mModule = (TorridonPowerModule)value;
            }
        }
        #endregion
    }
}
