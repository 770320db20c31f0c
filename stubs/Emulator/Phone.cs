// Stand-in of the phone and its emulator: starts the app as the phone does, then takes one typed touch a line
// from standard input, runs the app's UI thread between them, and prints navigations, messages and, on
// "screen", what the screen shows as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Projection;
using ESRI.ArcGIS.Client.Symbols;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Visifire.Charts;

namespace Emulator
{
    public static class Phone
    {
        public static void Main()
        {
            Start();
            try
            {
                Run(Console.In);
            }
            catch (Exception e)
            {
                Console.WriteLine("[closed] the app ended on an unhandled error: " + e.Message);
            }
        }

        /// <summary>Starts the app as the phone does: App, Launching, the frame to /MainPage.xaml.</summary>
        public static void Start()
        {
            PhoneHost.Start(() => new esridemo.App(), "/MainPage.xaml");
            PhoneHost.Pump(200);
        }

        /// <summary>Runs commands to the end of the input, then closes the app. Message answers are read from
        /// the same input, so it must be Console.In.</summary>
        public static void Run(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length > 0 && !Execute(line.Trim()))
                    return;
                PhoneHost.Pump(100);
            }
            PhoneHost.Close();
            Console.WriteLine("[closed]");
        }

        public static PhoneApplicationPage Page { get { return PhoneHost.Frame.Content as PhoneApplicationPage; } }

        public static Map Map { get { return Visible(Page).OfType<Map>().FirstOrDefault(); } }

        /// <summary>Runs one command, a touch as a piece of the UI thread's work; false when it closed the app.</summary>
        public static bool Execute(string command)
        {
            string verb = command.Split(' ')[0];
            string arg = command.Substring(verb.Length).Trim();
            if (verb == "wait")
                PhoneHost.Pump(int.Parse(arg));
            else if (verb == "screen")
                Console.Write(Screen());
            else
            {
                bool open = true;
                Dispatcher.Current.BeginInvoke(() => open = Touch(verb, arg, command));
                PhoneHost.Pump(0);
                return open;
            }
            return true;
        }

        private static bool Touch(string verb, string arg, string command)
        {
            switch (verb)
            {
                case "bar":
                case "menu":
                    var bar = Page.ApplicationBar;
                    var item = bar == null || !bar.IsVisible ? null : (verb == "bar" ? bar.Buttons : bar.MenuItems).Cast<ApplicationBarMenuItem>().FirstOrDefault(i => i.Text == arg);
                    if (item == null)
                        return NotOnScreen(command);
                    item.RaiseClick();
                    break;
                case "tap":
                    Map map = Map;
                    // A graphic is found by its Name attribute containing the argument, searching
                    // the topmost visible graphics layer first, not by where a finger would land
                    // on the screen.
                    var hit = map?.Layers.OfType<GraphicsLayer>().Reverse().Where(l => l.Visible).Select(l => new { Layer = l, Store = Store(l, arg) }).FirstOrDefault(h => h.Store != null);
                    if (hit == null)
                        return NotOnScreen(command);
                    map.TapGraphic(hit.Layer, hit.Store);
                    break;
                case "tapmap":
                    // A map tap always lands on the centre of the current extent, whereas a finger
                    // on the phone can touch any point of the map.
                    Map.TapMap(Map.Extent.GetCenter());
                    break;
                case "press":
                    // The element is chosen by Name or shown text, the first in tree order, not by
                    // position, so unlike a real touch it can reach an element that another one
                    // covers.
                    var element = Visible(Page).FirstOrDefault(e => e.Name == arg || Text(e) == arg);
                    if (element == null)
                        return NotOnScreen(command);
                    if (element is ButtonBase)
                        (element as ButtonBase).RaiseClick();
                    else
                        element.RaiseMouseLeftButtonDown();
                    break;
                case "draw":
                    var points = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(',')).Select(p => new WebMercator().FromGeographic(new MapPoint(double.Parse(p[0]), double.Parse(p[1]), new SpatialReference(4326))) as MapPoint);
                    Map.Stroke(points.ToList());
                    break;
                case "slide":
                    var slider = Visible(Page).OfType<Slider>().FirstOrDefault();
                    if (slider == null)
                        return NotOnScreen(command);
                    slider.Value = double.Parse(arg);
                    break;
                case "turn":
                    Page.Turn(arg == "landscape" ? PageOrientation.LandscapeLeft : PageOrientation.PortraitUp);
                    break;
                case "key":
                    Map.RaiseKeyUp((Key)Enum.Parse(typeof(Key), arg, true));
                    break;
                case "back":
                    if (!PhoneHost.Back())
                    {
                        Console.WriteLine("[closed]");
                        return false;
                    }
                    break;
                default:
                    Console.WriteLine("[unknown] " + command);
                    break;
            }
            return true;
        }

        private static bool NotOnScreen(string command)
        {
            Console.WriteLine("[not on screen] " + command);
            return true;
        }

        private static Graphic Store(GraphicsLayer layer, string name)
        {
            return layer.Graphics.FirstOrDefault(g => g.Attributes.ContainsKey("Name") && g.Attributes["Name"].ToString().Contains(name));
        }

        /// <summary>The visible elements under an element, itself first, the map's element layers included.</summary>
        public static IEnumerable<FrameworkElement> Visible(object root)
        {
            var element = root as FrameworkElement;
            // Only collapsed or zero-height elements count as hidden here; opacity, clipping and
            // scroll position are not considered, so elements the phone would not show can still
            // be listed and pressed.
            if (element == null || element.Visibility == Visibility.Collapsed || element.Height == 0)
                yield break;
            yield return element;
            IEnumerable<object> children = new object[0];
            if (element is Panel)
                children = (element as Panel).Children;
            else if (element is Border)
                children = new object[] { (element as Border).Child };
            else if (element is ContentControl)
                children = new[] { (element as ContentControl).Content };
            else if (element is ItemsControl)
                children = (element as ItemsControl).Items;
            else if (element is Map)
                children = (element as Map).Layers.OfType<ElementLayer>().Where(l => l.Visible).SelectMany(l => l.Children);
            foreach (object child in children)
            {
                foreach (FrameworkElement e in Visible(child))
                    yield return e;
            }
        }

        private static string Text(FrameworkElement e)
        {
            return e is TextBlock ? (e as TextBlock).Text : e is ContentControl ? (e as ContentControl).Content as string : null;
        }

        /// <summary>What the screen shows, as text.</summary>
        public static string Screen()
        {
            var s = new StringWriter();
            s.WriteLine("[screen] " + Page.GetType().Name + " " + Page.Orientation + (Popup.Opened.Count > 0 ? " (under the splash screen)" : ""));
            foreach (FrameworkElement e in Visible(Page))
            {
                if (e is ScrollViewer)
                    s.WriteLine("  scrollviewer width " + e.Width);
                else if (e is CheckBox)
                    s.WriteLine("  checkbox " + Text(e) + ((e as CheckBox).IsChecked == true ? " [x]" : " [ ]"));
                else if (e is Button)
                    s.WriteLine("  button " + (e.Name ?? Text(e)));
                else if (e is TextBlock && Text(e).Length > 0)
                    s.WriteLine("  text " + Text(e));
                else if (e is Slider)
                    s.WriteLine("  slider " + (e as Slider).Value);
                else if (e is Chart)
                    foreach (DataSeries series in (e as Chart).Series)
                        s.WriteLine("  chart " + series.RenderAs + ": " + string.Join("; ", series.DataPoints.Select(p => p.AxisXLabel + "=" + p.YValue)));
                else if (e is Map)
                    WriteMap(s, e as Map);
            }
            var bar = Page.ApplicationBar;
            if (bar != null && bar.IsVisible)
                s.WriteLine("  appbar " + string.Join(" ", bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>()).Select(i => "[" + i.Text + (i.IsEnabled ? "" : ", disabled") + "]")));
            return s.ToString();
        }

        private static void WriteMap(StringWriter s, Map map)
        {
            var centre = new WebMercator().ToGeographic(map.Extent.GetCenter()) as MapPoint;
            s.WriteLine(string.Format("  map centre {0:0.0000},{1:0.0000} resolution {2:0.0000}", centre.X, centre.Y, map.Resolution));
            foreach (Layer layer in map.Layers)
            {
                s.WriteLine(string.Format("  layer {0} {1} visible={2} opacity={3:0.##}", layer.ID ?? "", layer.GetType().Name, layer.Visible, layer.Opacity));
                foreach (Graphic g in (layer as GraphicsLayer)?.Graphics ?? new GraphicCollection())
                    s.WriteLine("    " + (g.Attributes.ContainsKey("Name") ? g.Attributes["Name"] + " " : "") + g.Geometry.GetType().Name + " " + Describe(g.Symbol) + (g.Selected ? " selected" : ""));
            }
        }

        private static string Describe(Symbol symbol)
        {
            if (symbol is SimpleMarkerSymbol)
                return "marker " + (symbol as SimpleMarkerSymbol).Style + " size " + (symbol as SimpleMarkerSymbol).Size + " " + (symbol as SimpleMarkerSymbol).Color;
            if (symbol is PictureMarkerSymbol)
                return "picture size " + (symbol as PictureMarkerSymbol).Width;
            if (symbol is TextSymbol)
                return "text " + (symbol as TextSymbol).Text;
            return symbol == null ? "no symbol" : symbol.GetType().Name;
        }
    }
}
