/*
 * Edits the lists it is given in place, so the caller sees every change. The constructor builds
 * one table per list and a chart, wiring each table's edit and row-removal events to ReadGrid.
 * ReadGrid rebuilds that table's list, sorts it by time and redraws. Store and Reload call into
 * the owner screen, then refill both tables from the lists. mFilling keeps those refills from
 * running back into ReadGrid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Renmeza.Torridon.StandardModules;

namespace TestMonkey
{
    /// <summary>
    ///     Edits the output patterns of the two rails: a table of points (time in uS, voltage in mV, whether the
    ///     output ramps to the point or steps to it) for each rail, drawn from the rail's DC level. Points are added,
    ///     changed and deleted in the tables, stored to the module and reloaded from it through the power screen.
    /// </summary>
    public class PowerPatternEditor : Form
    {
        private readonly PowerMainScreen mOwner;
        /// <summary>
        /// These are the caller's lists, not copies, so every table edit clears and refills the
        /// same lists whoever passed them holds.
        /// </summary>
        private readonly List<PowerModulePort.PowerModulePatternPoint> mPattern5v, mPattern12v;
        private readonly DataGridView mGrid5v, mGrid12v;
        private readonly Chart mChart;
        /// <summary>
        /// Set while FillGrid rebuilds a table, so ReadGrid ignores the grid events that the
        /// rebuild raises.
        /// </summary>
        private bool mFilling;

        public PowerPatternEditor(PowerMainScreen Owner, List<PowerModulePort.PowerModulePatternPoint> Pattern5v, List<PowerModulePort.PowerModulePatternPoint> Pattern12v)
        {
            mOwner = Owner;
            mPattern5v = Pattern5v;
            mPattern12v = Pattern12v;
            Text = "Output Patterns - " + Owner.Text;
            Size = new Size(900, 700);

            mChart = new Chart { Dock = DockStyle.Fill };
            mChart.ChartAreas.Add(new ChartArea("Pattern"));
            mChart.ChartAreas[0].AxisX.Title = "uS";
            mChart.ChartAreas[0].AxisY.Title = "mV";
            // Each grid's handlers are bound here to its own list, so an edit in one table only
            // rewrites that rail's list.
            mGrid12v = PointGrid(mPattern12v);
            mGrid5v = PointGrid(mPattern5v);

            TableLayoutPanel Tables = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 300, ColumnCount = 2, RowCount = 2 };
            Tables.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Tables.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Tables.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Tables.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Port 0's name heads the left table, which holds the 12v list, and port 1's name
            // heads the right table, which holds the 5v list; RedrawGraphics plots with the same
            // pairing.
            Tables.Controls.Add(new Label { Text = Owner.mModule.Model_GetPort(0).PortName + " points", AutoSize = true }, 0, 0);
            Tables.Controls.Add(new Label { Text = Owner.mModule.Model_GetPort(1).PortName + " points", AutoSize = true }, 1, 0);
            Tables.Controls.Add(mGrid12v, 0, 1);
            Tables.Controls.Add(mGrid5v, 1, 1);

            Button Store = new Button { Text = "Store to Module", AutoSize = true }, Reload = new Button { Text = "Reload from Module", AutoSize = true }, Delete = new Button { Text = "Delete Selected Points", AutoSize = true };
            Store.Click += (S, E) => StorePatterns();
            Reload.Click += (S, E) => ReloadPatterns();
            Delete.Click += (S, E) => DeleteSelectedPoints();
            FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            Buttons.Controls.AddRange(new Control[] { Store, Reload, Delete });

            Controls.AddRange(new Control[] { mChart, Tables, Buttons });
            // Load fires before the form is first shown, so both tables are filled and the chart
            // drawn from what the lists hold at that time.
            Load += (S, E) => RedrawGraphics(true, true);
        }

        /// <summary>Redraws the patterns from the rails' DC levels, first refilling the tables of the rails asked for from their patterns</summary>
        public void RedrawGraphics(bool Reload5v, bool Reload12v)
        {
            // Refilling a table replaces any rows being typed, so only Load, Store and Reload ask
            // for it; ReadGrid passes false for both.
            if (Reload5v) FillGrid(mGrid5v, mPattern5v);
            if (Reload12v) FillGrid(mGrid12v, mPattern12v);
            mChart.Series.Clear();
            // The DC levels are read from the owner's numeric controls on every redraw and
            // truncated to int by the cast.
            Plot(mOwner.mModule.Model_GetPort(0).PortName, mPattern12v, (int)mOwner.numeric12vDcLevel.Value, Color.Blue);
            Plot(mOwner.mModule.Model_GetPort(1).PortName, mPattern5v, (int)mOwner.numeric5vDcLevel.Value, Color.Red);
        }

        private void StorePatterns()
        {
            mOwner.UpdateModulePatterns();
            // Both tables are refilled afterwards, so they show whatever the lists hold once the
            // owner's call returns.
            RedrawGraphics(true, true);
        }

        private void ReloadPatterns()
        {
            mOwner.SyncPatternsFromDevice();
            RedrawGraphics(true, true);
        }

        private void DeleteSelectedPoints()
        {
            foreach (DataGridView Grid in new[] { mGrid12v, mGrid5v })
                foreach (DataGridViewRow Row in Grid.SelectedRows.Cast<DataGridViewRow>().Where(R => !R.IsNewRow).ToList())
                    Grid.Rows.Remove(Row);
        }

        private DataGridView PointGrid(List<PowerModulePort.PowerModulePatternPoint> Pattern)
        {
            DataGridView Grid = new DataGridView { Dock = DockStyle.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersVisible = false };
            Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Time (uS)", ValueType = typeof(int) });
            Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Voltage (mV)", ValueType = typeof(int) });
            Grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Ramp" });
            // Value edits and row removals both rebuild the whole list from the table rather than
            // patching a single point.
            Grid.CellValueChanged += (S, E) => ReadGrid(Grid, Pattern);
            Grid.RowsRemoved += (S, E) => ReadGrid(Grid, Pattern);
            // Handling DataError keeps the grid from showing its default error dialog when typed
            // text cannot be stored as an int.
            Grid.DataError += (S, E) => E.Cancel = true;
            return Grid;
        }

        private void FillGrid(DataGridView Grid, List<PowerModulePort.PowerModulePatternPoint> Pattern)
        {
            // Without the flag, events raised while rows are cleared and added would run ReadGrid,
            // which clears Pattern while the loop below is enumerating it.
            mFilling = true;
            Grid.Rows.Clear();
            foreach (PowerModulePort.PowerModulePatternPoint Point in Pattern)
                Grid.Rows.Add(Point.Time, Point.Voltage, Point.Interpolate);
            mFilling = false;
        }

        /// <summary>The table's complete rows become the rail's pattern, in time order</summary>
        private void ReadGrid(DataGridView Grid, List<PowerModulePort.PowerModulePatternPoint> Pattern)
        {
            if (mFilling) return;
            Pattern.Clear();
            foreach (DataGridViewRow Row in Grid.Rows)
            {
                int Time, Voltage;
                // Rows still missing a time or voltage are skipped, not taken as 0: a null cell
                // converts to an empty string, which TryParse rejects.
                if (Row.IsNewRow || !int.TryParse(Convert.ToString(Row.Cells[0].Value), out Time) || !int.TryParse(Convert.ToString(Row.Cells[1].Value), out Voltage)) continue;
                // An untouched Ramp box holds null, which counts as a step.
                Pattern.Add(new PowerModulePort.PowerModulePatternPoint(Time, Voltage, Convert.ToBoolean(Row.Cells[2].Value ?? false)));
            }
            // Only the list is sorted; the table keeps the user's order. For example, rows (500,
            // 3000) then (100, 1200) give the list (100, 1200), (500, 3000). Points with equal
            // times may end up in either order.
            Pattern.Sort((A, B) => A.Time.CompareTo(B.Time));
            // The tables are not refilled here, so the row being edited is not replaced under the
            // user.
            RedrawGraphics(false, false);
        }

        /// <summary>The output from the DC level: a ramping point is reached in a line from the one before, any other in a step</summary>
        private void Plot(string Name, List<PowerModulePort.PowerModulePatternPoint> Pattern, int DcLevel, Color Colour)
        {
            Series Line = mChart.Series.Add(Name);
            Line.ChartType = SeriesChartType.Line;
            Line.Color = Colour;
            Line.BorderWidth = 2;
            // Example: DC 5000 with a step point (100, 3000) and then a ramp point (300, 4000)
            // draws (0, 5000), (100, 5000), (100, 3000), (300, 4000).
            Line.Points.AddXY(0, DcLevel);
            int Level = DcLevel;
            foreach (PowerModulePort.PowerModulePatternPoint Point in Pattern)
            {
                // A step first repeats the previous level at the point's time, which gives a
                // vertical edge. A ramp point leaves that out, so the line slopes from the
                // previous point.
                if (!Point.Interpolate) Line.Points.AddXY(Point.Time, Level);
                Line.Points.AddXY(Point.Time, Point.Voltage);
                Level = Point.Voltage;
            }
        }
    }
}
