using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    ///     Tells the user that a module stopped answering: one message at a time for each module, shown after the
    ///     caller returns, asking whether to reconnect
    /// </summary>
    public class ModuleDiconnectedMessageBoxHandler
    {
        private readonly HashSet<string> mShowing = new HashSet<string>();

        /// <summary>
        ///     Shows the message unless one for the module is already open; Answer gets true when the user asks to
        ///     reconnect. Returns false when a message for the module was already open.
        /// </summary>
        public bool ShowOnce(string SerialNumber, string Message, Action<bool> Answer)
        {
            // The lock makes the check and the add one step, so two threads reporting the same
            // module cannot both get a message.
            lock (mShowing)
            {
                if (!mShowing.Add(SerialNumber)) return false;
            }
            SynchronizationContext.Current.Post(State =>     // later, on the caller's (UI) thread: a window on a thread of its own would share the UI thread's handles
            {
                DialogResult Result = MessageBox.Show(Message + "\n\nTry to reconnect? (No: carry on offline)", "Module Disconnected",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // This is cleared before Answer runs, so a disconnect reported from inside Answer
                // can show a new message for the module.
                lock (mShowing) mShowing.Remove(SerialNumber);
                Answer(Result == DialogResult.Yes);
            }, null);
            return true;
        }
    }
}
