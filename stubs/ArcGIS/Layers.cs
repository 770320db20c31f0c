// Replacement of part of the ArcGIS client API for Windows Phone: layers and graphics (ESRI.ArcGIS.Client,
// ESRI.ArcGIS.Client.Bing). Base maps are plain holders; a FeatureLayer loads its features from the server.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client
{
    public interface IRenderer
    {
    }

    public class Layer : DependencyObject
    {
        public string ID { get; set; }
        public bool Visible { get; set; } = true;
        public double Opacity { get; set; } = 1;

        public event EventHandler InitializationFailed;

        /// <summary>Called when the layer is added to a map's Layers.</summary>
        internal virtual void OnAdded()
        {
        }

        internal void Fail()
        {
            InitializationFailed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Graphic
    {
        public IDictionary<string, object> Attributes { get; } = new Dictionary<string, object>();
        public Geometry.Geometry Geometry { get; set; }
        public Symbol Symbol { get; set; }
        public bool Selected { get; set; }

        public void Select()
        {
            Selected = true;
        }

        public void UnSelect()
        {
            Selected = false;
        }
    }

    public class GraphicCollection : ObservableCollection<Graphic>
    {
        public GraphicCollection()
        {
        }

        public GraphicCollection(IEnumerable<Graphic> graphics) : base(graphics)
        {
        }
    }

    public class GraphicMouseButtonEventArgs : System.Windows.Input.MouseButtonEventArgs
    {
        public Graphic Graphic { get; internal set; }
    }

    public class GraphicsLayer : Layer
    {
        public delegate void MouseButtonEventHandler(object sender, GraphicMouseButtonEventArgs e);

        public GraphicCollection Graphics { get; set; } = new GraphicCollection();
        public IRenderer Renderer { get; set; }
        public event MouseButtonEventHandler MouseLeftButtonDown;

        public IEnumerable<Graphic> SelectedGraphics
        {
            get { return Graphics.Where(g => g.Selected); }
        }

        public void ClearGraphics()
        {
            Graphics.Clear();
        }

        internal void RaiseMouseLeftButtonDown(Graphic graphic)
        {
            MouseLeftButtonDown?.Invoke(this, new GraphicMouseButtonEventArgs { Graphic = graphic });
        }
    }

    /// <summary>The features of a map service layer. On its first addition to a map it queries them all
    /// (Url + "/query", in Web Mercator), fills Graphics with FeatureSymbol and raises UpdateCompleted; on an
    /// error it raises InitializationFailed instead.</summary>
    public class FeatureLayer : GraphicsLayer
    {
        private bool _started;

        public string Url { get; set; }
        public OutFields OutFields { get; set; } = new OutFields();
        public Symbol FeatureSymbol { get; set; }
        public event EventHandler UpdateCompleted;

        internal override async void OnAdded()
        {
            if (_started)
                return;
            _started = true;
            FeatureSet features;
            try
            {
                string fields = OutFields.Count > 0 ? string.Join(",", OutFields) : "*";
                string url = Url + "/query?where=1%3D1&outFields=" + Uri.EscapeDataString(fields) + "&outSR=102100&returnGeometry=true&f=json";
                features = EsriJson.ReadFeatureSet(await EsriJson.Request(url, null, CancellationToken.None), null);
            }
            catch (Exception)
            {
                Fail();
                return;
            }
            foreach (Graphic g in features.Features)
            {
                g.Symbol = FeatureSymbol;
                Graphics.Add(g);
            }
            UpdateCompleted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Shows UI elements on the map, each placed at the envelope given by SetEnvelope.</summary>
    public class ElementLayer : Layer
    {
        private static readonly ConditionalWeakTable<UIElement, Envelope> Envelopes = new ConditionalWeakTable<UIElement, Envelope>();

        public ElementLayer()
        {
            Children = new ElementCollection<UIElement>(this);
        }

        public ElementCollection<UIElement> Children { get; private set; }

        public static void SetEnvelope(UIElement element, Envelope envelope)
        {
            Envelopes.AddOrUpdate(element, envelope);
        }
    }

    public class ArcGISTiledMapServiceLayer : Layer
    {
    }
}

namespace ESRI.ArcGIS.Client.Bing
{
    public class TileLayer : Layer
    {
    }
}
