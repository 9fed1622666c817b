// Stand-in for System.Windows.Forms.DataVisualization.Charting, compiled into the console off
// Windows only: Mono's Chart throws NotImplementedException in BeginInit and lacks
// Titles.Add(string). It holds just the members FormVoltageChart uses and draws a plain line
// chart of the points, then raises PostPaint for the chart area.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Of these types, only Chart's OnPaint does any work. It centers the titles one under another
    /// and frames the plot below them. For each series with points, it scales Y between that
    /// series' own minimum and maximum, widened by 1 each way when the series is flat. It then
    /// draws the line, the markers, the first and last axis labels, and the min and max labels in
    /// the first area's Y format.
    /// </summary>
    public enum ChartDashStyle { NotSet, Dash, DashDot, DashDotDot, Dot, Solid }

    public enum SeriesChartType { Point, Line }

    public enum MarkerStyle { None, Square, Circle }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        public Color LineColor { get; set; } = Color.Black;
        public int LineWidth { get; set; } = 1;
    }

    public class TickMark
    {
        public bool Enabled { get; set; } = true;
    }

    public class LabelStyle
    {
        public string Format { get; set; } = "";
    }

    public class Axis
    {
        public Grid MajorGrid { get; } = new Grid();
        public TickMark MajorTickMark { get; } = new TickMark();
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public bool IsInterlaced { get; set; }
    }

    public class ChartArea
    {
        public string Name { get; set; }
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class Legend
    {
        public string Name { get; set; }
    }

    public class Title
    {
        public string Text { get; set; }
        public Font Font { get; set; } = Control.DefaultFont;
    }

    public class TitleCollection : Collection<Title>
    {
        public Title Add(string text)
        {
            Title title = new Title { Text = text };
            Add(title);
            return title;
        }
    }

    public class DataPoint
    {
        public double YValue { get; set; }
        public string AxisLabel { get; set; }
        public string ToolTip { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public int AddY(double yValue)
        {
            Add(new DataPoint { YValue = yValue });
            return Count - 1;
        }
    }

    public class Series
    {
        public string Name { get; set; }
        public string ChartArea { get; set; }
        public string Legend { get; set; }
        public string ToolTip { get; set; }
        public string LegendText { get; set; }
        public SeriesChartType ChartType { get; set; }
        public Color Color { get; set; } = Color.Blue;
        public int BorderWidth { get; set; } = 1;
        public Color MarkerBorderColor { get; set; }
        public int MarkerBorderWidth { get; set; }
        public Color MarkerColor { get; set; }
        public int MarkerSize { get; set; }
        public MarkerStyle MarkerStyle { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class ChartGraphics
    {
        public ChartGraphics(Graphics graphics)
        {
            Graphics = graphics;
        }

        public Graphics Graphics { get; }
    }

    public class ChartPaintEventArgs : EventArgs
    {
        public ChartPaintEventArgs(object chartElement, ChartGraphics chartGraphics)
        {
            ChartElement = chartElement;
            ChartGraphics = chartGraphics;
        }

        public object ChartElement { get; }
        public ChartGraphics ChartGraphics { get; }
    }

    public class Chart : Control, ISupportInitialize
    {
        public Chart()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        public Collection<ChartArea> ChartAreas { get; } = new Collection<ChartArea>();
        public Collection<Legend> Legends { get; } = new Collection<Legend>();
        public Collection<Series> Series { get; } = new Collection<Series>();
        public TitleCollection Titles { get; } = new TitleCollection();

        public event EventHandler<ChartPaintEventArgs> PostPaint;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            Invalidate();
        }

        /// <summary>
        /// Unlike the library's chart, no grids, tick marks, legends or tooltips are drawn here,
        /// and the series do not share one Y axis.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int top = 10;
            foreach (Title title in Titles)
            {
                SizeF size = g.MeasureString(title.Text, title.Font);
                g.DrawString(title.Text, title.Font, Brushes.Black, (Width - size.Width) / 2, top);
                top += (int)size.Height + 5;
            }

            Rectangle plot = new Rectangle(80, top + 10, Width - 100, Height - top - 60);
            g.DrawRectangle(Pens.Black, plot);
            ChartArea area = ChartAreas.FirstOrDefault();
            foreach (Series series in Series.Where(s => s.Points.Count > 0))
            {
                double min = series.Points.Min(p => p.YValue), max = series.Points.Max(p => p.YValue);
                if (max - min < 1e-9)
                {
                    min -= 1;
                    max += 1;
                }
                string format = area?.AxisY.LabelStyle.Format ?? "";
                g.DrawString(max.ToString(format), Font, Brushes.Black, 2, plot.Top);
                g.DrawString(min.ToString(format), Font, Brushes.Black, 2, plot.Bottom - Font.Height);

                PointF[] points = series.Points.Select((p, i) => new PointF(
                    plot.Left + (series.Points.Count == 1 ? plot.Width / 2f : i * plot.Width / (float)(series.Points.Count - 1)),
                    (float)(plot.Bottom - (p.YValue - min) / (max - min) * plot.Height))).ToArray();
                using (Pen pen = new Pen(series.Color, series.BorderWidth))
                {
                    if (points.Length > 1)
                    {
                        g.DrawLines(pen, points);
                    }
                }
                using (Brush marker = new SolidBrush(series.MarkerColor))
                {
                    foreach (PointF p in points)
                    {
                        g.FillEllipse(marker, p.X - series.MarkerSize, p.Y - series.MarkerSize, series.MarkerSize * 2, series.MarkerSize * 2);
                    }
                }
                g.DrawString(series.Points[0].AxisLabel, Font, Brushes.Black, plot.Left, plot.Bottom + 4);
                string last = series.Points[series.Points.Count - 1].AxisLabel ?? "";
                g.DrawString(last, Font, Brushes.Black, plot.Right - g.MeasureString(last, Font).Width, plot.Bottom + 4);
            }

            if (area != null)
            {
                // The library raises PostPaint for each painted element; here it comes once, for
                // the first chart area only.
                PostPaint?.Invoke(this, new ChartPaintEventArgs(area, new ChartGraphics(g)));
            }
        }
    }
}
