using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.StandardModules;

namespace TestMonkey
{
    public delegate void VoidDelegate();

    /// <summary>
    ///     A screen that controls one module: keeps the module and the controller that opened it, logs the module's
    ///     events and reports errors, fatal ones to the controller, which closes the screen.
    /// </summary>
    public abstract class AbstractMainScreen : Form
    {
        /// <summary>Number of points on the scrolling measurement chart</summary>
        protected const int PUSH_CHART_LENGTH = 100;

        protected InternalController mControllerClass;
        protected ScriptLogViewer mEventView;
        protected Dictionary<Timer, bool> mPreviousEnabledStates = new Dictionary<Timer, bool>();
        protected bool mFormLoading = true;
        protected bool mFormClosing = false;
        protected bool mConnected;

        protected AbstractMainScreen(ITorridonBaseModule Module, InternalController ParentClass)
        {
            mControllerClass = ParentClass;
            this.Module = Module;
            // A demo module starts out not connected.
            mConnected = !Module.DemoMode;
            Load += OnLoad;
            FormClosing += (S, E) => mFormClosing = true;
            // mEventView may never have been created, hence the null check.
            FormClosed += (S, E) => mEventView?.Dispose();
        }

        public abstract ITorridonBaseModule Module { get; set; }

        protected abstract void OnLoad(object sender, EventArgs e);

        protected internal abstract void StopAllTimers();

        public abstract void DeviceDisconnected();

        internal abstract void SwitchToDemoMode();

        internal abstract void SwitchToLiveMode(AttachedDevice Device);

        /// <summary>Tells the user of an error; a fatal one stops the screen and hands it to the controller</summary>
        protected void ExceptionThrown(string Message, bool Fatal, Exception Ex = null)
        {
            // The trace gets the whole exception, while the message box shows only Ex.Message.
            Trace.TraceInformation("AbstractMainScreen.ExceptionThrown, " + Message + (Ex == null ? "" : ": " + Ex));
            // Lines logged here start with '#', as LogCmdResponse's do.
            LogEventMessage("#" + Message, CommsLogLine_Type.SystemError);
            if (!Fatal)
            {
                MessageBox.Show(this, Ex == null ? Message : Message + "\n\n" + Ex.Message, "TestMonkey", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Timers stop before the controller closes the screen, so no tick reaches the module
            // during the close.
            StopAllTimers();
            // The controller gets a new exception with Ex as its inner exception, and a message
            // combining both.
            mControllerClass.ExceptionThrown(this, new Exception(Ex == null ? Message : Message + ": " + Ex.Message, Ex));
        }

        /// <summary>Logs a command the module refused or could not send</summary>
        protected void LogCmdResponse(CommandResponse Response)
        {
            if (Response.Status != CommandResponse_Status.Success)
                LogEventMessage("#" + Response.Status + " (" + Response.ErrorCode + "): " + Response.Message, CommsLogLine_Type.ResponseError);
        }

        protected void LogEventMessage(string Text, CommsLogLine_Type Type)
        {
            // Logging is skipped with no viewer or a disposed one, so this can be called while the
            // form closes.
            if (mEventView != null && !mEventView.IsDisposed)
                mEventView.LogLine(Text, Type);
        }
    }
}
