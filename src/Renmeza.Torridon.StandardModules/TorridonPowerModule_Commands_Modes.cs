/*
 * Reads and writes the power module's mode, trigger, record, fault and output settings, each
 * through a method that returns a CommandResponse instead of throwing. Getters take a FromDevice
 * flag. When it is false, or the module is a demo device, they return the cached field. Otherwise
 * they send a short-form query through ExecuteDeviceCommand, validate the reply and refresh the
 * cache. Setters first check the value or port against the module model, log the long-form command
 * and update the cache, then send the short-form command and require a reply beginning with "ok".
 * A change of output mode swaps which alternate ports are active and re-reads the per-port
 * settings that depend on the mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renmeza.Torridon.Helpers;

namespace Renmeza.Torridon.StandardModules
{
  public partial class TorridonPowerModule : ITorridonBaseModule
  {
    /// <summary>
    /// Returns the power-up trigger mode as a trimmed string. With FromDevice false, or on a demo
    /// device, it returns mPowerUpTriggerMode without any device traffic. Otherwise it requires
    /// exactly one reply line that does not contain "FAIL". On any failure TriggerMode stays null,
    /// and an exception is reported as an Invalid response with the exception message.
    /// </summary>
    public CommandResponse GetPowerUpTriggerMode(out string TriggerMode, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      TriggerMode = null;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.Message = null;
        resp.ErrorCode = 0;

        // Logging depends only on FromDevice, so a demo device asked with FromDevice true still
        // logs the query even though the cached value is returned.
        if (FromDevice)
        {
          NotifyLogItem("#Request the power up trigger mode", CommsLogLine_Type.LineComment);
          NotifyLogItem("CONFig:RUN:TRIGger:MODE?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          TriggerMode = mPowerUpTriggerMode;
          return resp;
        }

        // The comment line and query are logged in long form, while the device receives the
        // lowercase short form of the same query.
        CommandResponse currResp = ExecuteDeviceCommand("conf:run:trig:mode?", out List<string> result);

        // A transport or command failure is passed back to the caller unchanged, with TriggerMode
        // still null and the cache untouched.
        if (currResp.Status != CommandResponse_Status.Success) return currResp;
        
        // A missing reply or a multi-line reply marks the response Invalid but does not return
        // here; control falls through to the final return, leaving TriggerMode null.
        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
        }
        else 
        {
          // The "FAIL" match is a case-sensitive substring test anywhere in the line, so a reply
          // such as "FAILED" is also rejected.
          if (result[0].IndexOf("FAIL") != -1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
            return resp;
          }

          // The cache is updated only when a reply is accepted, so a rejected reply leaves the
          // previous cached mode in place.
          TriggerMode = result[0].Trim();
          mPowerUpTriggerMode = TriggerMode;
        }
      }
      catch (Exception e)
      {
        // A new response object is built so that the Success status set at the top cannot leak
        // into the error result.
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Re-targets the active port list after mOutputMode has changed, then re-reads the
    /// mode-dependent settings of the two active ports. It returns the first response that is not
    /// TotalSuccess, otherwise a fresh Success. It has no try/catch of its own, so an exception
    /// propagates to the caller; GetOutputMode calls it inside its try block.
    /// </summary>
    private CommandResponse UpdateAfterOutputModeChange()
    {
      CommandResponse resp;

      //If "disabled" try to work out which mode is applicable by querying the voltages on the rails (get index = 0 - 2)
      int index;
      // The "DISABLED" comparison is exact and case-sensitive. For any other mode string the mode
      // name is looked up directly in mOutputModeSwitch_Options.
      if (mOutputMode == "DISABLED")
      {
        // A measurement failure here aborts the whole update and returns the failed response, with
        // mPorts left as it was.
        resp = ExecuteDeviceCommand("meas:out?", out List<string> tmpResult);
        if (resp.Status == CommandResponse_Status.Success)
        {
          bool assume5V = true;
          //Check if we have voltage on 3V3 pin
          if (tmpResult.Count > 0)
          {
            // Every measurement line is scanned, and a "3v3" match is case-insensitive. For
            // example, a line "3V3: 3.29V" selects the 3V3 option. An empty reply, or no matching
            // line, keeps the 5V default.
            foreach (string line in tmpResult)
            {
              if (line.ToLower().Contains("3v3"))
              {
                assume5V = false;
              }
            }
          }

          //Select index of mode
          if (assume5V)
          {
            // The option names "5V" and "3V3" are looked up in mOutputModeSwitch_Options, so the
            // index depends on where they sit in that list.
            index = mOutputModeSwitch_Options.IndexOf("5V");
          }
          else
          {
            index = mOutputModeSwitch_Options.IndexOf("3V3");
          }
        }
        else
        {
          return resp;
        }
      }
      else
      {
        // The current mode string must match an entry of mOutputModeSwitch_Options exactly to give
        // its index.
        index = mOutputModeSwitch_Options.IndexOf(mOutputMode);
      }

      // The count is captured before mPorts is cleared, because the clear would otherwise reset it
      // to zero and collapse the offset into mAltPorts.
      int portsPerMode = mPorts.Count;

      //Assign the new ports to the upper level class
      mPorts.Clear();
      // Two consecutive alternate ports are taken, starting at portsPerMode * index. For example,
      // with two ports per mode and index 1, mPorts becomes mAltPorts[2] and mAltPorts[3].
      // mAltPorts is laid out as one block per option.
      for (int i = portsPerMode * index; i < (portsPerMode * index) + 2; i++)
      {
        mPorts.Add(mAltPorts[i]);
      }

      //Get porperties that change with modes and to update cache
      resp = GetTriggerOutThreshold(Model_GetPort(0).PortName, ThresholdChannelType.Current, out long currThreshold, true);
      if (!resp.TotalSuccess) return resp;

      resp = GetTriggerOutThreshold(Model_GetPort(1).PortName, ThresholdChannelType.Current, out currThreshold, true);
      if (!resp.TotalSuccess) return resp;

      resp = GetTriggerOutThreshold(Model_GetPort(0).PortName, ThresholdChannelType.Power, out long powerThreshold, true);
      if (!resp.TotalSuccess) return resp;

      resp = GetTriggerOutThreshold(Model_GetPort(1).PortName, ThresholdChannelType.Power, out powerThreshold, true);
      if (!resp.TotalSuccess) return resp;

      resp = GetPortVoltageLimit(Model_GetPort(0).PortName, out int voltageLimit, true);
      if (!resp.TotalSuccess) return resp;

      resp = GetPortVoltageLimit(Model_GetPort(1).PortName, out voltageLimit, true);
      if (!resp.TotalSuccess) return resp;

      // Record channel enable states are read for both current and voltage on each active port,
      // after the thresholds and voltage limits have been read.
      resp = GetRecordChannelEnableState(Model_GetPort(0).PortName, RecordChannelType.Current, out bool enabled, true);
      if (!resp.TotalSuccess) return resp;

      resp = GetRecordChannelEnableState(Model_GetPort(0).PortName, RecordChannelType.Voltage, out enabled, true);
      if (!resp.TotalSuccess) return resp;

      resp = GetRecordChannelEnableState(Model_GetPort(1).PortName, RecordChannelType.Current, out enabled, true);
      if (!resp.TotalSuccess) return resp;

      resp = GetRecordChannelEnableState(Model_GetPort(1).PortName, RecordChannelType.Voltage, out enabled, true);
      if (!resp.TotalSuccess) return resp;

      //Success
      resp = new CommandResponse();
      // A new response is built because resp still holds the last GetRecordChannelEnableState
      // result.
      resp.Status = CommandResponse_Status.Success;
      resp.Message = null;
      resp.ErrorCode = 0;
      return resp;
    }

    /// <summary>
    /// Returns the output mode. When the device reports a mode different from the cached one, it
    /// also rebuilds the active ports through UpdateAfterOutputModeChange and returns that call's
    /// response. When the mode is unchanged, it returns Success without re-reading anything.
    /// </summary>
    public CommandResponse GetOutputMode(out string OutputMode, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      OutputMode = null;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.Message = null;
        resp.ErrorCode = 0;

        if (FromDevice)
        {
          NotifyLogItem("#Request the output mode", CommsLogLine_Type.LineComment);
          NotifyLogItem("CONFig:OUTput:MODE?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          OutputMode = mOutputMode;
          return resp;
        }

        CommandResponse currResp = ExecuteDeviceCommand("conf:out:mode?", out List<string> result);

        if (currResp.Status != CommandResponse_Status.Success) return currResp;
        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
        }
        else 
        {
          if (result[0].IndexOf("FAIL") != -1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
            return resp;
          }

          // OutputMode is set before the comparison below, so the caller gets the reported mode
          // even if the follow-up refresh fails.
          OutputMode = result[0].Trim();

          //If mode is different, update mode-specific things
          if (mOutputMode != OutputMode)
          {
            // The cache must be updated first, because UpdateAfterOutputModeChange decides the
            // port block from mOutputMode. If the refresh then fails, the new mode stays cached
            // while the per-port values may be only partly refreshed.
            mOutputMode = OutputMode;

            return UpdateAfterOutputModeChange();
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Returns the pre-trigger offset as an integer percentage, cached in mPreTriggerOffset. The
    /// device reply is expected to carry one trailing character after the number.
    /// </summary>
    public CommandResponse GetTriggerOffset(out int Offset, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      Offset = 0;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        if (FromDevice)
        {
          NotifyLogItem("#Request trigger offset", CommsLogLine_Type.LineComment);
          NotifyLogItem("RECord:TRIGger:PRE?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          Offset = mPreTriggerOffset;
          return resp;
        }

        CommandResponse currResp = ExecuteDeviceCommand("rec:trig:pre?", out List<string> result);

        if (currResp.Status != CommandResponse_Status.Success) return currResp;

        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
          return resp;
        }

        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        // The last character is dropped from the reply. For example, "25%" becomes "25". An empty
        // reply line makes Substring throw, and the catch block turns that into an Invalid
        // response.
        string percAmount = result[0].ToLower().Substring(0, result[0].ToLower().Length - 1);

        // int.TryParse here uses the current culture and the default integer style. On failure it
        // sets Offset to 0, and the cache is left unchanged.
        if (int.TryParse(percAmount, out Offset) == false)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
          return resp;
        }

        // The cache is updated only after a successful parse.
        mPreTriggerOffset = Offset;
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Returns the record limit percentage as a float, cached in mRecordLimit, using the same
    /// strip-last-character parsing as the trigger offset.
    /// </summary>
    public CommandResponse GetRecordDepth(out float Depth, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      Depth = 0;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        if (FromDevice)
        {
          NotifyLogItem("#Request record limit", CommsLogLine_Type.LineComment);
          NotifyLogItem("RECord:LIMit:PERcentage?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          Depth = mRecordLimit;
          return resp;
        }

        CommandResponse currResp = ExecuteDeviceCommand("rec:lim:per?", out List<string> result);

        if (currResp.Status != CommandResponse_Status.Success) return currResp;

        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
        }
        else
        {
          resp.Status = CommandResponse_Status.Success;
          resp.ErrorCode = 0;
          resp.Message = null;

          // For example, a reply "12.5%" becomes "12.5" and parses to 12.5f. An empty line throws
          // in Substring, which is reported through the catch block.
          string percAmount = result[0].ToLower().Substring(0, result[0].ToLower().Length - 1);

          // The invariant culture fixes '.' as the decimal separator, so parsing does not depend
          // on the host's regional settings.
          if (float.TryParse(percAmount, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out Depth) == false)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
            return resp;
          }

          mRecordLimit = Depth;
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Checks only the ports currently in mPorts, not mAltPorts. It returns false as soon as any
    /// port has a non-empty mPatternPoints list, and returns true when mPorts is empty or all lists
    /// are null or empty.
    /// </summary>
    public bool ArePatternsEmpty()
    {
      foreach (PowerModulePort port in mPorts)
      {
        if (port.mPatternPoints != null && port.mPatternPoints.Count > 0) return false;
      }

      //No patterns defined
      return true;
    }

    /// <summary>
    /// Returns the power-up power state, true for "on" and false for "off". Both values are matched
    /// case-insensitively but without trimming, so " on" or "on\r" would be rejected.
    /// </summary>
    public CommandResponse GetPowerUpState(out bool PlugState, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      PlugState = false;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        if (FromDevice)
        {
          // Unlike the other getters, only the query line is logged here, with no preceding
          // comment line.
          NotifyLogItem("RUN:POWer?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          PlugState = mPowerState;
          return resp;
        }

        CommandResponse currResp = ExecuteDeviceCommand("run:pow?", out List<string> result);

        if (currResp.Status != CommandResponse_Status.Success) return currResp;

        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
        }
        else
        {
          resp.Status = CommandResponse_Status.Success;
          resp.ErrorCode = 0;
          resp.Message = null;

          if (result[0].ToLower() == "on")
          {
            PlugState = true;
            mPowerState = true;
          }
          else if (result[0].ToLower() == "off")
          {
            PlugState = false;
            mPowerState = false;
          }
          else
          {
            // An unrecognised reply leaves PlugState false and mPowerState unchanged.
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Returns whether the pattern is running. It maps "running" to true and "stopped" to false,
    /// case-insensitively, and caches the result in mPatternRunState. Any other reply is Invalid
    /// and leaves the cache as it was.
    /// </summary>
    public CommandResponse GetPatternRunState(out bool RunState, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      RunState = false;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        if (FromDevice)
        {
          // This comment line is tagged StatusQueryComment rather than LineComment, unlike the
          // other getters in this class.
          NotifyLogItem("#Request the pattern run state", CommsLogLine_Type.StatusQueryComment);
          NotifyLogItem("RUN:PATtern?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          RunState = mPatternRunState;
          return resp;
        }

        CommandResponse currResp = ExecuteDeviceCommand("run:pat?", out List<string> result);

        if (currResp.Status != CommandResponse_Status.Success) return currResp;

        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
        }
        else
        {
          resp.Status = CommandResponse_Status.Success;
          resp.ErrorCode = 0;
          resp.Message = null;

          if (result[0].ToLower() == "running")
          {
            RunState = true;
            mPatternRunState = true;
          }
          else if (result[0].ToLower() == "stopped")
          {
            RunState = false;
            mPatternRunState = false;
          }
          else
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Runs the device self-test query and returns its reply lines. It has no FromDevice flag or
    /// cache, so every non-demo call goes to the device. A demo device always reports a single "OK"
    /// line.
    /// </summary>
    public CommandResponse GetTestState(out List<string> TestState)
    {
      CommandResponse resp = new CommandResponse();
      TestState = null;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        if (mDemoDevice)
        {
          TestState = new List<string>();
          TestState.Add("OK");
        }
        else
        {
          CommandResponse currResp = ExecuteDeviceCommand("*tst?", out List<string> result);

          // A Failed status is accepted along with Success, so the reply lines can still be
          // returned when the self-test itself reports failure. Any other status is returned
          // unchanged.
          if (currResp.Status != CommandResponse_Status.Success && currResp.Status != CommandResponse_Status.Failed) return currResp;

          if (result == null || result.Count == 0)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "No response from device";
          }
          else
          {
            resp.Status = CommandResponse_Status.Success;
            resp.ErrorCode = 0;
            resp.Message = null;

            if (result != null && result.Count > 0)
            {
              //Skip failure line
              if (result.Count > 1 && result[0].Trim() == "FAIL") result.RemoveAt(0);
              // TestState is the same list instance produced by ExecuteDeviceCommand, with a
              // leading "FAIL" line removed when more lines follow. For example, ["FAIL", "Rail
              // fault"] becomes ["Rail fault"], while a lone ["FAIL"] is returned as is. The
              // "FAIL" match is exact after trimming.
              TestState = result;              
            }
            else
            {
              resp.Status = CommandResponse_Status.Invalid;
              resp.ErrorCode = -1;
              resp.Message = "No response from device";
            }
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Returns the device's fault text lines, with no caching and no logging. A demo device reports
    /// ["OK"].
    /// </summary>
    public CommandResponse GetFaultState(out List<string> FaultText)
    {
      CommandResponse resp = new CommandResponse();
      FaultText = null;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        if (mDemoDevice)
        {
          FaultText = new List<string>();
          FaultText.Add("OK");
        }
        else
        {
          CommandResponse currResp = ExecuteDeviceCommand("conf:fault?", out List<string> result);

          // Unlike GetTestState, only Success is accepted here; any other status is returned
          // unchanged and FaultText stays null.
          if (currResp.Status != CommandResponse_Status.Success) return currResp;

          if (result == null || result.Count == 0)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "No response from device";
          }
          else
          {
            resp.Status = CommandResponse_Status.Success;
            resp.ErrorCode = 0;
            resp.Message = null;

            if (result != null && result.Count > 0)
            {
              // Any number of lines of one or more is accepted, and they are returned without
              // trimming or filtering.
              FaultText = result;
            }
            else
            {
              resp.Status = CommandResponse_Status.Invalid;
              resp.ErrorCode = -1;
              resp.Message = "No response from device";
            }
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }



    /// <summary>
    /// Sends the fault reset command and requires a single reply line that starts with "ok".
    /// </summary>
    public CommandResponse ResetFaultState()
    {
      CommandResponse resp = new CommandResponse();

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        // Both log lines are written even for a demo device, and in that case no command is sent
        // and Success is returned.
        NotifyLogItem("#Reset the internal fault system", CommsLogLine_Type.LineComment);
        NotifyLogItem("CONFig:FAULT:RESET", CommsLogLine_Type.Command);

        if (!mDemoDevice)
        {
          CommandResponse currResp = ExecuteDeviceCommand("conf:fault reset", out List<string> result);

          if (currResp.Status != CommandResponse_Status.Success) return currResp;

          if (result == null || result.Count != 1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
          }
          else
          {
            // The reply is trimmed and lowercased, then must start with "ok". For example, " OK "
            // and "ok, reset" pass, but "not ok" fails because "ok" is not at index 0.
            if (result[0].Trim().ToLower().IndexOf("ok") != 0)
            {
              resp.Status = CommandResponse_Status.Invalid;
              resp.ErrorCode = -1;
              resp.Message = "Invalid response from device";
            }
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Returns the record averaging mode string. It uses the same cache, logging and "FAIL" checks
    /// as the other string getters, caching the trimmed reply in mRecordAveragingMode.
    /// </summary>
    public CommandResponse GetRecordAverageMode(out string AverageMode, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      AverageMode = null;


      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.Message = null;
        resp.ErrorCode = 0;

        if (FromDevice)
        {
          NotifyLogItem("#Request the record average setting", CommsLogLine_Type.LineComment);
          NotifyLogItem("RECord:AVErage?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          AverageMode = mRecordAveragingMode;
          return resp;
        }

        CommandResponse currResp = ExecuteDeviceCommand("rec:ave?", out List<string> result);

        if (currResp.Status != CommandResponse_Status.Success) return currResp;

        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
        }
        else
        {
          if (result[0].IndexOf("FAIL") != -1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
            return resp;
          }

          AverageMode = result[0].Trim();
          mRecordAveragingMode = AverageMode;
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Returns the record trigger mode string and caches the trimmed reply in mRecordTriggerMode.
    /// On an invalid reply TriggerMode stays null and the cache is not touched.
    /// </summary>
    public CommandResponse GetRecordTriggerMode(out string TriggerMode, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      TriggerMode = null;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.Message = null;
        resp.ErrorCode = 0;

        if (FromDevice)
        {
          NotifyLogItem("#Request the record trigger mode setting", CommsLogLine_Type.LineComment);
          NotifyLogItem("RECord:TRIGger:MODE?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          TriggerMode = mRecordTriggerMode;
          return resp;
        }

        CommandResponse currResp = ExecuteDeviceCommand("rec:trig:mode?", out List<string> result);

        if (currResp.Status != CommandResponse_Status.Success) return currResp;

        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
        }
        else
        {
          if (result[0].IndexOf("FAIL") != -1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
            return resp;
          }

          TriggerMode = result[0].Trim();
          mRecordTriggerMode = TriggerMode;
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Returns the trigger-out mode string and caches the trimmed reply in mTriggerOutMode,
    /// following the same query and validation steps as GetRecordTriggerMode.
    /// </summary>
    public CommandResponse GetTriggerOutMode(out string TriggerMode, bool FromDevice)
    {
      CommandResponse resp = new CommandResponse();
      TriggerMode = null;

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.Message = null;
        resp.ErrorCode = 0;

        if (FromDevice)
        {
          NotifyLogItem("#Request the trigger out mode", CommsLogLine_Type.LineComment);
          NotifyLogItem("TRIGger:OUT:MODE?", CommsLogLine_Type.SettingQuery);
        }

        //Use the cached value if device disconnected
        if (mDemoDevice || !FromDevice)
        {
          TriggerMode = mTriggerOutMode;
          return resp;
        }

        CommandResponse currResp = ExecuteDeviceCommand("trig:out:mode?", out List<string> result);

        if (currResp.Status != CommandResponse_Status.Success) return currResp;

        if (result == null || result.Count != 1)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.ErrorCode = -1;
          resp.Message = "Invalid response from device";
        }
        else
        {
          if (result[0].IndexOf("FAIL") != -1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
            return resp;
          }

          TriggerMode = result[0].Trim();
          mTriggerOutMode = TriggerMode;
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Sets the record trigger mode after checking it against the model's allowed list. The value
    /// is inserted verbatim into both the long-form log line and the short-form device command.
    /// </summary>
    public CommandResponse SetRecordTriggerMode(string TriggerMode)
    {
      CommandResponse resp = new CommandResponse();

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        // A value not in Model_GetRecordTriggerModes() is rejected before anything is logged or
        // cached, so the cache only ever receives listed modes from this method.
        if (!Model_GetRecordTriggerModes().Contains(TriggerMode))
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.Message = "Trigger mode is not valid";
          resp.ErrorCode = -1;
          return resp;
        }

        //Log the command attempt
        NotifyLogItem("#Set the record trigger mode to: " + TriggerMode, CommsLogLine_Type.LineComment);
        NotifyLogItem("RECord:TRIGger:MODE " + TriggerMode, CommsLogLine_Type.Command);
        // The cache is written before the device is contacted. If the device then fails or replies
        // without "ok", mRecordTriggerMode still holds the new value.
        mRecordTriggerMode = TriggerMode;

        if (!mDemoDevice)
        {
          // For example, a mode "EXT" is sent as "rec:trig:mode EXT".
          CommandResponse currResp = ExecuteDeviceCommand("rec:trig:mode " + TriggerMode, out List<string> result);

          if (currResp.Status != CommandResponse_Status.Success) return currResp;

          if (result == null || result.Count != 1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
          }
          else
          {
            // The same "ok"-prefix test as ResetFaultState is used: the reply is trimmed and
            // lowercased, and "ok" must appear at index 0.
            if (result[0].Trim().ToLower().IndexOf("ok") != 0)
            {
              resp.Status = CommandResponse_Status.Invalid;
              resp.ErrorCode = -1;
              resp.Message = "Invalid response from device";
            }
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Sets the trigger-out mode after validating it against Model_GetTriggerOutModes(). It logs,
    /// caches and sends in that order, so the cache changes even when the device rejects the value.
    /// </summary>
    public CommandResponse SetTriggerOutMode(string TriggerMode)
    {
      CommandResponse resp = new CommandResponse();

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        // A rejected mode returns Invalid with nothing logged, cached or sent.
        if (!Model_GetTriggerOutModes().Contains(TriggerMode))
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.Message = "Trigger mode is not valid";
          resp.ErrorCode = -1;
          return resp;
        }

        //Log the command attempt
        NotifyLogItem("#Set the trigger out mode to: " + TriggerMode, CommsLogLine_Type.LineComment);
        NotifyLogItem("TRIGger:OUT:MODE " + TriggerMode, CommsLogLine_Type.Command);
        mTriggerOutMode = TriggerMode; //Update the cache whether the device is connected or not

        if (!mDemoDevice)
        {
          CommandResponse currResp = ExecuteDeviceCommand("trig:out:mode " + TriggerMode, out List<string> result);

          if (currResp.Status != CommandResponse_Status.Success) return currResp;

          if (result == null || result.Count != 1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
          }
          else
          {
            if (result[0].Trim().ToLower().IndexOf("ok") != 0)
            {
              resp.Status = CommandResponse_Status.Invalid;
              resp.ErrorCode = -1;
              resp.Message = "Invalid response from device";
            }
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Enables or disables the external pattern trigger by sending "ON" or "OFF". It is refused
    /// with Invalid when mTriggering_Present is false.
    /// </summary>
    public CommandResponse SetPatternRunExternalTriggerEnable(bool Enable)
    {
      CommandResponse resp = new CommandResponse();

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        //Create the enable string
        string enableString;
        if (Enable)
        {
          enableString = "ON";
        }
        else
        {
          enableString = "OFF";
        }

        // The capability check comes before logging and caching, so a module without triggering
        // leaves mPatternRunExternalTriggerEnable unchanged.
        if (!mTriggering_Present)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.Message = "External trigger not supported on this module";
          resp.ErrorCode = -1;
          return resp;
        }

        //Log the command attempt
        NotifyLogItem("#Set the external pattern trigger enable: " + enableString.ToString(), CommsLogLine_Type.LineComment);
        NotifyLogItem("PATtern:TRIGger:EXTernal " + enableString, CommsLogLine_Type.Command);
        mPatternRunExternalTriggerEnable = Enable; //Update the cache whether the device is connected or not

        if (!mDemoDevice)
        {
          // For example, Enable true sends "pat:trig:ext ON". The reply must be a single line
          // starting with "ok".
          CommandResponse currResp = ExecuteDeviceCommand("pat:trig:ext " + enableString, out List<string> result);

          if (currResp.Status != CommandResponse_Status.Success) return currResp;

          if (result == null || result.Count != 1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
          }
          else
          {
            if (result[0].Trim().ToLower().IndexOf("ok") != 0)
            {
              resp.Status = CommandResponse_Status.Invalid;
              resp.ErrorCode = -1;
              resp.Message = "Invalid response from device";
            }
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Turns the output pulldown on or off for one named port. It checks the port first, then the
    /// module's pulldown capability, then logs, caches on the port object and sends the command.
    /// </summary>
    public CommandResponse SetOutputPulldownEnable(string Port, bool Enable)
    {
      CommandResponse resp = new CommandResponse();

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        //Create the enable string
        string enableString;
        if (Enable)
        {
          enableString = "ON";
        }
        else
        {
          enableString = "OFF";
        }

        // Model_GetPort resolves the name. A null result means the port is unknown, and the method
        // returns before the capability check or any logging.
        PowerModulePort modulePort = Model_GetPort(Port);
        if (modulePort == null)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.Message = "Port: " + Port + ", not valid for this module";
          resp.ErrorCode = -1;
          return resp;
        }

        if (!mOutputPullDown_Present)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.Message = "Output pulldown not supported on this module";
          resp.ErrorCode = -1;
          return resp;
        }

        //Log the command attempt
        NotifyLogItem("#Set the output pulldown enable: " + enableString.ToString(), CommsLogLine_Type.LineComment);
        // The port name is inserted verbatim into both command forms. For example, port "A" with
        // Enable false logs "CONFig:OUTput:A:PULLdown OFF" and sends "conf:out:A:pull OFF".
        NotifyLogItem("CONFig:OUTput:" + Port + ":PULLdown " + enableString, CommsLogLine_Type.Command);
        // The flag is stored on the resolved PowerModulePort rather than on the module, so each
        // port keeps its own pulldown state.
        modulePort.mOutputPulldownEnable = Enable; //Update the cache whether the device is connected or not

        if (!mDemoDevice)
        {
          CommandResponse currResp = ExecuteDeviceCommand("conf:out:" + Port + ":pull " + enableString, out List<string> result);

          if (currResp.Status != CommandResponse_Status.Success) return currResp;

          if (result == null || result.Count != 1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
          }
          else
          {
            if (result[0].Trim().ToLower().IndexOf("ok") != 0)
            {
              resp.Status = CommandResponse_Status.Invalid;
              resp.ErrorCode = -1;
              resp.Message = "Invalid response from device";
            }
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }

    /// <summary>
    /// Turns the output capacitance on or off for one named port, using the same port check,
    /// capability check, cache-then-send order and "ok" reply rule as SetOutputPulldownEnable.
    /// </summary>
    public CommandResponse SetOutputCapacitanceEnable(string Port, bool Enable)
    {
      CommandResponse resp = new CommandResponse();

      try
      {
        resp.Status = CommandResponse_Status.Success;
        resp.ErrorCode = 0;
        resp.Message = null;

        //Create the enable string
        string enableString;
        if (Enable)
        {
          enableString = "ON";
        }
        else
        {
          enableString = "OFF";
        }

        PowerModulePort modulePort = Model_GetPort(Port);
        if (modulePort == null)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.Message = "Port: " + Port + ", not valid for this module";
          resp.ErrorCode = -1;
          return resp;
        }

        // A module without output capacitance returns Invalid after the port is validated, with
        // nothing logged or cached.
        if (!mOutputCapacitance_Present)
        {
          resp.Status = CommandResponse_Status.Invalid;
          resp.Message = "Output capacitance not supported on this module";
          resp.ErrorCode = -1;
          return resp;
        }

        //Log the command attempt
        NotifyLogItem("#Set the output capacitance enable: " + enableString.ToString(), CommsLogLine_Type.LineComment);
        NotifyLogItem("CONFig:OUTput:" + Port + ":CAPacitance " + enableString, CommsLogLine_Type.Command);
        modulePort.mOutputCapacitanceEnable = Enable; //Update the cache whether the device is connected or not

        if (!mDemoDevice)
        {
          // For example, port "B" with Enable true sends "conf:out:B:cap ON". Any status other
          // than Success from ExecuteDeviceCommand is returned as is, while the port's cached flag
          // already holds the new value.
          CommandResponse currResp = ExecuteDeviceCommand("conf:out:" + Port + ":cap " + enableString, out List<string> result);

          if (currResp.Status != CommandResponse_Status.Success) return currResp;

          if (result == null || result.Count != 1)
          {
            resp.Status = CommandResponse_Status.Invalid;
            resp.ErrorCode = -1;
            resp.Message = "Invalid response from device";
          }
          else
          {
            if (result[0].Trim().ToLower().IndexOf("ok") != 0)
            {
              resp.Status = CommandResponse_Status.Invalid;
              resp.ErrorCode = -1;
              resp.Message = "Invalid response from device";
            }
          }
        }
      }
      catch (Exception e)
      {
        resp = new CommandResponse();
        resp.ErrorCode = -1;
        resp.Message = e.Message;
        resp.Status = CommandResponse_Status.Invalid;
      }

      return resp;
    }
  }
}
