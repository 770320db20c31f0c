// Replacement of part of the ArcGIS client API for Windows Phone: geometries (ESRI.ArcGIS.Client.Geometry)
// and the Web Mercator projection (ESRI.ArcGIS.Client.Projection).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Geometry
{
    public class SpatialReference
    {
        public int WKID { get; set; }

        public SpatialReference(int wkid)
        {
            WKID = wkid;
        }
    }

    /// <summary>
    /// Geometries here raise no property change notices, whereas the ArcGIS API's Geometry
    /// implements INotifyPropertyChanged.
    /// </summary>
    public abstract class Geometry
    {
        public SpatialReference SpatialReference { get; set; }

        /// <summary>The smallest envelope holding the geometry; a new one on each read.</summary>
        public abstract Envelope Extent { get; }
    }

    public class MapPoint : Geometry
    {
        public double X { get; set; }
        public double Y { get; set; }

        public MapPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public MapPoint(double x, double y, SpatialReference spatialReference) : this(x, y)
        {
            SpatialReference = spatialReference;
        }

        public override Envelope Extent
        {
            get { return new Envelope(X, Y, X, Y) { SpatialReference = SpatialReference }; }
        }
    }

    public class Envelope : Geometry
    {
        public double XMin { get; set; }
        public double YMin { get; set; }
        public double XMax { get; set; }
        public double YMax { get; set; }

        public Envelope(double xmin, double ymin, double xmax, double ymax)
        {
            XMin = Math.Min(xmin, xmax);
            YMin = Math.Min(ymin, ymax);
            XMax = Math.Max(xmin, xmax);
            YMax = Math.Max(ymin, ymax);
        }

        public Envelope(MapPoint p1, MapPoint p2) : this(p1.X, p1.Y, p2.X, p2.Y)
        {
            SpatialReference = p1.SpatialReference;
        }

        public double Width { get { return XMax - XMin; } }
        public double Height { get { return YMax - YMin; } }

        public override Envelope Extent
        {
            get { return new Envelope(XMin, YMin, XMax, YMax) { SpatialReference = SpatialReference }; }
        }

        public MapPoint GetCenter()
        {
            return new MapPoint((XMin + XMax) / 2, (YMin + YMax) / 2, SpatialReference);
        }

        /// <summary>Reads "xmin,ymin,xmax,ymax" (invariant culture), as XAML gives it.</summary>
        public static Envelope Parse(string text)
        {
            double[] v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Envelope(v[0], v[1], v[2], v[3]);
        }

        /// <summary>The bounds of the points, or null when there are none.</summary>
        internal static Envelope Around(IEnumerable<MapPoint> points, SpatialReference spatialReference)
        {
            List<MapPoint> all = points.ToList();
            if (all.Count == 0)
                return null;
            return new Envelope(all.Min(p => p.X), all.Min(p => p.Y), all.Max(p => p.X), all.Max(p => p.Y)) { SpatialReference = spatialReference };
        }
    }

    public class PointCollection : ObservableCollection<MapPoint>
    {
        public PointCollection()
        {
        }

        public PointCollection(IEnumerable<MapPoint> points) : base(points)
        {
        }
    }

    public class Polygon : Geometry
    {
        public ObservableCollection<PointCollection> Rings { get; set; } = new ObservableCollection<PointCollection>();

        public override Envelope Extent
        {
            get { return Envelope.Around(Rings.SelectMany(r => r), SpatialReference); }
        }
    }

    public class Polyline : Geometry
    {
        public ObservableCollection<PointCollection> Paths { get; set; } = new ObservableCollection<PointCollection>();

        public override Envelope Extent
        {
            get { return Envelope.Around(Paths.SelectMany(p => p), SpatialReference); }
        }
    }
}

namespace ESRI.ArcGIS.Client.Projection
{
    /// <summary>Spherical Web Mercator (wkid 102100) to and from geographic coordinates (wkid 4326). Each call
    /// returns a new geometry; the input is left as it was.</summary>
    public class WebMercator
    {
        private const double R = 6378137;

        public Geometry.Geometry ToGeographic(Geometry.Geometry geometry)
        {
            return Project(geometry, 4326, p => new MapPoint(p.X / R * 180 / Math.PI, (2 * Math.Atan(Math.Exp(p.Y / R)) - Math.PI / 2) * 180 / Math.PI));
        }

        public Geometry.Geometry FromGeographic(Geometry.Geometry geometry)
        {
            return Project(geometry, 102100, p => new MapPoint(R * p.X * Math.PI / 180, R * Math.Log(Math.Tan(Math.PI / 4 + p.Y * Math.PI / 360))));
        }

        private static Geometry.Geometry Project(Geometry.Geometry geometry, int wkid, Func<MapPoint, MapPoint> f)
        {
            var sr = new SpatialReference(wkid);
            Func<MapPoint, MapPoint> point = p =>
            {
                MapPoint q = f(p);
                q.SpatialReference = sr;
                return q;
            };
            Func<PointCollection, PointCollection> part = c => new PointCollection(c.Select(point));
            if (geometry is MapPoint)
                return point(geometry as MapPoint);
            if (geometry is Envelope)
            {
                var e = geometry as Envelope;
                return new Envelope(point(new MapPoint(e.XMin, e.YMin)), point(new MapPoint(e.XMax, e.YMax)));
            }
            if (geometry is Polygon)
                return new Polygon { SpatialReference = sr, Rings = new ObservableCollection<PointCollection>((geometry as Polygon).Rings.Select(part)) };
            if (geometry is Polyline)
                return new Polyline { SpatialReference = sr, Paths = new ObservableCollection<PointCollection>((geometry as Polyline).Paths.Select(part)) };
            throw new NotSupportedException("Cannot project " + geometry);
        }
    }
}
