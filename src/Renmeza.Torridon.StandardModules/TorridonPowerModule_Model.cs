/*
 * Holds the time-string conversions, the pattern-point editing, the legacy register access, the
 * default-state reset and the model accessors for the power module. The pattern methods keep a
 * time-sorted point list per port (mPatternPoints) and, unless mDemoDevice is set, mirror each
 * change to the device with a short text command through ExecuteDeviceCommand. Most command
 * methods first log a comment line and a readable long-form command through NotifyLogItem, then
 * treat a device reply as accepted when it starts with "ok". Failures come back as a
 * CommandResponse instead of an exception: any exception caught inside a command method becomes
 * Status Invalid with ErrorCode -1 and the exception message. StorePatternPoints depends on
 * ClearOutputPattern and AddPatternPoint being called with their model flags false, so the device
 * is rebuilt from the model without the model changing.
 */
using System;
using System.Collections.Generic;
using Renmeza.Torridon.Helpers;

using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Terminal;
using Renmeza.Torridon.WinUsb;



namespace Renmeza.Torridon.StandardModules
{
    public partial class TorridonPowerModule : ITorridonBaseModule
    {
        public enum UnitValueMultiplier
        {
            Milli,
            Micro,
            Nano
        }

        /// <summary>
        /// Static conversions between integer microsecond counts and time strings with S, mS or uS
        /// units.
        /// </summary>
        public static class TimeHelpers
        {
            /// <summary>
            /// Uses the largest unit that divides the value exactly, so no fraction is ever
            /// printed. For example, 2000000 gives "2S", 3000 gives "3mS" and 1500 gives "1500uS".
            /// Zero passes the first test and gives "0S".
            /// </summary>
            public static string NumToTimeStr(int Time)
            {
                string Multiplier;

                // Seconds are tested first because every multiple of 1000000 is also a multiple of
                // 1000 and would otherwise be shown in mS.
                if ((Time % 1000000) == 0)
                {
                    Time = Time / 1000000;
                    Multiplier = "S";
                }
                else if ((Time % 1000) == 0)
                {
                    Time = Time / 1000;
                    Multiplier = "mS";
                }
                else
                {
                    Multiplier = "uS";
                }

                return Time.ToString() + Multiplier;
            }

            /// <summary>
            /// Unlike NumToTimeStr, this picks a unit by size and allows up to three decimals.
            /// Values below 1000 stay in uS, values below 5000000 (5 S) go to mS, and anything
            /// larger goes to S. For example, 1234567 becomes "1234.567 mS" and 7250000 becomes
            /// "7.25 S". Zero returns a bare "0" with no unit.
            /// </summary>
            public static string NumToNiceTimeStr(long Time)
            {
                long factor;
                string outputStr;

                // work out the most suitable reading unit
                if (Time == 0)
                {
                    // An empty unit string tells the join step below to leave out the space and
                    // the unit.
                    factor = 1;
                    outputStr = "";
                }
                else if (Time < 1000)
                {
                    factor = 1;
                    outputStr = "uS";
                }
                else if (Time < 1000 * 5000)
                {
                    factor = 1000;
                    outputStr = "mS";
                }
                else
                {
                    factor = 1000000;
                    outputStr = "S";
                }

                string outputValueStr;
                // Truncates rather than rounds to three decimals. 1234.5678 becomes 1234567.8,
                // then 1234567, then 1234.567.
                double val = Time / (double)factor;
                val *= 1000; //multiply to move the decimal point 3 places to the right
                val = Math.Floor(val); //chop off the units we've just added
                val /= 1000; // move the decimal point three places back to undo the *1000

                // put the value string and the units string back togethe
                if (outputStr != "")
                {
                    // Concatenating the double uses its default ToString, so the decimal separator
                    // follows the current culture.
                    outputValueStr = val + " " + outputStr;
                }
                else
                {
                    outputValueStr = val.ToString();
                }

                return outputValueStr;
            }

            /// <summary>
            /// Parses strings such as "2.5s", "20ms" or "15us" (any case) into microseconds. It
            /// returns false for anything else, including a plain number without a unit. TimeVal is
            /// 0 whenever the method returns false. Results at or above Int32.MaxValue are
            /// rejected, which caps seconds at about 2147.
            /// </summary>
            public static bool TimeStrToNum(string TimeStr, out int TimeVal)
            {
                TimeVal = 0;

                long val = 0;

                if (TimeStr != null && TimeStr.Length > 0)
                {
                    // Lower-casing lets "MS", "Us" and "S" match the lower-case character checks
                    // below.
                    TimeStr = TimeStr.ToLower();

                    // "0" is the only string accepted without a unit. TimeVal already holds 0 from
                    // above, so val is not copied into it.
                    if (TimeStr == "0")
                    {
                        val = 0;
                        return true;
                    }

                    // s for seconds have to be handled on their own first as m can be mistaken for milliseconds if they are combined
                    if ((TimeStr[TimeStr.Length - 1] == 's'))
                    {
                        // check the s is actually seconds and not just part of a number
                        if ((TimeStr.Length > 1) && ((char.IsDigit(TimeStr[TimeStr.Length - 2]))))
                        {
                            // A digit right before the 's' means plain seconds. For example,
                            // "2.5s" parses to 2.5 and becomes 2500000. The cast to long drops any
                            // part below one microsecond.
                            double tmpVal = 0;

                            if (Double.TryParse(TimeStr.Substring(0, TimeStr.Length - 1), out tmpVal))
                            {
                                val = (long)(tmpVal * 1000000);

                                // The range check runs on the long value before it is narrowed to
                                // int, so an oversized value is rejected rather than wrapped.
                                if (val < Int32.MaxValue)
                                {
                                    TimeVal = (int)val;
                                    return true;
                                }

                                return false;
                            }

                            return false;
                        }
                        else if ((TimeStr.Length > 1) && (TimeStr[TimeStr.Length - 2] == 'm'))
                        {
                            // Removes the two-character "ms" suffix. A string with a decimal point
                            // goes through Double (for example, "1.5ms" becomes 1500). Whole
                            // numbers go through Int64 (for example, "20ms" becomes 20000).
                            string numberString = TimeStr.Substring(0, TimeStr.Length - 2);

                            if (numberString.Contains("."))
                            {
                                double tmpVal = 0;

                                // Double.TryParse uses the current culture, so the "." test above
                                // and the parse can disagree where the decimal separator is a
                                // comma.
                                if (Double.TryParse(numberString, out tmpVal))
                                {
                                    val = (long)(tmpVal * 1000);

                                    if (val < Int32.MaxValue)
                                    {
                                        TimeVal = (int)val;
                                        return true;
                                    }

                                    return false;
                                }

                                return false;
                            }
                            else
                            {
                                if (Int64.TryParse(numberString, out val))
                                {
                                    val = val * 1000;

                                    if (val < Int32.MaxValue)
                                    {
                                        TimeVal = (int)val;
                                        return true;
                                    }

                                    return false;
                                }

                                return false;
                            }

                        }
                        else if ((TimeStr.Length > 1) && (TimeStr[TimeStr.Length - 2] == 'u'))
                        {

                            // Microseconds are accepted only as whole numbers. "1.5us" fails
                            // Int64.TryParse and the method returns false.
                            if (Int64.TryParse(TimeStr.Substring(0, TimeStr.Length - 2), out val))
                            {
                                if (val < Int32.MaxValue)
                                {
                                    TimeVal = (int)val;
                                    return true;
                                }

                                return false;
                            }

                            return false;
                        }

                        // Reached when a trailing 's' is preceded by something other than a digit,
                        // 'm' or 'u', for example "5xs" or a lone "s".
                        return false;
                    }


                    // The string does not end in 's', so forms such as "5", "5m" or "5u" are
                    // rejected.
                    return false;

                }

                // Null or empty input.
                return false;
            }
        }

        
        /// <summary>
        /// Turns the lines of a device pattern dump into pattern points. The first line is treated
        /// as a header, or as "no points", and is never parsed as a point. Every later line must
        /// split into exactly four comma fields: an index, a time, a voltage with a two-character
        /// suffix, and an interpolate flag. A null response, any malformed line or any conversion
        /// exception gives null; an empty response or "no points" gives an empty list.
        /// </summary>
        private List<PowerModulePort.PowerModulePatternPoint> ParsePatternDump(List<string> Response)
        {
            List<PowerModulePort.PowerModulePatternPoint> list = new
List<PowerModulePort.PowerModulePatternPoint>();
            try
            {

                if (Response == null)
                {
                    return null;
                }

                if (Response.Count == 0)
                {
                    return list;
                }

                // The comparison is case-insensitive but not trimmed, so "No Points " with a
                // trailing space is not matched.
                if (Response[0].ToLower() == "no points")
                {
                    return list;
                }

                // Starts at 1 so the header line is skipped.
                for (int i = 1; i < Response.Count; i++)
                {
                    string[] bits = Response[i].Split(new Char[] { ',' });

                  
                    
                    // A line with any other field count aborts the whole parse instead of being
                    // skipped.
                    if ((bits != null) && (bits.Length == 4))
                    {
                        PowerModulePort.PowerModulePatternPoint newPoint;

                        // A non-numeric index throws here, and the catch below turns that into a
                        // null result.
                        int index = Convert.ToInt32(bits[0]);

                        TimeValue time;
                        // The time text is trimmed and handed to TimeValue, then converted to
                        // whole microseconds when the point is built.
                        TimeValue.StringToTime(bits[1].Trim(), out time);

                        string volt = bits[2].Trim();
                        // Removes the last two characters as the unit suffix so the rest parses as
                        // an integer. A field shorter than two characters throws, which also leads
                        // to null.
                        volt = volt.Substring(0, volt.Length - 2);
                        int voltage = Convert.ToInt32(volt);

                        bool interpolate = Convert.ToBoolean(bits[3]);

                        // The time is narrowed from long to int microseconds.
                        newPoint = new PowerModulePort.PowerModulePatternPoint((int)
time.ToLongTime(TimeUnit.MicroSeconds), (int)voltage, interpolate);

                        list.Add(newPoint);
                    }
                    else
                    {
                        return null;
                    }
                }

                return list;

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rewrites the device pattern for one port from the model. It clears the device pattern
        /// while keeping the model list, then re-adds each model point in list order with
        /// AddToModel false, so only the device receives them. It stops at the first failed step
        /// and returns that step's response. In demo mode both steps only log. The clear is issued
        /// before the port name is checked.
        /// </summary>
        public CommandResponse StorePatternPoints(string Port)
        {
            CommandResponse response = new CommandResponse();
            try
            {
                // ClearModelData is false because the points about to be sent are read from this
                // same model list.
                response = ClearOutputPattern(Port, false);

                if (!response.TotalSuccess)
                {
                    return response;
                }

                // The clear's response object is reused, so its fields are reset before the points
                // are sent.
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                PowerModulePort port = Model_GetPort(Port);
                if (port != null)
                {
                    List<PowerModulePort.PowerModulePatternPoint> points =
port.mPatternPoints;
                    // Points go out in list order. That order is ascending by time as long as the
                    // list was built through AddPatternPoint.
                    for (int i = 0; i < points.Count; i++)
                    {
                        response = AddPatternPoint(Port, points[i], false);
                        if (!response.TotalSuccess)
                        {
                            return response;
                        }
                    }
                }
                else
                {
                    // An unknown port name is only reported here, after ClearOutputPattern has
                    // already been called with that name.
                    response.ErrorCode = -1;
                    response.Message = "Port name is not valid";
                    response.Status = CommandResponse_Status.Invalid;
                }
            }
            catch (Exception ex)
            {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Same exact-unit formatting as TimeHelpers.NumToTimeStr; it produces the time field of
        /// the ADD command. For example, 250000 becomes "250mS".
        /// </summary>
        private string NumToTimeStr(int Time)
        {
            string Multiplier;

            if ((Time % 1000000) == 0)
            {
                Time = Time / 1000000;
                Multiplier = "S";
            }
            else if ((Time % 1000) == 0)
            {
                Time = Time / 1000;
                Multiplier = "mS";
            }
            else
            {
                Multiplier = "uS";
            }

            return Time.ToString() + Multiplier;
        }

        /// <summary>
        /// Adds a point to a port's pattern, or updates the existing point with the same time. When
        /// AddToModel is true, the model list is updated and kept in ascending time order. On a
        /// real device the "pat add" command is then sent whether or not the model was touched. The
        /// model changes before the device is contacted, so a rejected command leaves the model
        /// already updated.
        /// </summary>
        public CommandResponse AddPatternPoint(string Port, PowerModulePort.PowerModulePatternPoint NewPoint, bool AddToModel)
        {
            CommandResponse response = new CommandResponse();
            CommandResponse diff;

            List<string> output;

            PowerModulePort port;
            PowerModulePort.PowerModulePatternPoint existing = null;


            int lastTime = 0;
            int insertIndex = -1;

            try
            {


                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;


                // A name that matches no port is reported before anything is logged or sent.
                port = Model_GetPort(Port);

                if (port == null)
                {
                    response.Status = CommandResponse_Status.Invalid;
                    response.ErrorCode = -1;
                    response.Message = "Port name is not valid";
                    return response;

                }

                NotifyLogItem("#Add a new pattern point to: " + Port, CommsLogLine_Type.LineComment);
                // A trailing " i" on the command marks the point as interpolated. The logged
                // command carries the same suffix as the one sent to the device.
                if (NewPoint.Interpolate)
                {
                    NotifyLogItem("SIGnal:" + Port + ":PATtern:ADD " + NumToTimeStr(NewPoint.Time) + " " + NewPoint.Voltage.ToString() + " i", CommsLogLine_Type.Command);

                }
                else
                {
                    NotifyLogItem("SIGnal:" + Port + ":PATtern:ADD " + NumToTimeStr(NewPoint.Time) + " " + NewPoint.Voltage.ToString(), CommsLogLine_Type.Command);
                }

                // The list holds at most one point per time when it is built here, because an
                // equal time updates that point instead of adding a new one.
                foreach (PowerModulePort.PowerModulePatternPoint p in port.mPatternPoints)
                {
                    if (p.Time == NewPoint.Time)
                    {
                        existing = p;
                    }
                }


                // Reading the last element as the latest time assumes the list is sorted
                // ascending. -1 marks an empty list.
                if (port.mPatternPoints.Count > 0)
                {
                    lastTime = port.mPatternPoints[port.mPatternPoints.Count - 1].Time;
                }
                else
                {
                    lastTime = -1;
                }


                // The demo and device branches merge into the model in the same way. Only the
                // device branch sends a command.
                if (mDemoDevice)
                {
                    if (AddToModel)
                    {
                        if (existing == null)
                        {
                            // There are three placement cases: after the last point, before the
                            // first point, or between two neighbours. For example, with times [0,
                            // 100, 300] a new time of 200 matches at i = 1 (100 < 200 < 300), so
                            // it is inserted at index 2, giving [0, 100, 200, 300]. If the list
                            // were not sorted, insertIndex could stay at -1, Insert would throw,
                            // and the catch would report Invalid.
                            if ((NewPoint.Time > lastTime) ||
                                (port.mPatternPoints.Count == 0))
                            {
                                port.mPatternPoints.Add(NewPoint);
                            }
                            else if (NewPoint.Time < port.mPatternPoints[0].Time)
                            {
                                // Reached only when the list is non-empty and the new time lies
                                // below the current first time.
                                port.mPatternPoints.Insert(0, NewPoint);

                            }
                            else
                            {
                                for (int i = 0; i < port.mPatternPoints.Count - 1; i++)
                                {
                                    if ((port.mPatternPoints[i].Time < NewPoint.Time) &&
                                        (port.mPatternPoints[i + 1].Time > NewPoint.Time))
                                    {
                                        insertIndex = i + 1;
                                        break;
                                    }
                                }
                                port.mPatternPoints.Insert(insertIndex, NewPoint);
                            }
                        }
                        else
                        {
                            // The existing object is changed in place, so any other reference to
                            // that point sees the new voltage and flag.
                            existing.Voltage = NewPoint.Voltage;
                            existing.Interpolate = NewPoint.Interpolate;
                        }
                    }
                }
                else
                {
                    if (AddToModel)
                    {
                        if (existing == null)
                        {
                            if ((NewPoint.Time > lastTime) ||
                                (port.mPatternPoints.Count == 0))
                            {
                                port.mPatternPoints.Add(NewPoint);
                            }
                            else if (NewPoint.Time < port.mPatternPoints[0].Time)
                            {
                                port.mPatternPoints.Insert(0, NewPoint);

                            }
                            else
                            {
                                for (int i = 0; i < port.mPatternPoints.Count - 1; i++)
                                {
                                    if ((port.mPatternPoints[i].Time < NewPoint.Time) &&
                                        (port.mPatternPoints[i + 1].Time > NewPoint.Time))
                                    {
                                        insertIndex = i + 1;
                                        break;
                                    }
                                }
                                port.mPatternPoints.Insert(insertIndex, NewPoint);
                            }
                        }
                        else
                        {
                            existing.Voltage = NewPoint.Voltage;
                            existing.Interpolate = NewPoint.Interpolate;
                        }
                    }

                    // The device form uses the shortened "sig:...:pat add" spelling of the logged
                    // SIGnal:...:PATtern:ADD command.
                    if (NewPoint.Interpolate)
                    {
                        diff = ExecuteDeviceCommand("sig:" + Port + ":pat add " + NumToTimeStr(NewPoint.Time) + " " + NewPoint.Voltage.ToString() + " i", out output);
                    }
                    else
                    {
                        diff = ExecuteDeviceCommand("sig:" + Port + ":pat add " + NumToTimeStr(NewPoint.Time) + " " + NewPoint.Voltage.ToString(), out output);
                    }

                    // A failed transport result is passed back unchanged instead of being wrapped.
                    if (diff.Status != CommandResponse_Status.Success)
                    {
                        return diff;
                    }
                    else
                    {
                        // A reply is rejected only when it is exactly one line that does not start
                        // with "ok" after trimming and lower-casing. A null reply, an empty reply
                        // or a multi-line reply is treated as success.
                        if (output != null && output.Count == 1 && output[0].Trim().ToLower().IndexOf("ok") != 0)
                        {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";

                        }
                    }
                }





            }
            catch (Exception ex)
            {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }

            return response;
        }



        /// <summary>
        /// Removes the point at a list position from the model and, on a real device, sends
        /// "pat:del" with the same index. This relies on the model list and the device pattern
        /// having the same order. An index out of range makes RemoveAt throw before any command is
        /// sent, and the catch reports Invalid.
        /// </summary>
        public CommandResponse DeletePatternPoint(string Port, int Index)
        {
            CommandResponse response = new CommandResponse();

            try
            {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                CommandResponse diff;

                List<string> output;

                PowerModulePort port = Model_GetPort(Port);

                if (port == null)
                {
                    response.Status = CommandResponse_Status.Invalid;
                    response.ErrorCode = -1;
                    response.Message = "Port name is not valid";
                    return response;

                }

                NotifyLogItem("#Remove a pattern point: " + Port + "at index: " + Index, CommsLogLine_Type.LineComment);
                NotifyLogItem("SIGnal:" + Port + ":PATtern:DELete " + Index, CommsLogLine_Type.Command);

                // In demo mode only the model list changes.
                if (mDemoDevice)
                {
                    port.mPatternPoints.RemoveAt(Index);

                }
                else
                {
                    // The model is changed before the device command, so a device failure leaves
                    // the point already removed locally.
                    port.mPatternPoints.RemoveAt(Index);

                    diff = ExecuteDeviceCommand("sig:" + Port + ":pat:del " + Index, out output);

                    if (diff.Status != CommandResponse_Status.Success)
                    {
                        return diff;
                    }
                    else
                    {
                        // Uses the same single-line "ok" rule as AddPatternPoint. Other reply
                        // shapes are accepted.
                        if (output != null && output.Count == 1 && output[0].Trim().ToLower().IndexOf("ok") != 0)
                        {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }

            return response;
        }

        /// <summary>
        /// Clears a port's pattern on the device, and also in the model when ClearModelData is
        /// true. StorePatternPoints passes false so it can resend the model's points afterwards.
        /// The port name is looked up only when the model is cleared; an unknown name then throws
        /// on the null port and is reported as Invalid.
        /// </summary>
        public CommandResponse ClearOutputPattern(string Port, bool ClearModelData)
        {
            CommandResponse response = new CommandResponse();

            try
            {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;


                NotifyLogItem("#Clear output pattern on port: " + Port, CommsLogLine_Type.LineComment);
                NotifyLogItem("SIGnal:" + Port + ":PATtern CLEAR", CommsLogLine_Type.Command);

                if (mDemoDevice)
                {

                    // In demo mode, with ClearModelData false, the call only logs.
                    if (ClearModelData)
                    {
                        PowerModulePort port = Model_GetPort(Port);
                        port.mPatternPoints.Clear();
                    }
                }
                else
                {
                    List<string> output;
                    CommandResponse diff;

                    if (ClearModelData)
                    {
                        PowerModulePort port = Model_GetPort(Port);

                        port.mPatternPoints.Clear();

                    }

                    // The device clear is sent after the model list is emptied, so a failed clear
                    // leaves the model empty.
                    diff = ExecuteDeviceCommand("sig:" + Port + ":pat cle", out output);

                    if (diff.Status != CommandResponse_Status.Success)
                    {
                        return diff;
                    }
                    else
                    {
                        // Uses the same "ok" rule as the other pattern commands.
                        if (output != null && output.Count == 1 && output[0].Trim().ToLower().IndexOf("ok") != 0)
                        {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;


        }

        /// <summary>
        /// Reads one 16-bit register by sending "reg:read 0x.." and parsing the hex reply. In demo
        /// mode it returns 0 without logging. Value stays 0 on every failure path.
        /// </summary>
        public CommandResponse GetRegisterValue_Legacy(UInt16 Register, out UInt16 Value)
        {
            CommandResponse response = new CommandResponse();
            Value = 0;

            try
            {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;

                if (mDemoDevice)
                {
                    Value = 0x0000;

                }
                else
                {
                    CommandResponse diff;
                    List<string> output;
                    // Uppercase hex is padded to an even number of digits. For example, 0x5
                    // becomes "05", 0x1A3 becomes "01A3", and 0x12 stays "12".
                    string val = Register.ToString("X");

                    if ((val.Length == 1) || (val.Length == 3))
                    {
                        val = "0" + val;
                    }

                    NotifyLogItem("#Read register: 0x" + val, CommsLogLine_Type.LineComment);
                    NotifyLogItem("REGister:READ 0x" + val, CommsLogLine_Type.SettingQuery);

                    diff = ExecuteDeviceCommand("reg:read 0x" + val, out output);

                    if (diff.Status != CommandResponse_Status.Success)
                    {
                        return diff;
                    }
                    else
                    {
                        // The reply must be exactly one line that starts with "0x". Anything else
                        // is reported as an invalid response.
                        if (output != null && output.Count == 1)
                        {
                            if (output[0].IndexOf("0x") == 0)
                            {
                                // The "0x" prefix is removed because the HexNumber parse style
                                // does not accept it.
                                val = output[0].Substring(2);

                                try
                                {


                                    // The hex text is parsed as an int and then cast to UInt16.
                                    Value = (UInt16)int.Parse(val, System.Globalization.NumberStyles.HexNumber);
                                }
                                catch
                                {
                                    response.Status = CommandResponse_Status.Invalid;
                                    response.ErrorCode = -1;
                                    response.Message = "Invalid response from device";
                                }
                            }
                            else
                            {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }
                        }
                        else
                        {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Writes one 16-bit register. The register and the value are both padded to even-length
        /// hex, as in the read. This method has no demo-mode branch, so it calls
        /// ExecuteDeviceCommand in demo mode too. The write is accepted only when the reply is
        /// exactly one line starting with "ok"; an empty or multi-line reply is also reported as
        /// invalid.
        /// </summary>
        public CommandResponse SetRegisterValue_Legacy(UInt16 Register, UInt16 Value)
        {
            CommandResponse response = new CommandResponse();
            try
            {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;


                CommandResponse diff;
                List<string> output;
                // For example, register 0x1A3 with value 0x5 produces "reg:write 0x01A3 0x05".
                string reg = Register.ToString("X");

                if ((reg.Length == 1) || (reg.Length == 3))
                {
                    reg = "0" + reg;
                }

                string val = Value.ToString("X");

                if ((val.Length == 1) || (val.Length == 3))
                {
                    val = "0" + val;
                }

                NotifyLogItem("#Write register: 0x" + reg, CommsLogLine_Type.LineComment);
                NotifyLogItem("REGister:WRIte 0x" + reg + " 0x" + val, CommsLogLine_Type.SettingQuery);

                diff = ExecuteDeviceCommand("reg:write 0x" + reg + " 0x" + val, out output);

                if (diff.Status != CommandResponse_Status.Success)
                {
                    return diff;
                }
                else
                {
                    if (output != null && output.Count == 1)
                    {
                        if (output[0].Trim().ToLower().IndexOf("ok") != 0)
                        {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }
                    }
                    else
                    {
                        response.Status = CommandResponse_Status.Invalid;
                        response.ErrorCode = -1;
                        response.Message = "Invalid response from device";
                    }
                }
            }
            catch (Exception ex)
            {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        /// <summary>
        /// Sends "conf:def state" and then reloads the model with SyncFromDevice. In demo mode the
        /// method only logs and the model is left as it is. The reply is checked with the strict
        /// one-line "ok" rule.
        /// </summary>
        public CommandResponse SetDefaultState()
        {
            CommandResponse response = new CommandResponse();
            try
            {
                response.Status = CommandResponse_Status.Success;
                response.ErrorCode = 0;
                response.Message = null;


                CommandResponse diff;
                List<string> output;

                NotifyLogItem("#Set module to default state", CommsLogLine_Type.LineComment);
                NotifyLogItem("CONFig:DEFault STATE", CommsLogLine_Type.Command);

                if (!mDemoDevice)
                {
                    diff = ExecuteDeviceCommand("conf:def state", out output);

                    if (diff.Status != CommandResponse_Status.Success)
                    {
                        return diff;
                    }
                    else
                    {
                        if (output != null && output.Count == 1)
                        {
                            if (output[0].Trim().ToLower().IndexOf("ok") != 0)
                            {
                                response.Status = CommandResponse_Status.Invalid;
                                response.ErrorCode = -1;
                                response.Message = "Invalid response from device";
                            }

                        }
                        else
                        {
                            response.Status = CommandResponse_Status.Invalid;
                            response.ErrorCode = -1;
                            response.Message = "Invalid response from device";
                        }

                        // The sync runs even when the reply was judged invalid, so the model still
                        // reflects what the device now holds. A sync failure replaces the
                        // invalid-reply response.
                        diff = SyncFromDevice();
                        if (!diff.TotalSuccess)
                        {
                            return diff;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response = new CommandResponse();
                response.ErrorCode = -1;
                response.Message = ex.Message;
                response.Status = CommandResponse_Status.Invalid;
            }
            return response;
        }

        public class CalPoint
        {
            public CalPoint(UInt16 Limit, float Offset, float Multiplier)
            {
                this.UpperLimit = Limit;
                this.Offset = Offset;
                this.Multiplier = Multiplier;
            }

            public UInt16 UpperLimit;
            public float Offset;
            public float Multiplier;
        }


        public enum OutputMeasureType
        {
            Voltage,
            Current,
            Power,
            Temperature
        };

        public enum ThresholdChannelType
        {
            Current,
            Power
        };

        public enum RecordChannelType
        {
            Voltage,
            Current
        };

        public class OutputMeasurementValue
        {
            public OutputMeasureType MeasType;

            public string PortName;

            public float Value;
        };


        /// <summary>
        /// Cable states read by RefreshDetailedOutputMode when fixture detection is not 1.
        /// </summary>
        public enum CableStatus
        {
            Legacy = 0,
            Override = 1,
            Unknown = 2,
        }

        /// <summary>
        /// Each Description attribute holds the display text for a mode. Unknown is shown as
        /// "DISABLED".
        /// </summary>
        public enum OutputMode
        {
            [System.ComponentModel.Description("Manual 5V")]
            Manual5V = 0,
            [System.ComponentModel.Description("Manual 3V3")]
            Manual3V3 = 1,
            [System.ComponentModel.Description("5V")]
            Automatic5V = 2,
            [System.ComponentModel.Description("3V3")]
            Automatic3V3 = 3,
            [System.ComponentModel.Description("DISABLED")]
            Unknown = 4,
        }

        /// <summary>
        /// Derives mDetailedOutputMode from mIntelligentFixture_Detection, mCableStatus and the
        /// mOutputMode string. It must be called again after any of those change, because the
        /// derived value is stored rather than computed on read.
        /// </summary>
        public void RefreshDetailedOutputMode()
        {
            // When detection is 1, the mode is automatic whatever the cable state is.
            if (mIntelligentFixture_Detection == 1)
            {
                // Only the exact string "3V3" selects 3V3; any other value, including null, counts
                // as 5V.
                if (mOutputMode == "3V3")
                {
                    mDetailedOutputMode = TorridonPowerModule.OutputMode.Automatic3V3;
                }
                else
                {
                    mDetailedOutputMode = TorridonPowerModule.OutputMode.Automatic5V;
                }
            }
            else
            {
                // Legacy gives an automatic mode, Override gives a manual mode, and Unknown gives
                // Unknown.
                switch (mCableStatus)
                {
                    case CableStatus.Legacy:
                        if (mOutputMode == "3V3")
                        {
                            mDetailedOutputMode = TorridonPowerModule.OutputMode.Automatic3V3;
                        }
                        else
                        {
                            mDetailedOutputMode = TorridonPowerModule.OutputMode.Automatic5V;
                        }
                        break;
                    case CableStatus.Override:
                        if (mOutputMode == "3V3")
                        {
                            mDetailedOutputMode = TorridonPowerModule.OutputMode.Manual3V3;
                        }
                        else
                        {
                            mDetailedOutputMode = TorridonPowerModule.OutputMode.Manual5V;
                        }
                        break;
                    case CableStatus.Unknown:
                        mDetailedOutputMode = TorridonPowerModule.OutputMode.Unknown;
                        break;
                    // Any other enum value leaves mDetailedOutputMode as it was.
                    default:
                        break;
                }
            }

        }

        #region Model Access

        /// <summary>
        /// This and Model_GetPortData return the model's own list objects, so callers that change
        /// them change the model.
        /// </summary>
        public List<ModuleMeasurement> Model_GetMeasurements()
        {
            return mMeasurements;
        }

        public List<PowerModulePort> Model_GetPortData()
        {
            return mPorts;
        }

        /// <summary>
        /// Uses exact, case-sensitive == matching on the port name. It returns null if mPorts is
        /// null or no port matches.
        /// </summary>
        public PowerModulePort Model_GetPort(string Port)
        {
            if (mPorts != null)
            {
                foreach (PowerModulePort p in mPorts)
                {
                    if (p.mPortName == Port)
                    {
                        return p;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks a port up by position. It returns null when the index is at or beyond Count. A
        /// negative index passes the check and throws ArgumentOutOfRangeException.
        /// </summary>
        public PowerModulePort Model_GetPort(int Port)
        {
            if (mPorts != null)
            {
                if (mPorts.Count > Port)
                {
                    return mPorts[Port];
                }

                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Case-sensitive name lookup, with the same null results as the port lookup by name.
        /// </summary>
        public PowerModulePortGroup Model_GetPortGroup(string GroupName)
        {
            if (mPortGroups != null)
            {
                foreach (PowerModulePortGroup p in mPortGroups)
                {
                    if (p.GroupName == GroupName)
                    {
                        return p;
                    }
                }
            }

            return null;
        }

        public bool Model_TriggeringPresent()
        {
            return mTriggering_Present;
        }

        public bool Model_MultiRangeThresh_Present()
        {
            return mMultiRangeThresh_Present;
        }

        /// <summary>
        /// Reports the highest pattern voltage on ports 0 and 1 and the voltage limit the device
        /// reports for each. This method has no try/catch and no demo-mode branch, so a missing
        /// port or an unparsable limit reply throws to the caller.
        /// </summary>
        public void getMaxVoltages(out int max12V, out int max5V, out int limit12V, out int limit5V)
        {
            // The maxima start at 0, so an empty pattern, or one with only negative voltages,
            // reports 0.
            max12V = 0;
            max5V = 0;
            // These are the fallback limits, kept when a limit query fails or does not return
            // exactly one line.
            limit12V = 12000;
            limit5V = 3000;

            List<string> lines;

            PowerModulePort p12V = Model_GetPort(0);

            foreach (PowerModulePort.PowerModulePatternPoint p in p12V.mPatternPoints)
            {
                if (p.Voltage > max12V)
                {
                    max12V = p.Voltage;
                }
            }

            // The query is built from the port's PortName, for example
            // "conf:out:lim:<name>:volt?".
            CommandResponse response = this.ExecuteDeviceCommand("conf:out:lim:" + p12V.PortName + ":volt?", out lines);
            if (response.Status == CommandResponse_Status.Success)
            {
                if (lines != null && lines.Count == 1)
                {
                    // The last two characters are removed as a unit suffix before int.Parse. A
                    // reply shorter than two characters or with non-digit text throws.
                    limit12V = int.Parse(lines[0].Substring(0, lines[0].Length - 2));
                }
            }

            PowerModulePort p5V = Model_GetPort(1);

            foreach (PowerModulePort.PowerModulePatternPoint p in p5V.mPatternPoints)
            {
                if (p.Voltage > max5V)
                {
                    max5V = p.Voltage;
                }
            }

            response = this.ExecuteDeviceCommand("conf:out:lim:" + p5V.PortName + ":volt?", out lines);

            if (response.Status == CommandResponse_Status.Success)
            {
                if (lines != null && lines.Count == 1)
                {
                    limit5V = int.Parse(lines[0].Substring(0, lines[0].Length - 2));
                }
            }
        }



        public bool Model_OutputVoltageLimit_Present()
        {
            return mOutputVoltageLimit_Present;
        }

        public bool Model_PreTriggerOffset_Present()
        {
            return mPreTriggerOffset_Present;
        }

        public bool Model_ThresholdRecordTrigger_Present()
        {
            return mThresholdRecordTrigger_Present;
        }

        public bool Model_OutputPullDown_Present()
        {
            return mOutputPullDown_Present;
        }

        public bool Model_OutputCapacitance_Present()
        {
            return mOutputCapacitance_Present;
        }

        public bool Model_OutputModeSwitch_Present()
        {
            return mOutputModeSwitch_Present;
        }

        public bool Model_MemorySizable_Present()
        {
            return mMemorySizable_Present;
        }

        public long Model_MemoryCapacity()
        {
            return mMemoryCapacity;
        }

        public int Model_CurrentMeasSize()
        {
            return mCurrentMeasSize;
        }

        public int Model_GetGraphDisplayMin()
        {
            return mGraphDisplayMin;
        }

        #endregion Model Access

        /// <summary>
        /// Short-circuit evaluation means CheckComms is called only when a device is present and
        /// its connection type is not None.
        /// </summary>
        public bool CheckConnection()
        {
            return (this.mDevice != null) && 
                (this.mDevice.ConnectionType != Device_ConnectionType.None) && 
                (this.mDevice.ConnectionType != Device_ConnectionType.None && this.mDevice.CheckComms());
        }

        public AttachedDevice Device
        {
            get
            {
                return mDevice;
            }
            set
            {
                mDevice = value;
                // Setting the device also caches its DeviceTarget, which ConnectionMethod returns.
                // Assigning null stores it and then throws on this line.
                mDeviceConnection = mDevice.DeviceTarget;
            }
        }

        /// <summary>
        /// Throws a NullReferenceException if no device has been assigned.
        /// </summary>
        public DeviceIdentity IdentityInfo
        {
            get
            {
                return mDevice.IdentityInfo;
            }
        }

        /// <summary>
        /// When true, most command methods here only log and update the model.
        /// SetRegisterValue_Legacy and getMaxVoltages still contact the device.
        /// </summary>
        public bool DemoMode
        {
            get
            {
                return mDemoDevice;
            }
            set
            {

                mDemoDevice = value;
            }
        }

        public ConfigHeaderInfo ConfigHeader
        {
            get
            {
                return mConfigHeader;
            }
        }

        public EnumeratedDeviceTarget ConnectionMethod
        {
            get
            {
                return mDeviceConnection;
            }
        }

        public int UnitWarningTemp
        {
            get
            {
                return mUnitWarningTemp;
            }
        }

        public int UnitCutoffTemp
        {
            get
            {
                return mUnitCutoffTemp;
            }
        }

        public int FetWarningTemp
        {
            get
            {
                return mFetWarningTemp;
            }
        }

        public int FetCutoffTemp
        {
            get
            {
                return mFetCutoffTemp;
            }
        }

        public bool DisallowMidwayRecordViewing
        {
            get
            {
                return mDisallowMidwayRecordViewing;
            }
        }

        public bool FixtureModeChangeFlag
        {
            get
            {
                return mFixtureModeChangeFlag;
            }
        }

        public CableStatus CableState
        {
            get
            {
                return mCableStatus;
            }
        }

        public OutputMode DetailedOutputMode
        {
            get
            {
                return mDetailedOutputMode;
            }
        }

        /// <summary>
        /// Reading this property clears the flag, so it returns true at most once for each time
        /// mCableChange is set.
        /// </summary>
        public bool CableStatusChanged
        {
            get
            {
                bool change = mCableChange;
                mCableChange = false;
                return change;
            }
        }
    }
}
