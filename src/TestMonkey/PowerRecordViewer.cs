/*
 * Downloads the module's whole recording in one blocking call on the UI thread, then shows it in a
 * virtual-mode table and a chart. DownloadRecording runs when the form is first shown and on the
 * Download button. It pauses the owner's two timers, advances a progress bar through the Progress
 * callback, and on success replaces mData and calls ShowData. The table asks Cell for each value,
 * and SaveCsv writes the same Cell values under the same Headers, so the file matches the table.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Renmeza.Torridon.StandardModules;

namespace TestMonkey
{
    /// <summary>
    ///     Downloads the module's recording, with its progress, and shows its rows (time, voltages, currents, powers,
    ///     trigger) in a table and on a chart; the rows can be saved as a CSV file.
    /// </summary>
    public class PowerRecordViewer : Form
    {
        /// <summary>The recording's column names, in the order of the row's values</summary>
        private static readonly string[] ValueColumns = { "12v", "12i", "12p", "5v", "5i", "5p", "TP" };

        private readonly PowerMainScreen mOwner;
        private readonly TorridonPowerModule mModule;
        private readonly ProgressBar mProgress;
        private readonly Label mStatus;
        private readonly DataGridView mTable;
        private readonly Chart mChart;
        /// <summary>
        /// Null until the first successful download; a failed download leaves the previous data in
        /// place.
        /// </summary>
        private PowerModuleRecordGridData mData;
        /// <summary>
        /// Running total from the Progress callback, reset at the start of each download.
        /// </summary>
        private int mReceived;

        public PowerRecordViewer(PowerMainScreen Owner, TorridonPowerModule Module)
        {
            mOwner = Owner;
            mModule = Module;
            Text = "Recording - " + Owner.Text;
            Size = new Size(900, 700);

            Button Download = new Button { Text = "Download", AutoSize = true }, Save = new Button { Text = "Save CSV...", AutoSize = true };
            Download.Click += (S, E) => DownloadRecording();
            Save.Click += SaveClicked;
            // The range is kept at least 1; Progress clamps its running total to this maximum.
            mProgress = new ProgressBar { Width = 250, Maximum = (int)Math.Max(1, Module.Model_MemoryCapacity() * 2) };
            mStatus = new Label { AutoSize = true, Anchor = AnchorStyles.Left };
            FlowLayoutPanel Tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            Tools.Controls.AddRange(new Control[] { Download, Save, mProgress, mStatus });

            mChart = new Chart { Dock = DockStyle.Fill };
            mChart.ChartAreas.Add(new ChartArea("Record"));
            mChart.ChartAreas[0].AxisX.Title = "mS";
            mTable = new DataGridView { Dock = DockStyle.Bottom, Height = 280, VirtualMode = true, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false };
            // In virtual mode the grid stores no values: each cell it shows is fetched from mData
            // through Cell.
            mTable.CellValueNeeded += (S, E) => E.Value = Cell(mData.Rows[E.RowIndex], E.ColumnIndex);

            Controls.AddRange(new Control[] { mChart, mTable, Tools });
            // Shown fires after the window first appears, so the form is visible before the
            // blocking download starts.
            Shown += (S, E) => DownloadRecording();
        }

        /// <summary>Reads the whole recording from the module, with the screen's own updates stopped meanwhile</summary>
        private void DownloadRecording()
        {
            bool Graph = mOwner.timerPushGraph.Enabled, Status = mOwner.timerStatus.Enabled;
            // Both timers are switched off for the blocking read and put back to the states saved
            // above, whether or not the read succeeds.
            mOwner.timerPushGraph.Enabled = mOwner.timerStatus.Enabled = false;
            mReceived = 0;
            mProgress.Value = 0;
            mStatus.Text = "Downloading...";
            // Refresh paints the status now, because the call below blocks the UI thread and
            // nothing would repaint until it returns.
            mStatus.Refresh();
            CommandResponse Response;
            PowerModuleRecordGridData Data;
            using (new Renmeza.Torridon.LookAndFeel.DisplayWaitCursor(this))
                Response = mModule.GetRecordedData(0, long.MaxValue, out Data, true, Progress);
            mOwner.timerPushGraph.Enabled = Graph;
            mOwner.timerStatus.Enabled = Status;
            // A null Data counts as a failure even when the status reports success.
            if (Response.Status != CommandResponse_Status.Success || Data == null)
            {
                mStatus.Text = "Download failed: " + Response.Message;
                return;
            }
            mData = Data;
            // The bar is filled at the end because the callback totals may stop short of the
            // maximum.
            mProgress.Value = mProgress.Maximum;
            mStatus.Text = mData.Rows.Count + " rows";
            ShowData();
        }

        private void Progress(int Bytes)
        {
            mReceived += Bytes;
            // Clamped, since a ProgressBar throws if Value is set above Maximum and the running
            // total can pass it.
            mProgress.Value = Math.Min(mReceived, mProgress.Maximum);
            mProgress.Refresh();
        }

        private void ShowData()
        {
            // RowCount goes to 0 before the columns change, so no cells are requested for the old
            // layout. Setting it to the row count afterwards makes the grid fetch the visible
            // cells through Cell.
            mTable.RowCount = 0;
            mTable.Columns.Clear();
            foreach (string Name in Headers()) mTable.Columns.Add(Name, Name);
            mTable.RowCount = mData.Rows.Count;

            mChart.Series.Clear();
            foreach (string Column in mData.Columns)
            {
                Series Line = mChart.Series.Add(Column);
                Line.ChartType = SeriesChartType.FastLine;
                // Row values are indexed by the column's position in ValueColumns, not by its
                // position in mData.Columns.
                int Index = Array.IndexOf(ValueColumns, Column);
                // double.MaxValue marks a missing value; those rows are left out of this series
                // instead of being plotted at that value.
                foreach (PowerModuleRecordGridRow Row in mData.Rows.Where(R => R[Index] != double.MaxValue))
                    Line.Points.AddXY(Row.time_mS, Row[Index]);
            }
        }

        private string[] Headers()
        {
            // Time first, then the recording's columns in order, then Trigger; Cell and SaveCsv
            // rely on this layout.
            return new[] { "Time (mS)" }.Concat(mData.Columns).Concat(new[] { "Trigger" }).ToArray();
        }

        /// <summary>A cell of the table: the time, a column of the recording (blank where the row has no value), or the trigger</summary>
        private object Cell(PowerModuleRecordGridRow Row, int Column)
        {
            if (Column == 0) return Row.time_mS;
            // With Columns ["12v", "5v"], column 1 maps to "12v" at row index 0 and column 2 to
            // "5v" at index 3, while column 3 is past the count and gives the trigger.
            if (Column > mData.Columns.Count) return Row.trigger;
            double Value = Row[Array.IndexOf(ValueColumns, mData.Columns[Column - 1])];
            // Null leaves the table cell blank and becomes an empty CSV field.
            return Value == double.MaxValue ? (object)null : Value;
        }

        private void SaveClicked(object sender, EventArgs e)
        {
            if (mData == null) return;
            using (SaveFileDialog Dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "recording.csv" })
            {
                if (Dialog.ShowDialog(this) == DialogResult.OK) SaveCsv(Dialog.FileName);
            }
        }

        /// <summary>Writes the table as CSV: a header line, then a line a row</summary>
        internal void SaveCsv(string FileName)
        {
            // StreamWriter with only a path replaces any existing file there.
            using (StreamWriter Writer = new StreamWriter(FileName))
            {
                Writer.WriteLine(string.Join(",", Headers()));
                foreach (PowerModuleRecordGridRow Row in mData.Rows)
                    Writer.WriteLine(string.Join(",", Enumerable.Range(0, mData.Columns.Count + 2).Select(C => Convert.ToString(Cell(Row, C), CultureInfo.InvariantCulture))));
            }
        }
    }
}
