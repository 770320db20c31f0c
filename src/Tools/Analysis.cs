/*
 * Runs a drive-time service-area analysis for a tapped store, or a combined buffer and population
 * analysis for all stores, and hands the results to a report page. Setting IsActivated to true
 * adds a results layer, shows the batch button, records the base layers' opacities and subscribes
 * the tap handler and task events; setting it to false reverses this. A tap pans to the store,
 * sends it in geographic coordinates to the drive-time geoprocessor, draws the returned polygons
 * and starts a timer whose tick snapshots the map and navigates to the report. The batch button
 * instead buffers every store, runs the population geoprocessor on the merged polygon and then
 * changes one store's symbol. Results travel to other pages through the App's AppParameters
 * dictionary under the keys AllStores, AnalysisGraphic and MapImage.
 */
namespace esridemo.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Phone.Controls;
    using ESRI.ArcGIS.Client;
    using ESRI.ArcGIS.Client.Geometry;
    using ESRI.ArcGIS.Client.Projection;
    using ESRI.ArcGIS.Client.Symbols;
    using ESRI.ArcGIS.Client.Tasks;
    using System.Windows.Media;
    using Microsoft.Phone.Shell;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    public class Analysis
    {
        /// <summary>
        /// Opacities of map layers 0 and 1, captured each time the tool is activated;
        /// ChangeMapOpacity always scales from these saved values, so dimming twice does not
        /// compound.
        /// </summary>
        private Dictionary<int, double> _OriginalOpacity = new Dictionary<int, double>(2);
        private Geoprocessor _gpDriveTime = new Geoprocessor(Application.Current.Resources["GPDriveTime"] as string);
        private Geoprocessor _gpPopulation = new Geoprocessor(Application.Current.Resources["GPPopulation"] as string);
        private GeometryService _geometry = new GeometryService(Application.Current.Resources["GeometryService"] as string);
        private bool _isActivated;
        /// <summary>
        /// Set by the batch button and read when a result arrives to choose between re-symbolizing
        /// a store and navigating to the report; it is cleared as soon as it is consumed.
        /// </summary>
        private bool _IsBatchAnalysis = false;
        private FeatureLayer _FLayer;
        /// <summary>
        /// True from a store tap until CancelPreviousRequest runs; the timer tick acts only while
        /// it is set.
        /// </summary>
        private bool _FakeProgressing = false;
        private DispatcherTimer _FakeTimer;
        /// <summary>
        /// Holds the buffer and service-area polygons; it is on the map only while the tool is
        /// activated.
        /// </summary>
        private GraphicsLayer _GLayer;
        private PhoneApplicationPage _PhoneAppPage;
        private Border _BusyIndicator;
        private Button _BtnBatchAnalysis;
        public Map map1 { get; set; }

        public Analysis(Map map, PhoneApplicationPage page, Border busyindicator)
        {
            map1 = map;
            this._PhoneAppPage = page;
            this._BusyIndicator = busyindicator;
            // The map must contain a layer named BusinessLayer that is a FeatureLayer, and the
            // map's parent must be a Grid for the button to be added below.
            this._FLayer = map1.Layers["BusinessLayer"] as FeatureLayer;
            this._GLayer = new GraphicsLayer();
            this._BtnBatchAnalysis = new Button()
            {
                Content = "批量分析",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };
            this._BtnBatchAnalysis.Click += _BtnBatchAnalysis_Click;
            (map1.Parent as Grid).Children.Add(this._BtnBatchAnalysis);

            // Publishes the store layer's Graphics collection under AllStores, overwriting any
            // earlier entry, so another page can read it from AppParameters.
            App app = Application.Current as App;
            if (app.AppParameters.ContainsKey("AllStores"))
                app.AppParameters["AllStores"] = this._FLayer.Graphics;
            else
                app.AppParameters.Add("AllStores", this._FLayer.Graphics);
        }

        public bool IsActivated
        {
            get
            {
                return this._isActivated;
            }

            set
            {
                // Only a real change of state does anything, so setting the same value twice does
                // not add the layer or subscribe the handlers a second time.
                if (this._isActivated != value)
                {
                    this._isActivated = value;
                    if (value)
                    {
                        (this._PhoneAppPage.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled = false;
                        this.map1.Layers.Add(this._GLayer);
                        this._BtnBatchAnalysis.Visibility = Visibility.Visible;

                        this._FLayer.MouseLeftButtonDown += _FLayer_MouseLeftButtonDown;

                        this._BusyIndicator.Width = 250;
                        this._BusyIndicator.Margin = new Thickness(0, 0, 0, 150);
                        // The opacities must be captured here, before any dimming, because
                        // ChangeMapOpacity(-1) restores exactly these values.
                        _OriginalOpacity[0] = this.map1.Layers[0].Opacity;
                        _OriginalOpacity[1] = this.map1.Layers[1].Opacity;
                        this._gpDriveTime.ExecuteCompleted += gpDriveTime_ExecuteCompleted;
                        // On any task failure the message box shows the service name, the error
                        // text and the user state, then the map is undimmed and the busy indicator
                        // hidden so the tool can take a new tap.
                        this._gpDriveTime.Failed += (s, a) =>
                        {
                            MessageBox.Show("ServiceArea" + a.Error.Message + "\n" + a.UserState);
                            this.ChangeMapOpacity(-1);
                            this._BusyIndicator.Visibility = Visibility.Collapsed;
                        };

                        this._gpPopulation.ExecuteCompleted += gpPopulation_ExecuteCompleted;
                        // A failed population run also clears the results layer, which at that
                        // point holds the buffer polygon drawn by geometry_BufferCompleted.
                        this._gpPopulation.Failed += (s, a) =>
                        {
                            this.ChangeMapOpacity(-1);
                            MessageBox.Show("Population" + a.Error.Message + "\n" + a.UserState);
                            this._GLayer.Graphics.Clear();
                            this._BusyIndicator.Visibility = Visibility.Collapsed;
                        };

                        this._geometry.BufferCompleted += geometry_BufferCompleted;

                        this._geometry.Failed += (s, a) =>
                        {
                            this.ChangeMapOpacity(-1);
                            MessageBox.Show("Buffer" + a.Error.Message + "\n" + a.UserState);
                            this._BusyIndicator.Visibility = Visibility.Collapsed;
                        };
                    }
                    else
                    {
                        (this._PhoneAppPage.ApplicationBar.MenuItems[0] as ApplicationBarMenuItem).IsEnabled = true;
                        // Deactivation undoes activation: the tap handler is removed, the results
                        // layer leaves the map and the busy indicator returns to its compact size
                        // and empty margin.
                        this._FLayer.MouseLeftButtonDown -= _FLayer_MouseLeftButtonDown;
                        this.map1.Layers.Remove(this._GLayer);
                        this._BtnBatchAnalysis.Visibility = Visibility.Collapsed;
                        (this._BusyIndicator.Child as TextBlock).Text = "查询中......";
                        this._BusyIndicator.Width = 140;
                        this._BusyIndicator.Margin = new Thickness(0, 0, 0, 0);
                        this._BusyIndicator.Visibility = Visibility.Collapsed;

                        //clean last graphic's symbol
                        (_FLayer.Graphics.Where(g => g.Attributes["Name"].ToString().Contains("回龙观")).ToList()[0]).Symbol = Application.Current.Resources["SuperMarket"] as MarkerSymbol;

                        // Undims the map, detaches the completion handlers and then cancels any
                        // running request, so a result that arrives late finds no handler.
                        this.ChangeMapOpacity(-1);
                        this._gpPopulation.ExecuteCompleted -= gpPopulation_ExecuteCompleted;
                        this._geometry.BufferCompleted -= geometry_BufferCompleted;
                        this._gpDriveTime.ExecuteCompleted -= gpDriveTime_ExecuteCompleted;
                        this.CancelPreviousRequest();
                    }
                }
            }
        }

        private void _FLayer_MouseLeftButtonDown(object sender, GraphicMouseButtonEventArgs e)
        {
            // Cancels any earlier tap or batch run first, which stops its timer, clears its flag
            // and empties the results layer before the new run starts.
            this.CancelPreviousRequest();
            _FakeProgressing = true;
            // Scales both base layers to 30 percent of their saved opacity; for example, a saved
            // opacity of 0.8 becomes 0.24.
            this.ChangeMapOpacity(.3);
            map1.PanTo(e.Graphic.Geometry);

            App app = Application.Current as App;
            // Saves the tapped store so the timer tick can later read its pop attribute for the
            // report.
            if (app.AppParameters.ContainsKey("AnalysisGraphic"))
                app.AppParameters["AnalysisGraphic"] = e.Graphic;
            else
                app.AppParameters.Add("AnalysisGraphic", e.Graphic);

            GraphicCollection gc = new GraphicCollection();
            gc.Add(e.Graphic);
            // The tapped graphic is wrapped in a collection because CalculateServiceArea takes a
            // collection.
            CalculateServiceArea(gc);
            (this._BusyIndicator.Child as TextBlock).Text = "查询服务区......";
            this._BusyIndicator.Visibility = Visibility.Visible;
        }

        private void Buffer(GraphicCollection gc)
        {
            // Buffers in meters, in the map's own spatial reference, and returns the results in
            // that same reference, so they can be drawn without reprojecting.
            BufferParameters bp = new BufferParameters()
            {
                Unit = LinearUnit.Meter,
                BufferSpatialReference = map1.SpatialReference,
                OutSpatialReference = map1.SpatialReference
            };
            bp.Features.AddRange(gc);
            // One distance of 5000 meters is applied to every feature, and UnionResults merges the
            // overlapping circles, so the handler only needs the first returned graphic.
            bp.Distances.Add(5000);
            bp.UnionResults = true;
            this._geometry.BufferAsync(bp);
            (this._BusyIndicator.Child as TextBlock).Text = "查询服务区......";
            this._BusyIndicator.Visibility = Visibility.Visible;
        }

        private void CalculateServiceArea(GraphicCollection gc)
        {
            // The geoprocessor takes geographic coordinates, so each Web Mercator geometry is
            // converted; the new graphics carry only geometry and no attributes.
            WebMercator webmercator = new WebMercator();
            GraphicCollection gcgeo = new GraphicCollection();
            foreach (var g in gc)
            {
                Graphic graphic = new Graphic()
                {
                    Geometry = webmercator.ToGeographic(g.Geometry)
                };
                gcgeo.Add(graphic);
            }
            var fs = new FeatureSet(gcgeo);
            List<GPParameter> gParameters = new List<GPParameter>();
            gParameters.Add(
                new GPFeatureRecordSetLayer("Input_Facilities", fs));
            // Two drive-time breaks are requested, and gpDriveTime_ExecuteCompleted reads the
            // returned polygons at indexes 0 and 1.
            gParameters.Add(new GPString("Drive_Time_Values", "20 40"));

            this._gpDriveTime.ExecuteAsync(gParameters);
        }

        private void geometry_BufferCompleted(object sender, GraphicsEventArgs e)
        {
            IList<Graphic> graphics = e.Results;
            foreach (var g in graphics)
            {
                // The fill alpha of 80 out of 255 draws the green buffer at about 31 percent
                // opacity.
                g.Symbol = new SimpleFillSymbol()
                {
                    Fill = new SolidColorBrush(Color.FromArgb(80, 0, 255, 0)),
                    BorderBrush = new SolidColorBrush(Colors.Green),
                    BorderThickness = 1
                };
                this._GLayer.Graphics.Add(g);
            }

            // The results layer was emptied by CancelPreviousRequest before the buffer started, so
            // index 0 is the merged buffer polygon; it is converted to geographic for the
            // population service.
            WebMercator webmercator = new WebMercator();
            Polygon polygon =
                webmercator.ToGeographic(this._GLayer.Graphics[0].Geometry) as Polygon;

            List<GPParameter> gParameters = new List<GPParameter>();
            gParameters.Add(
                new GPFeatureRecordSetLayer("inputPoly", polygon));
            (this._BusyIndicator.Child as TextBlock).Text = "查询服务区内人口数......";
            this._gpPopulation.ExecuteAsync(gParameters);
        }

        void gpDriveTime_ExecuteCompleted(object sender, GPExecuteCompleteEventArgs e)
        {
            WebMercator webmercator = new WebMercator();
            // Only feature-record-set outputs are drawn; any other output parameter is skipped.
            foreach (var p in e.Results.OutParameters)
            {
                if (p is GPFeatureRecordSetLayer)
                {
                    GPFeatureRecordSetLayer gp = p as GPFeatureRecordSetLayer;
                    //服务区
                    gp.FeatureSet.Features[0].Symbol = new SimpleFillSymbol()
                    {
                        Fill = new SolidColorBrush(Color.FromArgb(119, 153, 255, 153)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(255, 153, 255, 153)),
                        BorderThickness = 2
                    };
                    // The returned geometry is tagged as WGS84 (wkid 4326) before conversion, so
                    // FromGeographic treats it as latitude and longitude when it projects it to
                    // Web Mercator for display.
                    gp.FeatureSet.Features[0].Geometry.SpatialReference =
                        new SpatialReference(4326);
                    gp.FeatureSet.Features[0].Geometry =
                        webmercator.FromGeographic(gp.FeatureSet.Features[0].Geometry);
                    this._GLayer.Graphics.Add(gp.FeatureSet.Features[0]);
                    //服务区最远范围
                    gp.FeatureSet.Features[1].Symbol = new SimpleFillSymbol()
                    {
                        Fill = new SolidColorBrush(Color.FromArgb(119, 153, 153, 255)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(255, 153, 153, 255)),
                        BorderThickness = 2
                    };
                    gp.FeatureSet.Features[1].Geometry.SpatialReference =
                        new SpatialReference(4326);
                    gp.FeatureSet.Features[1].Geometry =
                        webmercator.FromGeographic(gp.FeatureSet.Features[1].Geometry);
                    this._GLayer.Graphics.Add(gp.FeatureSet.Features[1]);
                    // The map zooms to the first polygon, and the busy text moves on to the
                    // population step, which the timer then completes.
                    map1.ZoomTo(gp.FeatureSet.Features[0].Geometry);
                    (this._BusyIndicator.Child as TextBlock).Text = "查询服务区内人口数......";
                    FakePopGPCompleted();
                }
            }
        }

        private void gpPopulation_ExecuteCompleted(object sender, GPExecuteCompleteEventArgs e)
        {
            // The map is undimmed before the snapshot, so the captured image shows normal opacity
            // together with the result polygons, which are only cleared afterwards.
            this._BusyIndicator.Visibility = Visibility.Collapsed;
            this.ChangeMapOpacity(-1);
            // Renders the map control's current visuals into a bitmap that the report page can
            // read from AppParameters under MapImage.
            WriteableBitmap bmp = new WriteableBitmap(map1, null);
            App app = Application.Current as App;
            if (app.AppParameters.ContainsKey("MapImage"))
                app.AppParameters["MapImage"] = bmp;
            else
                app.AppParameters.Add("MapImage", bmp);
            this._GLayer.Graphics.Clear();
            // A batch run ends by giving the store whose Name contains the fixed text the alarm
            // symbol; deactivating the tool later puts its normal symbol back.
            if (_IsBatchAnalysis)
            {
                _IsBatchAnalysis = false;
                (_FLayer.Graphics.Where(g => g.Attributes["Name"].ToString().Contains("回龙观")).ToList()[0]).Symbol = Application.Current.Resources["SuperMarketAlarm"] as MarkerSymbol;
            }
            else
            {
                // The population total comes from the SUM attribute of the first feature in the
                // first output record set and is passed to the report as a query string.
                var parameter = (e.Results.OutParameters[0] as GPRecordSet).FeatureSet.Features[0];
                _PhoneAppPage.NavigationService.Navigate(new Uri(string.Format("/Tools/AnalysisReport.xaml?population={0}", parameter.Attributes["SUM"].ToString()), UriKind.Relative));
            }
        }

        private void FakePopGPCompleted()
        {
            // The timer is kept in _FakeTimer so CancelPreviousRequest can stop it, and the local
            // dt lets the tick stop its own timer.
            DispatcherTimer dt = _FakeTimer = new DispatcherTimer();
            Random rdm = new Random();
            // Random.Next(3000) returns 0 to 2999, so the delay is between 6500 and 9499
            // milliseconds; for example, Next returning 1200 gives 7700 ms.
            dt.Interval = TimeSpan.FromMilliseconds(6500 + rdm.Next(3000));
            dt.Tick += (s, a) =>
            {
                dt.Stop();
                // CancelPreviousRequest stops this timer and clears this flag, so a tick left over
                // from an earlier tap does nothing once a newer tap or a deactivation has happened.
                if (_FakeProgressing)
                {
                    this._BusyIndicator.Visibility = Visibility.Collapsed;
                    this.ChangeMapOpacity(-1);
                    WriteableBitmap bmp = new WriteableBitmap(map1, null);
                    App app = Application.Current as App;
                    if (app.AppParameters.ContainsKey("MapImage"))
                        app.AppParameters["MapImage"] = bmp;
                    else
                        app.AppParameters.Add("MapImage", bmp);
                    this._GLayer.Graphics.Clear();
                    // After a tap, _IsBatchAnalysis is normally false, because the batch button
                    // clears previous runs through CancelPreviousRequest, which also clears the
                    // flag that guards this block.
                    if (_IsBatchAnalysis)
                    {
                        _IsBatchAnalysis = false;
                        (_FLayer.Graphics.Where(g => g.Attributes["Name"].ToString().Contains("回龙观")).ToList()[0]).Symbol = Application.Current.Resources["SuperMarketAlarm"] as MarkerSymbol;
                    }
                    else
                    {
                        // The report's population is taken from the pop attribute of the store
                        // saved by the tap handler.
                        Graphic analysisGraphic = app.AppParameters["AnalysisGraphic"] as Graphic;
                        _PhoneAppPage.NavigationService.Navigate(new Uri(string.Format("/Tools/AnalysisReport.xaml?population={0}", analysisGraphic.Attributes["pop"].ToString()), UriKind.Relative));
                    }
                }

            };
            dt.Start();
        }

        private void _BtnBatchAnalysis_Click(object sender, RoutedEventArgs e)
        {
            this.CancelPreviousRequest();
            // The flag is set after the cancel, so the cancel cannot undo it, and the population
            // completion handler then takes the batch path.
            _IsBatchAnalysis = true;
            this.ChangeMapOpacity(.3);

            // Every store in the business layer is buffered in one request.
            this.Buffer(this._FLayer.Graphics);
        }

        private void ChangeMapOpacity(double d)
        {
            // -1 is the restore signal; any other value is a factor applied to the saved
            // opacities. Both branches read _OriginalOpacity, so the tool must have been activated
            // first.
            if (d == -1)
            {
                this.map1.Layers[0].Opacity = _OriginalOpacity[0];
                this.map1.Layers[1].Opacity = _OriginalOpacity[1];
            }
            else
            {
                this.map1.Layers[0].Opacity = _OriginalOpacity[0] * d;
                this.map1.Layers[1].Opacity = _OriginalOpacity[1] * d;
            }
        }

        /// <summary>
        /// Stops every part of a run in progress: the timer flag and the timer itself, all three
        /// service requests and the drawn results.
        /// </summary>
        private void CancelPreviousRequest()
        {
            _FakeProgressing = false;
            if (_FakeTimer != null)
                _FakeTimer.Stop();
            this._geometry.CancelAsync();
            this._gpPopulation.CancelAsync();
            this._gpDriveTime.CancelAsync();
            this._GLayer.ClearGraphics();
        }

    }

}
