// Stand-in of the Visifire chart control (Visifire.Charts): a chart holds its series and their points and
// draws nothing.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Visifire.Charts
{
    public enum RenderAs { Column, Bar, Line, Pie, Doughnut }

    public class DataPoint : DependencyObject
    {
        public double YValue { get; set; }
        public string AxisXLabel { get; set; }
    }

    public class DataSeries : DependencyObject
    {
        public RenderAs RenderAs { get; set; }
        public List<DataPoint> DataPoints { get; } = new List<DataPoint>();
    }

    public class Chart : Control
    {
        public List<DataSeries> Series { get; } = new List<DataSeries>();
    }
}
