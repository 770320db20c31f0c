// Replacement of part of the ArcGIS client API for Windows Phone: the REST tasks (ESRI.ArcGIS.Client.Tasks).
// Requests are posted as forms; completions and Failed come on the UI thread, where the awaited reply resumes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
    public enum GeometryType { Point, MultiPoint, Polyline, Polygon, Envelope }

    public enum SpatialRelationship { esriSpatialRelIntersects, esriSpatialRelContains, esriSpatialRelWithin }

    public enum LinearUnit { Meter = 9001, Kilometer = 9036 }

    /// <summary>Field names; Parse splits on commas, so XAML can give OutFields="*".</summary>
    public class OutFields : List<string>
    {
        public static OutFields Parse(string text)
        {
            var fields = new OutFields();
            fields.AddRange(text.Split(',').Select(f => f.Trim()));
            return fields;
        }
    }

    public class FeatureSet
    {
        public FeatureSet() : this(new Graphic[0])
        {
        }

        public FeatureSet(IEnumerable<Graphic> graphics)
        {
            Features = new List<Graphic>(graphics);
            Geometry.Geometry first = Features.Select(g => g.Geometry).FirstOrDefault(g => g != null);
            if (first != null)
            {
                GeometryType = EsriJson.TypeOf(first);
                SpatialReference = first.SpatialReference;
            }
        }

        /// <summary>Always a List&lt;Graphic&gt;.</summary>
        public IList<Graphic> Features { get; private set; }
        public GeometryType GeometryType { get; set; }
        public SpatialReference SpatialReference { get; set; }
    }

    public class TaskFailedEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
        /// <summary>
        /// Nothing in this stub sets UserState, so it stays null, whereas the ArcGIS API hands back
        /// here the user state passed to the call that failed.
        /// </summary>
        public object UserState { get; internal set; }
    }

    public abstract class TaskBase
    {
        private CancellationTokenSource _cancel = new CancellationTokenSource();

        internal TaskBase(string url)
        {
            Url = url;
        }

        public string Url { get; set; }
        public event EventHandler<TaskFailedEventArgs> Failed;

        /// <summary>Drops the pending requests silently: neither a completion nor Failed follows.</summary>
        public void CancelAsync()
        {
            _cancel.Cancel();
            _cancel = new CancellationTokenSource();
        }

        /// <summary>Posts the form with f=json to Url + path and reads the reply; null when cancelled, or when
        /// it failed, after raising Failed.</summary>
        internal async Task<T> Send<T>(string path, Dictionary<string, string> form, Func<JsonNode, T> read) where T : class
        {
            CancellationToken token = _cancel.Token;
            form["f"] = "json";
            try
            {
                T result = read(await EsriJson.Request(Url + path, form, token));
                return token.IsCancellationRequested ? null : result;
            }
            catch (Exception e)
            {
                if (!token.IsCancellationRequested)
                    Failed?.Invoke(this, new TaskFailedEventArgs { Error = e });
                return null;
            }
        }
    }

    public class Query
    {
        public Geometry.Geometry Geometry { get; set; }
        public OutFields OutFields { get; set; } = new OutFields();
        public SpatialRelationship SpatialRelationship { get; set; }
        public string Where { get; set; } = "1=1";
    }

    public class QueryEventArgs : EventArgs
    {
        public FeatureSet FeatureSet { get; internal set; }
    }

    public class QueryTask : TaskBase
    {
        public QueryTask(string url) : base(url)
        {
        }

        public event EventHandler<QueryEventArgs> ExecuteCompleted;

        /// <summary>
        /// Only geometry, where, spatial relation and out fields are sent, and geometry is always
        /// asked for; the ArcGIS API's Query also carries an output spatial reference, a text
        /// search and a return-geometry choice, which this stub's Query lacks.
        /// </summary>
        public async void ExecuteAsync(Query query)
        {
            var form = new Dictionary<string, string>
            {
                ["spatialRel"] = query.SpatialRelationship.ToString(),
                ["where"] = query.Where ?? "1=1",
                ["outFields"] = string.Join(",", query.OutFields),
                ["returnGeometry"] = "true"
            };
            if (query.Geometry != null)
            {
                form["geometry"] = EsriJson.Write(query.Geometry, true).ToJsonString();
                form["geometryType"] = EsriJson.TypeName(EsriJson.TypeOf(query.Geometry));
                if (query.Geometry.SpatialReference != null)
                    form["inSR"] = query.Geometry.SpatialReference.WKID.ToString(CultureInfo.InvariantCulture);
            }
            FeatureSet set = await Send("/query", form, reply => EsriJson.ReadFeatureSet(reply, null));
            if (set != null)
                ExecuteCompleted?.Invoke(this, new QueryEventArgs { FeatureSet = set });
        }
    }

    public abstract class GPParameter
    {
        protected GPParameter(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        internal abstract string FormValue();
    }

    public class GPFeatureRecordSetLayer : GPParameter
    {
        public GPFeatureRecordSetLayer(string name, FeatureSet featureSet) : base(name)
        {
            FeatureSet = featureSet;
        }

        /// <summary>A feature set of one feature with this geometry.</summary>
        public GPFeatureRecordSetLayer(string name, Geometry.Geometry geometry) : this(name, new FeatureSet(new[] { new Graphic { Geometry = geometry } }))
        {
        }

        public FeatureSet FeatureSet { get; set; }

        internal override string FormValue()
        {
            return EsriJson.WriteFeatureSet(FeatureSet);
        }
    }

    public class GPRecordSet : GPParameter
    {
        public GPRecordSet(string name, FeatureSet featureSet) : base(name)
        {
            FeatureSet = featureSet;
        }

        public FeatureSet FeatureSet { get; set; }

        internal override string FormValue()
        {
            return EsriJson.WriteFeatureSet(FeatureSet);
        }
    }

    public class GPString : GPParameter
    {
        public GPString(string name, string value) : base(name)
        {
            Value = value;
        }

        public string Value { get; set; }

        internal override string FormValue()
        {
            return Value;
        }
    }

    public class GPExecuteResults
    {
        public List<GPParameter> OutParameters { get; } = new List<GPParameter>();
    }

    public class GPExecuteCompleteEventArgs : EventArgs
    {
        public GPExecuteResults Results { get; internal set; }
    }

    public class Geoprocessor : TaskBase
    {
        public Geoprocessor(string url) : base(url)
        {
        }

        public event EventHandler<GPExecuteCompleteEventArgs> ExecuteCompleted;

        /// <summary>Runs the task at Url + "/execute"; GPFeatureRecordSetLayer and GPRecordSet results are read,
        /// others are left out.</summary>
        public async void ExecuteAsync(List<GPParameter> parameters)
        {
            var form = parameters.ToDictionary(p => p.Name, p => p.FormValue());
            GPExecuteResults results = await Send("/execute", form, reply =>
            {
                var read = new GPExecuteResults();
                foreach (JsonNode r in reply["results"].AsArray())
                {
                    string type = (string)r["dataType"], name = (string)r["paramName"];
                    if (type == "GPFeatureRecordSetLayer")
                        read.OutParameters.Add(new GPFeatureRecordSetLayer(name, EsriJson.ReadFeatureSet(r["value"], null)));
                    else if (type == "GPRecordSet")
                        read.OutParameters.Add(new GPRecordSet(name, EsriJson.ReadFeatureSet(r["value"], null)));
                }
                return read;
            });
            if (results != null)
                ExecuteCompleted?.Invoke(this, new GPExecuteCompleteEventArgs { Results = results });
        }
    }

    public class BufferParameters
    {
        public List<Graphic> Features { get; } = new List<Graphic>();
        public List<double> Distances { get; } = new List<double>();
        public LinearUnit? Unit { get; set; }
        public SpatialReference BufferSpatialReference { get; set; }
        public SpatialReference OutSpatialReference { get; set; }
        public bool UnionResults { get; set; }
    }

    public class GraphicsEventArgs : EventArgs
    {
        public IList<Graphic> Results { get; internal set; }
    }

    public class GeometryService : TaskBase
    {
        public GeometryService(string url) : base(url)
        {
        }

        public event EventHandler<GraphicsEventArgs> BufferCompleted;

        /// <summary>Buffers the features' geometries at Url + "/buffer"; results are in OutSpatialReference, else
        /// in the input's.</summary>
        public async void BufferAsync(BufferParameters parameters)
        {
            Geometry.Geometry first = parameters.Features[0].Geometry;
            SpatialReference inSR = first.SpatialReference ?? parameters.BufferSpatialReference;
            SpatialReference outSR = parameters.OutSpatialReference ?? inSR;
            var geometries = new JsonObject
            {
                ["geometryType"] = EsriJson.TypeName(EsriJson.TypeOf(first)),
                ["geometries"] = new JsonArray(parameters.Features.Select(g => EsriJson.Write(g.Geometry, false)).ToArray())
            };
            var form = new Dictionary<string, string>
            {
                ["geometries"] = geometries.ToJsonString(),
                ["inSR"] = inSR?.WKID.ToString(CultureInfo.InvariantCulture),
                ["outSR"] = parameters.OutSpatialReference?.WKID.ToString(CultureInfo.InvariantCulture),
                ["bufferSR"] = parameters.BufferSpatialReference?.WKID.ToString(CultureInfo.InvariantCulture),
                ["distances"] = string.Join(",", parameters.Distances.Select(d => d.ToString(CultureInfo.InvariantCulture))),
                ["unit"] = parameters.Unit.HasValue ? ((int)parameters.Unit.Value).ToString(CultureInfo.InvariantCulture) : null,
                ["unionResults"] = parameters.UnionResults ? "true" : "false"
            };
            foreach (string unset in form.Where(kv => kv.Value == null).Select(kv => kv.Key).ToList())
                form.Remove(unset);
            List<Graphic> results = await Send("/buffer", form, reply => reply["geometries"].AsArray()
                .Select(g => new Graphic { Geometry = EsriJson.ReadGeometry(g, outSR) }).ToList());
            if (results != null)
                BufferCompleted?.Invoke(this, new GraphicsEventArgs { Results = results });
        }
    }
}
