/*
 * Shows a spatial query's results in two charts: one bar per queried feature, and the selected sum
 * against the rest. The constructor reads the features that SpatialQuery stored in
 * App.AppParameters and builds the bars. OnNavigatedTo then reads total and sum from the query
 * string and fills the second chart and the percentage text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using ESRI.ArcGIS.Client;
using System.IO.IsolatedStorage;
using Visifire.Charts;

namespace esridemo.Tools
{
    public partial class SpatialQueryChart : PhoneApplicationPage
    {
        List<Graphic> _Graphics = new List<Graphic>();
        double _total;
        double _sum;
        public SpatialQueryChart()
        {
            InitializeComponent();
            OrientationChanged += new EventHandler<OrientationChangedEventArgs>(PhoneApplicationPage_OrientationChanged);
            //重置数据
            _Graphics = (Application.Current as App).AppParameters["QueryedGraphics"] as List<Graphic>;
            // _Graphics must come out as a List<Graphic>; the as-cast yields null for any other
            // type. Old points are cleared before refilling. The width then grows with the count:
            // up to 3 features give 420, 4 or 5 give 600, and 6 or more give 600 plus 80 per
            // feature past 6, so 8 features give 760.
            Chart1.Series[0].DataPoints.Clear();

            //根据点数来调整柱状图宽度
            if (_Graphics.Count <= 3)
                Chart1.Width = 420;
            else if (_Graphics.Count > 3 && _Graphics.Count < 6)
                Chart1.Width = 600;//4到5个数据点时宽度为600
            else
                Chart1.Width = 600 + (_Graphics.Count - 6) * 80;
            //显示柱状图
            int start = 24;
            int end = 30;

            foreach (Graphic g in _Graphics)
            {
                double totalOfEveryDay = 0;
                for (int i = start; i <= end; i++)
                {
                    string j = string.Empty;
                    if (i < 10)
                        j = "0" + i.ToString();
                    else
                        j = i.ToString();
                    // Each bar sums the same seven fields as SpatialQuery, D1124 to D1130, and is
                    // labeled with the feature's Name attribute.
                    totalOfEveryDay += double.Parse(g.Attributes["D11" + j].ToString());
                }
                DataPoint dp = new DataPoint()
                {
                    AxisXLabel = g.Attributes["Name"] as string,
                    YValue = totalOfEveryDay
                };
                Chart1.Series[0].DataPoints.Add(dp);
            }
        }

        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // Orientation values are flags, and PortraitUp and PortraitDown both contain the
            // Portrait bits, so this test matches either.
            if ((e.Orientation & PageOrientation.Portrait) == PageOrientation.Portrait)
            {
                this.scrollViewer.Width = 420;
            }
            else
            {
                this.scrollViewer.Width = 650;
            }
        }


        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            string total = string.Empty;
            string sum = string.Empty;
            // A missing key leaves the field at 0, and double.Parse throws on text that is not a
            // number.
            if (NavigationContext.QueryString.TryGetValue("total", out total))
                _total = double.Parse(total);
            if (NavigationContext.QueryString.TryGetValue("sum", out sum))
                _sum = double.Parse(sum);
            //设置图表数据
                Chart2.Series[0].DataPoints[0].YValue = _sum;
                // The first data point holds the selected sum and the second the remainder, so
                // together they equal total. Chart2's first series must already have two points.
                Chart2.Series[0].DataPoints[1].YValue = _total - _sum;
                //设置文本信息
                tbPercent.Text = string.Format("所选店面近一周营业额之和占总营业额 {0}%", (_sum / _total * 100).ToString("0.00"));
         }
    }
}
