/*
 * Turns the store layer into a day-by-day sales animation on the map. The constructor builds a
 * slider panel under the map and scans every store's thirty daily sales attributes for the overall
 * minimum and maximum. Setting IsActivated to true hides the store layer and adds two graphics
 * layers holding a marker and a label per store. It also wires the slider so each day change
 * resizes and relabels them, and setting it false undoes these steps. Each overlay graphic is kept
 * in its store's Attributes under "symbol" and "text", which is how the per-day update finds it. A
 * timer can step the slider through the days automatically.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Symbols;

namespace esridemo.Tools
{
    public class TimeQuery
    {
        //private
        private bool _isActivated = false;
        /// <summary>
        /// Steps the slider every 500 ms while the autoplay check box is checked.
        /// </summary>
        private DispatcherTimer _dTimer = null;
        private Border _Border = null;
        private CheckBox _chkboxAutoPlay = null;
        private Slider _slider = null;
        private TextBlock _textblock = null;

        /// <summary>
        /// Source layer keyed "BusinessLayer"; its graphics supply the daily sales values and the
        /// overlay positions.
        /// </summary>
        private FeatureLayer _FLayer = null;
        /// <summary>
        /// Marker layer, added to the map only while the tool is active.
        /// </summary>
        private GraphicsLayer _GLayerSymbol = null;
        /// <summary>
        /// Label layer, also added only while active, and visible only when zoomed in.
        /// </summary>
        private GraphicsLayer _GLayerText = null;

        /// <summary>
        /// Lowest and highest daily sales across all stores and days, set by the constructor. They
        /// fix the marker size bands.
        /// </summary>
        private double _salesmin = 0;
        private double _salesmax = 0;

      
     
        //public
        public Map map1 { get; set; }
        public bool IsActivated
        {
            get { return _isActivated; }
            set
            {
                // Only a real change runs the steps, so setting the same value twice does not add
                // the layers or handlers twice.
                if (_isActivated != value)
                {
                    _isActivated = value;
                    if (value == true)
                    {
                        SlidePanel(Visibility.Visible, TimeSpan.FromMilliseconds(300));

                        _FLayer.Visible = false;
                        map1.Layers.Add(_GLayerSymbol);
                        map1.Layers.Add(_GLayerText);
                        // The overlays are built before the slider handler is attached, because
                        // the handler reads the "symbol" and "text" entries they create.
                        InitSymbols();
                        _chkboxAutoPlay.Visibility = Visibility.Visible;
                        _slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(_slider_ValueChanged);
                        // InitSymbols shows day one, so the slider and its day text go back to it.
                        _slider.Value = 1;
                        // The extent handler is not run here, so labels stay hidden until the
                        // first pan or zoom.
                        map1.ExtentChanged += new EventHandler<ExtentEventArgs>(map1_ExtentChanged);
                    }
                    else
                    {
                        SlidePanel(Visibility.Collapsed, TimeSpan.FromMilliseconds(300));

                        _FLayer.Visible = true;
                        map1.Layers.Remove(_GLayerText);
                        map1.Layers.Remove(_GLayerSymbol);
                        // Drops the overlay entries from the store attributes so the next
                        // activation can add them again.
                        UnInitSymbols();
                        _chkboxAutoPlay.Visibility = Visibility.Collapsed;
                        map1.ExtentChanged -= new EventHandler<ExtentEventArgs>(map1_ExtentChanged);
                        _slider.ValueChanged -= new RoutedPropertyChangedEventHandler<double>(_slider_ValueChanged);
                        // Setting IsChecked from code does not raise Click, so the timer is
                        // stopped directly on the next line.
                        _chkboxAutoPlay.IsChecked = false;
                        _dTimer.Stop();
                    }

                }
            }
        }

        public TimeQuery(Map map)
        {
            map1 = map;

            _GLayerText = new ESRI.ArcGIS.Client.GraphicsLayer();
            _GLayerSymbol = new ESRI.ArcGIS.Client.GraphicsLayer();
            // The map must already contain a feature layer with this key; otherwise _FLayer is
            // null and later steps throw.
            _FLayer = map1.Layers["BusinessLayer"] as FeatureLayer;


            _slider = new Slider();
            _slider.Height = 84;
            _slider.Width = 360;
            _slider.Minimum = 1;
            _slider.Maximum = 30;
            _slider.SmallChange = 1;
            _slider.LargeChange = 5;
            _slider.Margin = new Thickness(0, 0, 0, -30);

            _textblock = new TextBlock()
            {
                Text = "时间:11月1日",
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(20, 0, 0, 0)
            };

            StackPanel sp = new StackPanel()
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            sp.Children.Add(_slider);

            _chkboxAutoPlay = new CheckBox()
            {
                Content = "连续查看",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(90, -22, 0, 0)
            };
            _dTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _dTimer.Tick += _dTimer_Tick;
            _chkboxAutoPlay.Click += _chkboxAutoPlay_Click;

            StackPanel tsp = new StackPanel()
            {
                Orientation = Orientation.Horizontal
            };
            tsp.Children.Add(_textblock);
            tsp.Children.Add(_chkboxAutoPlay);
            sp.Children.Add(tsp);

            // Starts at height 0, so the panel stays hidden until SlidePanel animates it open.
            _Border = new Border()
            {
                Background = new SolidColorBrush(Color.FromArgb(225, 0, 0, 0)),
                Width = 400,
                Height = 0,
                CornerRadius = new CornerRadius(10),
                BorderBrush = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            _Border.Child = sp;

            (map1.Parent as Grid).Children.Add(_Border);

            _salesmin = _salesmax = 0;
            // For each day, the key is "D11" plus the day padded to two digits (3 gives "D1103").
            // Max and Min over all graphics for that day widen the running bounds.
            for (int i = 1; i <= 30; i++)
            {
                string strDay = string.Empty;
                if (i < 10)
                    strDay = "0" + i.ToString();
                else
                    strDay = i.ToString();

                double max = (_FLayer.Graphics.Max(a => (double)a.Attributes["D11" + strDay]));
                _salesmax = _salesmax > max ? _salesmax : max;
                double min = (_FLayer.Graphics.Min(a => (double)a.Attributes["D11" + strDay]));
                _salesmin = _salesmin < min ? _salesmin : min;
               
            }
        }

        private void _slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is a double, and the cast truncates, so 12.7 shows day 12.
            int day = (int)e.NewValue;
            _textblock.Text = string.Format("时间:11月{0}日", day.ToString());
            ChangeSymbolAndText(day);
        }



        /// <summary>
        /// Builds one marker and one label per store for day one ("D1101"). Sizes follow thirds of
        /// the sales range: with min 0 and max 90,000, values up to 30,000 get 20, up to 60,000 get
        /// 40, and larger values get 60. Each overlay shares its store's geometry.
        /// </summary>
        private void InitSymbols()
        {
           
            foreach (var graphic in _FLayer.Graphics)
            {

                double symbolsize = -1;
                if ((double)graphic.Attributes["D1101"] <= (_salesmax - _salesmin) * 1 / 3)
                    symbolsize = (int)SymbolSize.small;
                else if ((double)graphic.Attributes["D1101"] > (_salesmax - _salesmin) * 1 / 3 && (double)graphic.Attributes["D1101"] <= (_salesmax - _salesmin) * 2 / 3)
                    symbolsize = (int)SymbolSize.middle;
                else
                    symbolsize = (int)SymbolSize.large;



                Graphic graphicSymbol = new Graphic()
                {
                    Geometry = graphic.Geometry,
                    Symbol = new PictureMarkerSymbol
                    {
                        Source = new BitmapImage(new Uri("../Images/Dollar.png", UriKind.Relative))
                    }
                };
                (graphicSymbol.Symbol as PictureMarkerSymbol).Width = (graphicSymbol.Symbol as PictureMarkerSymbol).Height = symbolsize;
                (graphicSymbol.Symbol as PictureMarkerSymbol).OffsetX = (graphicSymbol.Symbol as PictureMarkerSymbol).OffsetY = symbolsize / 2;

                graphic.Attributes.Add("symbol", graphicSymbol);




                // Label offsets of -size/2 + 15 give 5, -5 and -15 for the three sizes.
                Graphic graphicText = new Graphic()
                {
                    Geometry = graphic.Geometry,
                    Symbol = new TextSymbol()
                    {
                        Foreground = new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)),
                        Text = double.Parse(graphic.Attributes["D1101"].ToString()).ToString("###,###"),
                        OffsetX = -symbolsize / 2 + 15,
                        OffsetY = -symbolsize / 2 + 15,
                        FontSize = 30
                    }
                };
                // The label borrows its control template from the app resource "LegendTextSymbol",
                // which must exist.
                graphicText.Symbol.ControlTemplate = (Application.Current.Resources["LegendTextSymbol"] as TextSymbol).ControlTemplate;
                graphic.Attributes.Add("text", graphicText);
                
                _GLayerText.Graphics.Add(graphicText);
                _GLayerSymbol.Graphics.Add(graphicSymbol);
            }
            // Labels start hidden; only an extent change can show them.
            _GLayerText.Visible = false;
        }

        private void _GLayerSymbol_MouseLeftButtonDown(object sender, GraphicMouseButtonEventArgs e)
        {
           
        }

        /// <summary>
        /// Clears both overlay layers after removing each store's references to its overlay
        /// graphics.
        /// </summary>
        private void UnInitSymbols()
        {
            foreach (var graphic in _FLayer.Graphics)
            {
                graphic.Attributes.Remove("text");
                graphic.Attributes.Remove("symbol");
            }
            _GLayerText.ClearGraphics();
            _GLayerSymbol.ClearGraphics();

        }

        /// <summary>
        /// Edits the symbols of the overlay graphics made by InitSymbols rather than creating new
        /// ones, so it must not run before InitSymbols. Banding matches day one, and day 7, for
        /// example, reads "D1107".
        /// </summary>
        private void ChangeSymbolAndText(int day)
        {
            string strDay = string.Empty;
            if (day < 10)
                strDay = "D110" + day.ToString();
            else
                strDay = "D11" + day.ToString();

            foreach (var graphic in _FLayer.Graphics)
            {
                double symbolsize = -1;
                if ((double)graphic.Attributes[strDay] <= (_salesmax - _salesmin) * 1 / 3)
                    symbolsize = (int)SymbolSize.small;
                else if ((double)graphic.Attributes[strDay] > (_salesmax - _salesmin) * 1 / 3 && (double)graphic.Attributes[strDay] <= (_salesmax - _salesmin) * 2 / 3)
                    symbolsize = (int)SymbolSize.middle;
                else
                    symbolsize = (int)SymbolSize.large;

                PictureMarkerSymbol pms = ((graphic.Attributes["symbol"]) as Graphic).Symbol as PictureMarkerSymbol;
                pms.Width = pms.Height = symbolsize;
                pms.OffsetY = pms.OffsetX = symbolsize / 2;

                TextSymbol ts = ((graphic.Attributes["text"]) as Graphic).Symbol as TextSymbol;
                ts.Text = double.Parse(graphic.Attributes[strDay].ToString()).ToString("###,###");
                // The offsets here use +10, giving 0, -10 and -20 for the three sizes.
                ts.OffsetX = -symbolsize / 2 + 10;
                ts.OffsetY = -symbolsize / 2 + 10;
            }

        }




        private void map1_ExtentChanged(object sender, ExtentEventArgs e)
        {
            // Labels show only when the map resolution is at or below this value, that is, when
            // zoomed in closely enough.
            if (map1.Resolution > 50.2185141425366)
                _GLayerText.Visible = false;
            else
                _GLayerText.Visible = true;
        }


        /// <summary>
        /// Animates the panel height from 0 to 100 or from 100 to 0 over the given duration, using
        /// a new storyboard on each call.
        /// </summary>
        private void SlidePanel(Visibility visible, TimeSpan duration)
        {
            DoubleAnimation anima = new DoubleAnimation();
            anima.Duration = duration;

            if (visible == Visibility.Visible)
            {
                anima.From = 0;
                anima.To = 100;
            }
            else
            {
                anima.From = 100;
                anima.To = 0;
            }

            Storyboard story = new Storyboard();
            Storyboard.SetTarget(anima, _Border);
            Storyboard.SetTargetProperty(anima, new PropertyPath("Height"));
            story.Children.Add(anima);
            story.Begin();
        }

        /// <summary>
        /// The numeric values are used directly as the marker width and height.
        /// </summary>
        private enum SymbolSize
        {
            small = 20,
            middle = 40,
            large = 60,
        }
        /// <summary>
        /// Advances one day per tick and wraps from 30 back to 1. Each change raises ValueChanged,
        /// which redraws the overlays.
        /// </summary>
        private void _dTimer_Tick(Object sender, EventArgs args)
        {
            if (_slider.Value == 30)
                _slider.Value = 1;
            else
                _slider.Value = _slider.Value + 1;

        }
        /// <summary>
        /// Starts or stops the timer to match the check box after the user clicks it.
        /// </summary>
        void _chkboxAutoPlay_Click(object s, RoutedEventArgs a)
        {
            CheckBox obj = s as CheckBox;
            if (obj.IsChecked == true)
            {
                _dTimer.Start();
            }
            else
            {
                _dTimer.Stop();
            }
        }
       

    }


    /// <summary>
    /// Binding converter that takes an attribute dictionary as the value and a key as the
    /// parameter. It formats that entry with the "N" format, which gives group separators and two
    /// decimals by default. It returns null when the value is not such a dictionary or lacks the
    /// key.
    /// </summary>
    public class NumberFormater : System.Windows.Data.IValueConverter
    {
        object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IDictionary<string, object> originalValue = value as IDictionary<string, object>;

            if (originalValue != null && originalValue.ContainsKey(parameter as string))
            {
                // The entry must be a boxed double, or the cast throws.
                return string.Format("{0:N}", (double)(originalValue[parameter as string]));
            }

            return null;
        }

        object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion back is not supported, so bindings that use this converter must be
            // one-way.
            throw new NotImplementedException();
        }


    }
}
