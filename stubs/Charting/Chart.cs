// STAND-IN for the chart control of System.Windows.Forms.DataVisualization (the .NET Framework's chart renderer). Mono
// ships that assembly without an implementation (adding a chart area throws NotImplementedException), so TestMonkey
// compiles this plain replacement instead: only the members TestMonkey calls. It keeps the chart areas and series it is
// given and draws each area as a box stacked under the one before, its series as lines scaled to the area's Y limits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType
    {
        Line,
        FastLine
    }

    public enum AreaAlignmentOrientations
    {
        None,
        Vertical
    }

    public enum AreaAlignmentStyles
    {
        None,
        All
    }

    public class Chart : Control
    {
        public Chart()
        {
            ChartAreas = new NamedCollection<ChartArea>();
            Series = new SeriesCollection(this);
            Legends = new List<object>();
            BackColor = Color.White;
            DoubleBuffered = true;
        }

        public NamedCollection<ChartArea> ChartAreas { get; }
        public SeriesCollection Series { get; }
        public List<object> Legends { get; }

        /// <summary>
        /// Unlike the library chart, this ignores each series' ChartType, the legends and the chart
        /// areas' alignment settings: areas are always stacked top to bottom in equal heights, and
        /// every series with points is drawn as a polyline.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ChartAreas.Count == 0) return;
            int Height = ClientSize.Height / ChartAreas.Count;
            for (int i = 0; i < ChartAreas.Count; i++)
            {
                ChartArea Area = ChartAreas[i];
                Rectangle Box = new Rectangle(60, i * Height + 8, Math.Max(1, ClientSize.Width - 70), Math.Max(1, Height - 24));
                List<Series> Lines = Series.Where(S => (S.ChartArea ?? ChartAreas[0].Name) == Area.Name && S.Points.Count > 0).ToList();
                List<DataPoint> Points = Lines.SelectMany(S => S.Points).ToList();
                double MinX = Points.Count > 0 ? Points.Min(P => P.X) : 0, MaxX = Points.Count > 0 ? Points.Max(P => P.X) : 1;
                double MinY = !double.IsNaN(Area.AxisY.Minimum) ? Area.AxisY.Minimum : Points.Count > 0 ? Math.Min(0, Points.Min(P => P.Y)) : 0;
                double MaxY = !double.IsNaN(Area.AxisY.Maximum) ? Area.AxisY.Maximum : Points.Count > 0 ? Points.Max(P => P.Y) : 1;
                if (MaxX <= MinX) MaxX = MinX + 1;
                if (MaxY <= MinY) MaxY = MinY + 1;
                e.Graphics.DrawRectangle(Pens.Gray, Box);
                e.Graphics.DrawString(MaxY.ToString("0.##"), Font, Brushes.Black, 2, Box.Top);
                e.Graphics.DrawString(MinY.ToString("0.##"), Font, Brushes.Black, 2, Box.Bottom - Font.Height);
                e.Graphics.DrawString(Area.AxisY.Title, Font, Brushes.Black, 2, Box.Top + Box.Height / 2 - Font.Height / 2);
                e.Graphics.DrawString(Area.AxisX.Title, Font, Brushes.Black, Box.Right - 30, Box.Bottom + 2);
                foreach (Series Line in Lines)
                {
                    PointF[] Path = Line.Points.Select(P => new PointF(
                        (float)(Box.Left + (P.X - MinX) / (MaxX - MinX) * Box.Width),
                        (float)(Box.Bottom - (Math.Max(MinY, Math.Min(MaxY, P.Y)) - MinY) / (MaxY - MinY) * Box.Height))).ToArray();
                    using (Pen Pen = new Pen(Line.Color, Line.BorderWidth))
                    {
                        if (Path.Length > 1) e.Graphics.DrawLines(Pen, Path);
                    }
                }
            }
        }
    }

    /// <summary>Chart elements looked up by position or by name</summary>
    public class NamedCollection<T> : Collection<T> where T : ChartElement
    {
        public T this[string Name] => this.First(Element => Element.Name == Name);
    }

    public abstract class ChartElement
    {
        public string Name { get; set; }
    }

    public class ChartArea : ChartElement
    {
        public ChartArea(string Name)
        {
            this.Name = Name;
        }

        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public string AlignWithChartArea { get; set; }
        public AreaAlignmentOrientations AlignmentOrientation { get; set; }
        public AreaAlignmentStyles AlignmentStyle { get; set; }
    }

    public class Axis
    {
        /// <summary>NaN: taken from the data</summary>
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
        public string Title { get; set; }
    }

    public class SeriesCollection : NamedCollection<Series>
    {
        private static readonly Color[] Palette = { Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple, Color.Teal, Color.Brown, Color.Gray };
        private readonly Chart mChart;

        internal SeriesCollection(Chart Chart)
        {
            mChart = Chart;
        }

        public Series Add(string Name)
        {
            // Each new series gets a fixed colour from this eight-entry list, by its position in
            // the collection (the ninth wraps back to blue). The library instead leaves Color
            // empty and picks palette colours when it draws.
            Series Line = new Series(mChart) { Name = Name, Color = Palette[Count % Palette.Length] };
            Add(Line);
            return Line;
        }
    }

    public class Series : ChartElement
    {
        internal Series(Chart Chart)
        {
            Points = new DataPointCollection(Chart);
        }

        public Color Color { get; set; }
        public string ChartArea { get; set; }
        public int BorderWidth { get; set; } = 1;
        /// <summary>
        /// This defaults to Line, the first value of this enum, while the library's Series defaults
        /// to Column.
        /// </summary>
        public SeriesChartType ChartType { get; set; }
        public DataPointCollection Points { get; }
    }

    public class DataPoint
    {
        public double X, Y;
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Chart mChart;

        internal DataPointCollection(Chart Chart)
        {
            mChart = Chart;
        }

        /// <summary>
        /// Unlike the library's AddXY, which returns the new point's index, this returns nothing.
        /// </summary>
        public void AddXY(double X, double Y)
        {
            Add(new DataPoint { X = X, Y = Y });
            mChart.Invalidate();
        }

        /// <summary>Y values from a member of each item of the source, X values counting from 1; empty values are left out</summary>
        public void DataBindY(IEnumerable Source, string Member)
        {
            Clear();
            int X = 0;
            foreach (object Item in Source)
            {
                object Value = TypeDescriptor.GetProperties(Item).Find(Member, true).GetValue(Item);
                X++;
                if (Value != null && Value != DBNull.Value) Add(new DataPoint { X = X, Y = Convert.ToDouble(Value) });
            }
            mChart.Invalidate();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            mChart.Invalidate();
        }
    }
}
