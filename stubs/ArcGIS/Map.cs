// Replacement of part of the ArcGIS client API for Windows Phone: the map with a 480x800 pixel viewport, its
// layers and the drawing tool (ESRI.ArcGIS.Client). Nothing is drawn; touches come from the host input methods.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;

namespace ESRI.ArcGIS.Client
{
    public enum GestureType { Tap, DoubleTap, Hold }

    public enum DrawMode { None, Polyline, Polygon, Freehand }

    public class ExtentEventArgs : EventArgs
    {
        public Envelope OldExtent { get; internal set; }
        public Envelope NewExtent { get; internal set; }
    }

    /// <summary>The map's layers, bottom first; adding a layer starts it (a FeatureLayer loads its features).</summary>
    public class LayerCollection : ObservableCollection<Layer>
    {
        /// <summary>The layer with this ID, or null.</summary>
        public Layer this[string id]
        {
            get { return this.FirstOrDefault(l => l.ID == id); }
        }

        protected override void InsertItem(int index, Layer item)
        {
            base.InsertItem(index, item);
            item.OnAdded();
        }
    }

    public class Map : Control
    {
        private const double ViewWidth = 480, ViewHeight = 800;
        internal readonly List<Draw> Draws = new List<Draw>();
        private Envelope _extent;

        public LayerCollection Layers { get; } = new LayerCollection();
        public SpatialReference SpatialReference { get; } = new SpatialReference(102100);

        /// <summary>Map units per pixel.</summary>
        public double Resolution { get; private set; }

        public event EventHandler<ExtentEventArgs> ExtentChanged;
        public event EventHandler<MapGestureEventArgs> MapGesture;

        /// <summary>The area the viewport shows. Setting it fits the envelope in the viewport, centred on it.</summary>
        public Envelope Extent
        {
            get { return _extent; }
            set
            {
                if (value != null)
                    ZoomTo(value);
            }
        }

        /// <summary>Fits the geometry's extent in the viewport; a point only pans.</summary>
        public void ZoomTo(Geometry.Geometry geometry)
        {
            Envelope e = geometry.Extent;
            double resolution = Math.Max(e.Width / ViewWidth, e.Height / ViewHeight);
            Show(e.GetCenter(), resolution > 0 ? resolution : Resolution);
        }

        public void PanTo(Geometry.Geometry geometry)
        {
            Show(geometry.Extent.GetCenter(), Resolution);
        }

        /// <summary>Divides the resolution by the factor about the centre: 2 zooms in, 0.5 zooms out.</summary>
        public void Zoom(double factor)
        {
            if (_extent != null)
                Show(_extent.GetCenter(), Resolution / factor);
        }

        /// <summary>Changes the resolution keeping the given point at the same place on the screen.</summary>
        public void ZoomToResolution(double resolution, MapPoint point)
        {
            if (_extent == null)
            {
                Show(point, resolution);
                return;
            }
            MapPoint c = _extent.GetCenter();
            double k = resolution / Resolution;
            Show(new MapPoint(point.X + (c.X - point.X) * k, point.Y + (c.Y - point.Y) * k), resolution);
        }

        private void Show(MapPoint center, double resolution)
        {
            Envelope old = _extent;
            Resolution = resolution;
            double dx = ViewWidth / 2 * resolution, dy = ViewHeight / 2 * resolution;
            _extent = new Envelope(center.X - dx, center.Y - dy, center.X + dx, center.Y + dy) { SpatialReference = SpatialReference };
            ExtentChanged?.Invoke(this, new ExtentEventArgs { OldExtent = old, NewExtent = _extent });
        }

        /// <summary>Host input: a finger on a graphic. The layer's MouseLeftButtonDown is raised, then the map's
        /// Tap gesture at the graphic.</summary>
        public void TapGraphic(GraphicsLayer layer, Graphic graphic)
        {
            layer.RaiseMouseLeftButtonDown(graphic);
            TapMap(graphic.Geometry.Extent.GetCenter());
        }

        /// <summary>Host input: a finger tapping the map at a point (map coordinates).</summary>
        public void TapMap(MapPoint point)
        {
            MapGesture?.Invoke(this, new MapGestureEventArgs { Gesture = GestureType.Tap, MapPoint = point });
        }

        /// <summary>Host input: a finger stroke through the points (map coordinates); each enabled Draw of this
        /// map completes a geometry from it.</summary>
        public void Stroke(IList<MapPoint> points)
        {
            foreach (Draw draw in Draws.Where(d => d.IsEnabled).ToList())
                draw.Complete(points);
        }

        public class MapGestureEventArgs : EventArgs
        {
            public GestureType Gesture { get; internal set; }
            public MapPoint MapPoint { get; internal set; }
        }
    }

    public class DrawEventArgs : EventArgs
    {
        public Geometry.Geometry Geometry { get; internal set; }
    }

    /// <summary>While enabled, turns a stroke on its map into a geometry: a Polyline, or in Polygon mode a
    /// closed Polygon.</summary>
    public class Draw
    {
        private readonly Map _map;

        public Draw(Map map)
        {
            _map = map;
            map.Draws.Add(this);
        }

        public DrawMode DrawMode { get; set; }
        public Symbol LineSymbol { get; set; }
        public Symbol FillSymbol { get; set; }
        public bool IsEnabled { get; set; }
        public event EventHandler<DrawEventArgs> DrawComplete;

        internal void Complete(IList<MapPoint> points)
        {
            if (DrawMode == DrawMode.None || points.Count == 0)
                return;
            SpatialReference sr = _map.SpatialReference;
            var copy = new PointCollection(points.Select(p => new MapPoint(p.X, p.Y, sr)));
            Geometry.Geometry geometry;
            if (DrawMode == DrawMode.Polygon)
            {
                copy.Add(new MapPoint(copy[0].X, copy[0].Y, sr));
                geometry = new Polygon { SpatialReference = sr, Rings = { copy } };
            }
            else
                geometry = new Polyline { SpatialReference = sr, Paths = { copy } };
            DrawComplete?.Invoke(this, new DrawEventArgs { Geometry = geometry });
        }
    }
}
