/*
 * Shows an info window for a tapped graphic and recenters the map on it at one fixed resolution.
 * Setting IsActivated to true adds an ElementLayer and subscribes to graphic taps and map
 * gestures; setting it to false undoes both and clears the selection. A graphic tap selects the
 * graphic, opens the window and starts a 500 ms timer. While the timer runs, map taps are ignored;
 * afterwards a map tap clears the selection and the window.
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client;
using System.Windows.Threading;
using System.Windows;
using System.Linq;
using ESRI.ArcGIS.Client.Geometry;

namespace esridemo.Tools
{
  public class Identify
    {
        private bool _isActivated;
        /// <summary>
        /// Starts false, so map taps clear nothing until a graphic has been tapped and its timer
        /// has fired.
        /// </summary>
        private bool _isNormalMapTap;//默认单击地图会取消选中，但是在点击Graphic后500毫秒内单击地图取消选中失效，其余时间均有效

        private DispatcherTimer _tapTimer;

        private ElementLayer _elementLayer;//用于展示单个Graphic的详细信息，类似Tag

        public Map _map1 { get; set; }
        
        public GraphicsLayer GLayer { get; set; }
        public Identify(Map map, GraphicsLayer glayer)
        {
            _map1 = map;
            GLayer = glayer;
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
                        if (_elementLayer == null)
                            _elementLayer = new ElementLayer();
                    
                        if (!_map1.Layers.Contains(_elementLayer))
                            _map1.Layers.Add(_elementLayer);
                        GLayer.MouseLeftButtonDown += new GraphicsLayer.MouseButtonEventHandler(GLayer_MouseLeftButtonDown);
                        _map1.MapGesture += new EventHandler<Map.MapGestureEventArgs>(map1_MapGesture);

                }
                else
                {
                    // Deactivation can only follow an activation, because the setter returns early
                    // on an unchanged value and the flag starts false. So _elementLayer is already
                    // created here.
                    if (_map1.Layers.Contains(_elementLayer))
                        _map1.Layers.Remove(_elementLayer);
                    _map1.MapGesture -= new EventHandler<Map.MapGestureEventArgs>(map1_MapGesture);
                    GLayer.MouseLeftButtonDown -= new GraphicsLayer.MouseButtonEventHandler(GLayer_MouseLeftButtonDown);
                    // Unselects only the first selected graphic; the tap handler keeps one
                    // selection at a time.
                    if (GLayer.SelectedGraphics.Count() > 0)
                        GLayer.SelectedGraphics.ToList()[0].UnSelect();
                    _elementLayer.Children.Clear();
                }
            }
        }

        void map1_MapGesture(object sender, Map.MapGestureEventArgs e)
        {
            if (_isNormalMapTap)
            {
                if (e.Gesture == GestureType.Tap)
                {
                    if (GLayer.SelectedGraphics.Count() > 0)//当没有选中项时该方法可以少调用一次
                    {
                        GLayer.SelectedGraphics.ToList()[0].UnSelect();
                        _elementLayer.Children.Clear();
                    }
                }
            }
        }
        //点击单个Graphic后展示其详细信息且取消其余Graphic的选中
        void GLayer_MouseLeftButtonDown(object sender, GraphicMouseButtonEventArgs e)
        {
            // A tap on a graphic can also arrive at map1_MapGesture as a map tap. Clearing the
            // flag first keeps that tap from undoing the selection made below.
            _isNormalMapTap = false;
            // A new timer per tap stops the previous one, so the flag goes back to true 500 ms after
            // the last tap.
            if (_tapTimer != null)
                _tapTimer.Stop();
            DispatcherTimer dt = _tapTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
            dt.Tick += (s, a) => { _isNormalMapTap = true; dt.Stop(); };
            dt.Start();//500毫秒内不响应地图单击事件
            if (GLayer.SelectedGraphics.Count() > 0)
                GLayer.SelectedGraphics.ToList()[0].UnSelect();//取消其他项的选中
            _elementLayer.Children.Clear();
            InfoWindow infoWindow = new InfoWindow(_elementLayer, e.Graphic);//提供点击图形的属性
            // A one-point envelope anchors the info window at the graphic's point.
            ElementLayer.SetEnvelope(infoWindow, new Envelope(e.Graphic.Geometry as MapPoint, e.Graphic.Geometry as MapPoint));
            _elementLayer.Children.Add(infoWindow);
            e.Graphic.Select();//Graphic被选中颜色变化表示由多个Symbol组成的混合Graphic的宽度发生变化

            //真实效果中改为Zoom+Pan的效果

            if (Math.Abs(_map1.Resolution - 19.1092570712683) < 0.0001)
                _map1.PanTo(e.Graphic.Geometry);
            else
            {
                // At the target resolution the map only pans, which also keeps 1 − a from being
                // zero. Otherwise ZoomToResolution is given mpHit as its fixed point, so the new
                // center is mpHit + a·(center − mpHit). Solving that for a new center equal to the
                // graphic gives x and y below. Example: a current resolution twice the target
                // gives a = 0.5. With center (0,0) and graphic (10,0), x = 10/0.5 = 20, and 20 +
                // 0.5·(0 − 20) = 10.
                double a = 19.1092570712683 / _map1.Resolution;
                Envelope env = _map1.Extent;
                MapPoint mpCenter = env.GetCenter();
                //命中点到地图中心的距离移动一半至地图中心，使命中点恒定在地图中心上，所以命中点的数值不规律，所有的计算折算到比例尺数量级至分辨率上，有X，Y轴上两个公式
                double x = ((e.Graphic.Geometry as MapPoint).X - a * mpCenter.X) / (1 - a);
                double y = ((e.Graphic.Geometry as MapPoint).Y - a * mpCenter.Y) / (1 - a);
                //控制地图处于默认的分辨率水平
                MapPoint mpHit = new MapPoint(x, y);
                _map1.ZoomToResolution(19.1092570712683, mpHit);
            }
        }
    }
}
