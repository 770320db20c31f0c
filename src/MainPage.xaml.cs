/*
 * Hosts the map page, where a splash popup covers the page while loading and the application bar
 * appears only after a background delay. When the "BusinessLayer" feature layer reports an update
 * completed, the page caches itself in the app parameters, builds the four tool objects and clears
 * that layer's renderer. Application bar buttons pick a tool through ChangeMapOp, which keeps
 * exactly one tool activated and records it in _CurrentOp. Tool switching relies on the tool
 * fields having been set by that handler first. A menu item toggles between two base maps by
 * cross-fading the opacity of the first two map layers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using esridemo.Tools;
using ESRI.ArcGIS.Client.Bing;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Controls.Primitives;

namespace esridemo
{
    #region MainPage类，包含切换底图
    public partial class MainPage : PhoneApplicationPage
    {
        //地图操作常量标识
        enum _MapOp
        {
            /// <summary>
            /// The value no means no tool is active; it is also the starting state.
            /// </summary>
            identify, spatialquery, timequery, analysis, no
        }
        //实际地图操作（工具）类
        Identify _OpIdentify;
        SpatialQuery _OpSpatialQuery;
        TimeQuery _OpTimeQuery;
        Analysis _OpAnalysis;

        FeatureLayer _FLayer;
        /// <summary>
        /// Starting at no means the first ChangeMapOp call only activates a tool and deactivates
        /// nothing.
        /// </summary>
        _MapOp _CurrentOp = _MapOp.no;

        // 构造函数
        public MainPage()
        {

            InitializeComponent();
            // The splash is opened before the layer lookup so it covers the page during loading.
            ShowPopup();
            _FLayer = map1.Layers["BusinessLayer"] as FeatureLayer;
            // This handler runs on every update completion, so the tools are rebuilt each time;
            // the ContainsKey check keeps Add from throwing on a second run.
            _FLayer.UpdateCompleted += (s, a) =>
            {
                var app = Application.Current as App;
                //在App对象中缓存MainPage（为了后面的界面跳转而缓存）
                if (!app.AppParameters.ContainsKey("MainPage"))
                    app.AppParameters.Add("MainPage", this);

                // The identify tool gets the feature layer, and both query and analysis tools
                // share the page's BusyIndicator.
                this._OpIdentify = new Identify(this.map1, this._FLayer);
                this._OpSpatialQuery = new SpatialQuery(this.map1, this.BusyIndicator);
                this._OpTimeQuery = new TimeQuery(this.map1);
                this._OpAnalysis = new Analysis(this.map1, this, this.BusyIndicator);
                //隐藏原来的Renderer
                this._FLayer.Renderer = null;
            };
        }

        /// <summary>
        /// Dispatches on the button's label text, so the labels must match these case strings
        /// exactly; any other text does nothing.
        /// </summary>
        private void barbtn_Click(object sender, EventArgs e)
        {
            Microsoft.Phone.Shell.ApplicationBarIconButton barbtn = sender as Microsoft.Phone.Shell.ApplicationBarIconButton;
            switch (barbtn.Text)
            {
                case "店面信息":
                    ChangeMapOp(_MapOp.identify);
                    break;
                case "销售总额":
                    ChangeMapOp(_MapOp.spatialquery);
                    break;
                case "时间查询":
                    ChangeMapOp(_MapOp.timequery);
                    break;
                case "营业分析":
                    ChangeMapOp(_MapOp.analysis);
                    break;
            }
        }

        /// <summary>
        /// The base-map item always shows the map it will switch to next, and its text flips after
        /// each switch, so repeated taps alternate. The clear item switches to no, which only
        /// deactivates the current tool.
        /// </summary>
        private void barmenu_Click(object sender, EventArgs e)
        {
            Microsoft.Phone.Shell.ApplicationBarMenuItem barmenu = sender as Microsoft.Phone.Shell.ApplicationBarMenuItem;
            switch (barmenu.Text)
            {
                case "Bing Maps":
                    this.ChangeBaseMap(barmenu.Text);
                    barmenu.Text = "ArcGIS EMapZone";
                    break;
                case "ArcGIS EMapZone":
                    this.ChangeBaseMap(barmenu.Text);
                    barmenu.Text = "Bing Maps";
                    break;
                case "清空操作":
                    this.ChangeMapOp(_MapOp.no);
                    break;
            }
        }

        /// <summary>
        /// Example: with identify current and analysis requested, identify is deactivated, analysis
        /// is activated and _CurrentOp becomes analysis. With no requested, the second switch has
        /// no matching case, so the current tool is only deactivated.
        /// </summary>
        private void ChangeMapOp(_MapOp op)
        {
            //若工具已经存在，则返回
            if (this._CurrentOp == op) return;
            //停用当前工具
            switch (this._CurrentOp)
            {
                case _MapOp.identify:
                    this._OpIdentify.IsActivated = false;
                    break;
                case _MapOp.spatialquery:
                    this._OpSpatialQuery.IsActivated = false;
                    break;
                case _MapOp.timequery:
                    this._OpTimeQuery.IsActivated = false;
                    break;
                case _MapOp.analysis:
                    this._OpAnalysis.IsActivated = false;
                    break;
            }
            //激活指定工具
            switch (op)
            {
                case _MapOp.identify:
                    this._OpIdentify.IsActivated = true;
                    break;
                case _MapOp.spatialquery:
                    this._OpSpatialQuery.IsActivated = true;
                    break;
                case _MapOp.timequery:
                    this._OpTimeQuery.IsActivated = true;
                    break;
                case _MapOp.analysis:
                    this._OpAnalysis.IsActivated = true;
                    break;
            }
            //记录当前的工具
            this._CurrentOp = op;
        }

        private void map1_KeyUp(object sender, KeyEventArgs e)
        {
            // Releasing the Z key calls Zoom with a factor of 0.5.
            if (e.Key == Key.Z)
                this.map1.Zoom(0.5);
        }

        /// <summary>
        /// Cross-fades the two base layers over 500 ms, with both animations running in parallel in
        /// one storyboard. The casts assume layer 0 is the Bing tile layer and layer 1 is the
        /// ArcGIS tiled layer, in that order in the map.
        /// </summary>
        private void ChangeBaseMap(string newmap)
        {
            //创建闪烁动画
            Storyboard storyboard = new Storyboard();
            DoubleAnimation animation1 = new DoubleAnimation();
            animation1.Duration = TimeSpan.FromMilliseconds(500);
            DoubleAnimation animation2 = new DoubleAnimation();
            animation2.Duration = TimeSpan.FromMilliseconds(500);
            var layer2 = this.map1.Layers[1] as ArcGISTiledMapServiceLayer;
            var layer1 = this.map1.Layers[0] as TileLayer;
            Storyboard.SetTarget(animation1, layer1);
            Storyboard.SetTargetProperty(animation1, new PropertyPath("Opacity"));
            Storyboard.SetTarget(animation2, layer2);
            Storyboard.SetTargetProperty(animation2, new PropertyPath("Opacity"));
            storyboard.Children.Add(animation2);
            storyboard.Children.Add(animation1);
            //判断要更换为何地图
            if (newmap == "Bing Maps")
            {
                // Layer 0 fades in while layer 1 fades out. Layer 0 is made visible before Begin,
                // or its fade from 0 to 1 would not be seen.
                animation1.From = 0;
                animation1.To = 1;
                animation2.From = 1;
                animation2.To = 0;
                this.map1.Layers[0].Visible = true;
                storyboard.Begin();
            }
            else if (newmap == "ArcGIS EMapZone")
            {
                // Reverse of the Bing case: layer 1 fades in and layer 0 fades to 0, then the
                // Completed handler hides layer 0 once it is fully transparent.
                animation1.From = 1;
                animation1.To = 0;
                animation2.From = 0;
                animation2.To = 1;
                storyboard.Begin();
                storyboard.Completed += (s, a) =>
                {
                    this.map1.Layers[0].Visible = false;
                };
            }
        }

        private void ArcGISTiledMapServiceLayer_InitializationFailed(object sender, EventArgs e)
        {
            MessageBox.Show("EMapZone加载失败。");
        }

        /// <summary>
        /// 弹出Popup
        /// </summary>
        private void ShowPopup()
        {
            // Opens a Splashscreen in a popup over the page. A background worker then sleeps
            // between 4000 and 6499 ms, because Next(2500) returns 0 to 2499.
            Popup popup = new System.Windows.Controls.Primitives.Popup();
            popup.Child = new Splashscreen();
            popup.IsOpen = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (object s, DoWorkEventArgs a) =>
                {
                    Random r = new Random();
                    System.Threading.Thread.Sleep(4000 + r.Next(2500));
                };
            bw.RunWorkerCompleted += (s, a) =>
            {
                // Closing the popup and showing the application bar are queued through the page's
                // Dispatcher.
                this.Dispatcher.BeginInvoke(() =>
                    {
                        popup.IsOpen = false;
                        this.ApplicationBar.IsVisible = true;
                    });
            };
            bw.RunWorkerAsync();
        }


    }
    #endregion
}
