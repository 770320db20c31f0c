/*
 * Lets the user draw an area and queries a business layer for features that intersect it.
 * Activating creates a graphics layer and a Draw tool in freehand mode, and shows a checkbox that
 * switches between freehand and polygon drawing. A finished drawing is shown, converted from Web
 * Mercator to geographic coordinates and queried one second later behind a busy indicator. The
 * result handler compares seven summed attributes of the hits with those of the whole
 * BusinessLayer, and can hand the hits to the chart page through App.AppParameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using System.Windows.Media;
using esridemo.Tools;
using ESRI.ArcGIS.Client.Symbols;
using System.Windows.Threading;
using System.IO.IsolatedStorage;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Projection;

namespace esridemo.Tools
{
    public class SpatialQuery
    {
        private bool _isActivated;
        private Draw _draw;
        bool _usingFreeHand = false;

        /// <summary>
        /// Set when a drawing completes and cleared on deactivation, so results that arrive after
        /// the tool is turned off show no dialog.
        /// </summary>
        private bool _IsQuerying;//是否使用了空间查询并完成了，没有则为False

        private Border _busyIndicator;//查询时显示的繁忙指示器

        private GraphicsLayer _GLayer;

        /// <summary>
        /// Created once in the constructor and kept across activations; only its visibility and
        /// checked state change.
        /// </summary>
        public CheckBox _chkboxDrawPattern;//是否使用自由手势的UI
        public Map map1 { get; set; }

        public SpatialQuery(Map map,Border busyindicator)
        {
            map1 = map;
            _busyIndicator = busyindicator;
            // The checkbox is added to the map's parent, so the map must sit directly in a Grid;
            // the as-cast gives null otherwise.
            _chkboxDrawPattern = new CheckBox()
            {
                Content = "自由手势？",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };
            _chkboxDrawPattern.Click += new RoutedEventHandler(_chkboxDrawPattern_Click);
            (map1.Parent as Grid).Children.Add(_chkboxDrawPattern);
        }

        void _chkboxDrawPattern_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            // IsChecked is nullable, so comparing it to true treats an indeterminate state as
            // unchecked. The checkbox is collapsed while inactive, when _draw is null.
            _usingFreeHand = chk.IsChecked == true;
            _draw.DrawMode = _usingFreeHand ? DrawMode.Freehand : DrawMode.Polygon;//若不是自由手势，则为多点手势
        }


        public bool IsActivated
        {
            get
            {
                return _isActivated;
            }
            set
            {
                if (_isActivated == value)
                {
                    return;
                }
                _isActivated = value;
                if (value)
                {
                    if (_GLayer == null)
                        _GLayer = new GraphicsLayer();
                    
                        if (!map1.Layers.Contains(_GLayer))
                            map1.Layers.Add(_GLayer);                
                    // Draw is rebuilt on each activation because deactivation sets it to null.
                    if (_draw == null)
                        _draw = new Draw(map1);
                    // Each activation starts in freehand mode, and the checkbox is checked to show it.
                    _usingFreeHand = true;//打开时是否在使用regular模式表示为自由手绘，为false表示自由手绘失效
                    _chkboxDrawPattern.IsChecked = _usingFreeHand;
                    _draw.DrawMode = _usingFreeHand ? DrawMode.Freehand : DrawMode.Polygon;//默认打开自由手绘模式
                    _draw.LineSymbol = new SimpleLineSymbol(Colors.Red, 4);
                    _draw.FillSymbol = new SimpleFillSymbol()
                    {
                        BorderBrush = new SolidColorBrush(Colors.Red),
                        BorderThickness = 3,
                        Fill = new SolidColorBrush(Color.FromArgb(50, 255, 0, 0))
                    };
                    // Attached on each activation and detached on deactivation, so each finished
                    // drawing starts one query.
                    _draw.DrawComplete += new EventHandler<DrawEventArgs>(_draw_DrawComplete);
                    _draw.IsEnabled = true;
                    _chkboxDrawPattern.Visibility = Visibility.Visible;
                }
                else
                {
                    // Graphics are cleared and the layer removed, then drawing is stopped and
                    // unsubscribed. The busy indicator is hidden and _IsQuerying is reset so a
                    // pending result shows nothing.
                    _GLayer.ClearGraphics();
                    if (map1.Layers.Contains(_GLayer))
                        map1.Layers.Remove(_GLayer);
                    _GLayer = null;
                    _draw.IsEnabled = false;
                    _draw.DrawComplete -= new EventHandler<DrawEventArgs>(_draw_DrawComplete);
                    _draw = null;

                    _busyIndicator.Visibility = Visibility.Collapsed;
                    _IsQuerying = false;
                    _chkboxDrawPattern.Visibility = Visibility.Collapsed;

                }
            }
        }

        //绘制完成后用所画的Polygon对业务图层进行空间查询
        void _draw_DrawComplete(object sender, DrawEventArgs e)
        {
          
                _IsQuerying = true;//使用空间查询并完毕
                Polygon polygon=null;//存储用户多点和自由手绘完成后得到的Polygon
                if (_usingFreeHand)
                {
                    // In freehand mode the drawn geometry is a polyline. Its first path is closed
                    // by appending its first point and becomes the only ring of a new polygon in
                    // the map's spatial reference. For example, points A, B, C become the ring A,
                    // B, C, A.
                    Polyline polyline = e.Geometry as Polyline;
                    PointCollection points = polyline.Paths[0];
                    points.Add(points[0]);//闭合该Polygon
                    polygon = new Polygon();
                    polygon.SpatialReference = map1.SpatialReference;
                    polygon.Rings.Add(points);
                }
                else
                {
                    polygon = e.Geometry as Polygon;
                }
                _GLayer.Graphics.Clear();//清除上一次空间查询带来的图形
                Graphic graphic = new Graphic() { Geometry = polygon, Symbol = new SimpleFillSymbol() { Fill = new SolidColorBrush(Color.FromArgb(33, 255, 0, 0)), BorderBrush = new SolidColorBrush(Colors.Red), BorderThickness = 2 } };
                _GLayer.Graphics.Add(graphic);//将Polygon图形画入图层并闪现在地图上

                //下面是查询代码部分，查询成功后统计并展示结果
                QueryTask queryTask = new QueryTask(Application.Current.Resources["BusinessLayer"] as string);//Application.Current.Resources["BusinessLayer"] as string为图层,在App.xaml里已经定义好了
                Query query = new Query();
                //所画的Polygon在WebMercator坐标下，查询前转换为地理坐标
                WebMercator WM = new WebMercator();
                query.Geometry = WM.ToGeographic(polygon);
                // All fields are requested because the result handler reads the numbered
                // attributes and the chart page reads Name.
                query.OutFields.AddRange(new string[] { "*" });
                query.SpatialRelationship = SpatialRelationship.esriSpatialRelIntersects;//空间查询条件为相交情况下

                queryTask.ExecuteCompleted += new EventHandler<QueryEventArgs>(queryTask_ExecuteCompleted);//查询完将要执行的动作
                // A failure hides the busy indicator, as a success does in
                // queryTask_ExecuteCompleted.
                queryTask .Failed += new EventHandler<TaskFailedEventArgs>((s, a) =>
                {
                    MessageBox.Show("查询失败:SDS暂不提供空间查询功能"+a.Error.Message);
                    _busyIndicator.Visibility = Visibility.Collapsed;
                });
                _busyIndicator.Visibility = Visibility.Visible;

            // The query runs one second later on the UI thread. The timer stops itself on its
            // first tick, so the query is sent once.
            DispatcherTimer dt = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(1000) };
            dt.Tick += (s, a) => { dt.Stop(); queryTask.ExecuteAsync(query); };//查询过程用繁忙指示器展示之
            dt.Start();
        }

        //查询完成后统计所选店面的营业额，并可跳转到图表页面查看详情
        void queryTask_ExecuteCompleted(object sender, QueryEventArgs e)
        {
            _busyIndicator.Visibility = Visibility.Collapsed;
                        // With no hits only a notice is shown, and the drawn shape stays on the
                        // layer.
                        if (e.FeatureSet.Features.Count == 0)
                        {
                            MessageBox.Show("未选中任何店面");
                        }
                        else
                        {
                            // Attribute names are "D11" plus i as two digits, giving the seven
                            // fields D1124 to D1130. Each value goes through ToString and
                            // double.Parse, so a missing field or a non-numeric value throws.
                            int start = 24;
                            int end = 30;

                            double total = 0;//所有值
                            double sum = 0;//查询的值

                            foreach (Graphic g in e.FeatureSet.Features)
                            {
                                for (int i = start; i <= end; i++)
                                {
                                    string j = string.Empty;
                                    if (i < 10)
                                        j = "0" + i.ToString();
                                    else
                                        j = i.ToString();
                                    sum += double.Parse(g.Attributes["D11" + j].ToString());
                                }
                            }
                            //计算总和
                            foreach (Graphic g in ((map1.Layers["BusinessLayer"] as FeatureLayer).Graphics))
                            {

                                // total sums the same seven fields over every graphic in the map
                                // layer with id BusinessLayer, which must be a FeatureLayer. sum
                                // covers only the query hits.
                                for (int i = start; i <= end; i++)
                                {
                                    string j = string.Empty;
                                    if (i < 10)
                                        j = "0" + i.ToString();
                                    else
                                        j = i.ToString();
                                    total += double.Parse(g.Attributes["D11" + j].ToString());
                                }
                            }
                            // Example: sum 2500 and total 10000 show as 2,500.0 and 10,000.0, with
                            // 25.0 in the percentage slot. "###,###.0" keeps one decimal and group
                            // separators.
                            string msg = string.Format("选中了{0}个店面\n\n过去一周营业额之和：{1}\n\n占所有店面过去一周总营业额({2})的{3}%\n\n是否查看图表详情？", e.FeatureSet.Features.Count.ToString(),
                            sum.ToString("###,###.0"), total.ToString("###,###.0"), (sum / total * 100).ToString("###,###.0"));
                            if (_IsQuerying)
                            {
                                {
                                    // On OK the hits go into AppParameters, and navigation uses
                                    // the page stored under "MainPage", which must already be
                                    // there. total and sum travel as query-string text that the
                                    // chart page parses back.
                                    if (MessageBox.Show(msg, "查询结果", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                                    {
                                        App app = Application.Current as App;
                                        // Any earlier result under this key is replaced, so the
                                        // chart page reads the latest hits.
                                        if (app.AppParameters.ContainsKey("QueryedGraphics"))
                                            app.AppParameters["QueryedGraphics"] = e.FeatureSet.Features;
                                        else
                                            app.AppParameters.Add("QueryedGraphics", e.FeatureSet.Features);
                                        (app.AppParameters["MainPage"] as PhoneApplicationPage).NavigationService.Navigate(new Uri(string.Format("/Tools/SpatialQueryChart.xaml?total={0}&sum={1}", total.ToString(), sum.ToString()), UriKind.Relative));
                                    }
                                    // The drawn shape is cleared whether the user chose OK or
                                    // Cancel.
                                    _GLayer.ClearGraphics();//清除查询图形
                                }
                            }

                        }
        }
    }
}
