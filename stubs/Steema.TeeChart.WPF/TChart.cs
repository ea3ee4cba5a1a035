// Stand-in for Steema TeeChart for WPF, a chart renderer no package registry here serves:
// a plain control that keeps its series' points as the LabSat application adds and deletes
// them, with the settings it makes. It draws nothing.
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using Steema.TeeChart.WPF.Drawing;
using Steema.TeeChart.WPF.Styles;

namespace Steema.TeeChart.WPF
{
    public class TChart : Control
    {
        readonly Chart chart = new Chart();

        public Chart Chart
        {
            get { return chart; }
        }

        public Title Header
        {
            get { return chart.Header; }
        }

        public Axes Axes
        {
            get { return chart.Axes; }
        }

        public SeriesCollection Series
        {
            get { return chart.Series; }
        }

        public Aspect Aspect
        {
            get { return chart.Aspect; }
        }

        public Legend Legend
        {
            get { return chart.Legend; }
        }

        public Walls Walls
        {
            get { return chart.Walls; }
        }

        public ChartPanel Panel
        {
            get { return chart.Panel; }
        }
    }

    public class Chart
    {
        public Chart()
        {
            Header = new Title();
            Axes = new Axes();
            Series = new SeriesCollection();
            Aspect = new Aspect();
            Legend = new Legend();
            Walls = new Walls();
            Panel = new ChartPanel();
        }

        public Title Header { get; private set; }

        public Axes Axes { get; private set; }

        public SeriesCollection Series { get; private set; }

        public Aspect Aspect { get; private set; }

        public Legend Legend { get; private set; }

        public Walls Walls { get; private set; }

        public ChartPanel Panel { get; private set; }
    }

    public class SeriesCollection : List<Series>
    {
    }

    public class Title
    {
        /// <summary>
        /// This is false by default in this stub. TeeChart shows the header by default.
        /// </summary>
        public bool Visible { get; set; }

        public string Text { get; set; }
    }

    public class Axes
    {
        public Axes()
        {
            Left = new Axis();
        }

        public Axis Left { get; private set; }
    }

    public class Axis
    {
        /// <summary>
        /// This is false by default in this stub. TeeChart axes start automatic, so until it is set
        /// here the Minimum, Maximum and Increment of 0 stand.
        /// </summary>
        public bool Automatic { get; set; }

        public double Minimum { get; set; }

        public double Maximum { get; set; }

        public double Increment { get; set; }
    }

    public class Aspect
    {
        /// <summary>
        /// This is false by default in this stub. TeeChart charts start in 3D.
        /// </summary>
        public bool View3D { get; set; }
    }

    public class Legend
    {
        /// <summary>
        /// This is false by default in this stub. TeeChart shows the legend by default.
        /// </summary>
        public bool Visible { get; set; }
    }

    public class Walls
    {
        public Walls()
        {
            Back = new Wall();
        }

        public Wall Back { get; private set; }
    }

    public class Wall
    {
        public Color Color { get; set; }
    }

    public class ChartPanel
    {
        public ChartPanel()
        {
            Pen = new ChartPen();
        }

        public ChartPen Pen { get; private set; }

        public double MarginTop { get; set; }

        public double MarginBottom { get; set; }

        public double MarginLeft { get; set; }

        public double MarginRight { get; set; }
    }
}

namespace Steema.TeeChart.WPF.Drawing
{
    public class ChartPen
    {
        public bool Visible { get; set; }
    }
}

namespace Steema.TeeChart.WPF.Styles
{
    using System;

    public class Series
    {
        readonly List<KeyValuePair<DateTime, double>> points = new List<KeyValuePair<DateTime, double>>();

        public Color Color { get; set; }

        public void Add(DateTime x, double y)
        {
            points.Add(new KeyValuePair<DateTime, double>(x, y));
        }

        public void Delete(int index, int count)
        {
            points.RemoveRange(index, count);
        }

        public void Clear()
        {
            points.Clear();
        }
    }

    public class FastLine : Series
    {
    }
}

namespace Steema.TeeChart.WPF.Themes
{
    using System.Windows.Media;

    public abstract class Theme
    {
        protected Theme(Chart chart)
        {
            Chart = chart;
        }

        protected Chart Chart { get; private set; }

        protected abstract void Apply();

        public static void ApplyChartTheme(Theme theme, Chart chart)
        {
            theme.Chart = chart;
            theme.Apply();
        }
    }

    /// <summary>White back wall and legend shown, as a spreadsheet chart.</summary>
    public class ExcelTheme : Theme
    {
        public ExcelTheme(Chart chart)
            : base(chart)
        {
        }

        protected override void Apply()
        {
            Chart.Walls.Back.Color = Colors.White;
            Chart.Legend.Visible = true;
        }
    }
}
