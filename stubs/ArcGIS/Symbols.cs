// Replacement of part of the ArcGIS client API for Windows Phone: symbols (ESRI.ArcGIS.Client.Symbols),
// plain holders of how a graphic would be drawn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ESRI.ArcGIS.Client.Symbols
{
    public enum SimpleMarkerStyle { Circle, Square, Diamond, Triangle, Cross, X }

    /// <summary>
    /// Properties here are plain CLR properties and draw nothing, whereas the ArcGIS API backs
    /// symbol properties with dependency properties and renders graphics through the control
    /// template.
    /// </summary>
    public class Symbol : DependencyObject
    {
        public ControlTemplate ControlTemplate { get; set; }
    }

    public class MarkerSymbol : Symbol
    {
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
    }

    public class SimpleMarkerSymbol : MarkerSymbol
    {
        public Brush Color { get; set; }
        public double Size { get; set; } = 5;
        public SimpleMarkerStyle Style { get; set; }
    }

    public class PictureMarkerSymbol : MarkerSymbol
    {
        public ImageSource Source { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class TextSymbol : MarkerSymbol
    {
        public string Text { get; set; }
        public Brush Foreground { get; set; }
        public double FontSize { get; set; }
    }

    public class SimpleLineSymbol : Symbol
    {
        public Brush Color { get; set; }
        public double Width { get; set; } = 1;

        public SimpleLineSymbol()
        {
        }

        public SimpleLineSymbol(Color color, double width)
        {
            Color = new SolidColorBrush(color);
            Width = width;
        }
    }

    public class SimpleFillSymbol : Symbol
    {
        public Brush Fill { get; set; }
        public Brush BorderBrush { get; set; }
        public double BorderThickness { get; set; } = 1;
    }
}
