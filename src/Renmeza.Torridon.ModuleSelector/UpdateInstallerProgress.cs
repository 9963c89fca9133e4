/*
 * Shows an update download's progress in a small window with a label, a progress bar and a Cancel
 * button. The download thread passes each new DownloadInfo to UpdateDownloadProgress, which only
 * stores it and raises a flag. A 100 ms timer on the form's thread picks up the latest one,
 * refreshes the controls, and hands a complete, error-free download to the install action. Show,
 * Close and BringToFront can be called from any thread because they are marshalled onto the form's
 * thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    ///     Progress of a software update download. The download thread drives it; the form shows the latest progress
    ///     on its own thread and starts the install once the download is complete.
    /// </summary>
    internal class UpdateInstallerProgress : Form
    {
        private readonly Action<InstallSoftwareUpdate.DownloadInfo> mInstall;
        private readonly Label mText;
        private readonly ProgressBar mBar;
        private readonly Timer mTimer;
        private InstallSoftwareUpdate.DownloadInfo mLatest;
        /// <summary>
        /// mChanged is set after mLatest, so the timer never sees the flag before the new value.
        /// mInstalling makes the install action run at most once, even when more complete reports
        /// arrive.
        /// </summary>
        private volatile bool mChanged, mInstalling;

        internal UpdateInstallerProgress(Action<InstallSoftwareUpdate.DownloadInfo> Install, Action Abort)
        {
            mInstall = Install;
            Text = "Downloading Update";
            Size = new Size(400, 150);
            StartPosition = FormStartPosition.CenterScreen;
            mText = new Label { Dock = DockStyle.Top, Height = 40 };
            mBar = new ProgressBar { Dock = DockStyle.Top };
            Button Cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom };
            Cancel.Click += (S, E) => Abort();
            Controls.AddRange(new Control[] { Cancel, mBar, mText });
            mTimer = new Timer { Interval = 100 };
            mTimer.Tick += (S, E) => ShowProgress();
            mTimer.Start();
            // Reading Handle creates the window handle now. Without it, InvokeRequired would be
            // false on the download thread before the form is shown, and OnUiThread would run the
            // work on the wrong thread.
            IntPtr CreateHandleNow = Handle;
        }

        private void OnUiThread(Action Work)
        {
            // BeginInvoke queues the work and returns without waiting for it.
            if (InvokeRequired) BeginInvoke(Work);
            else Work();
        }

        internal new void Show() => OnUiThread(() => base.Show());

        /// <summary>
        /// The timer is stopped first, so no tick touches the controls after the form closes.
        /// </summary>
        internal new void Close() => OnUiThread(() => { mTimer.Stop(); base.Close(); });

        internal new void BringToFront() => OnUiThread(() => base.BringToFront());

        /// <summary>Takes the latest progress, from any thread</summary>
        internal void UpdateDownloadProgress(InstallSoftwareUpdate.DownloadInfo Progress)
        {
            mLatest = Progress;
            mChanged = true;
        }

        private void ShowProgress()
        {
            if (!mChanged) return;
            mChanged = false;
            InstallSoftwareUpdate.DownloadInfo Progress = mLatest;
            mText.Text = Progress.Error ?? "File " + Progress.FileNum + " of " + Progress.FileCount + ": " + Progress.FileName;
            // A negative progress value means there is no percentage, so the bar shows a marquee.
            // The value is clamped to 0–100: for example, -1 sets 0 and 130 sets 100.
            mBar.Style = Progress.Progress < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            mBar.Value = Math.Max(0, Math.Min(100, Progress.Progress));
            if (Progress.DownloadComplete && Progress.Error == null && !mInstalling)
            {
                mInstalling = true;
                mInstall(Progress);
            }
        }
    }
}
