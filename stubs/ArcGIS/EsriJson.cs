// Replacement of part of the ArcGIS client API for Windows Phone: the REST requests and the ESRI JSON of
// geometries and feature sets, read and written in one place.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
    internal static class EsriJson
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>GETs the URL (form null) or POSTs the form and returns the JSON reply, always in a later piece
        /// of the UI thread's work, as the phone's network replies come. An error reply or an HTTP failure throws,
        /// with the server's message when it gave one.</summary>
        public static async Task<JsonNode> Request(string url, IDictionary<string, string> form, CancellationToken token)
        {
            await Task.Yield();
            HttpResponseMessage response = form == null
                ? await Http.GetAsync(url, token)
                : await Http.PostAsync(url, new FormUrlEncodedContent(form), token);
            string text = await response.Content.ReadAsStringAsync(token);
            JsonNode reply = null;
            try
            {
                reply = JsonNode.Parse(text);
            }
            catch (JsonException)
            {
            }
            JsonNode error = (reply as JsonObject)?["error"];
            if (error != null)
                throw new InvalidOperationException((string)error["message"] ?? error.ToJsonString());
            response.EnsureSuccessStatusCode();
            return reply ?? throw new InvalidOperationException("The reply is not JSON");
        }

        public static GeometryType TypeOf(Geometry.Geometry geometry)
        {
            return geometry is MapPoint ? GeometryType.Point : Enum.Parse<GeometryType>(geometry.GetType().Name);
        }

        /// <summary>The REST name of the type, e.g. esriGeometryPolygon.</summary>
        public static string TypeName(GeometryType type)
        {
            return "esriGeometry" + type;
        }

        public static JsonObject Write(Geometry.Geometry geometry, bool withSpatialReference)
        {
            JsonObject o = geometry switch
            {
                MapPoint p => new JsonObject { ["x"] = p.X, ["y"] = p.Y },
                Envelope e => new JsonObject { ["xmin"] = e.XMin, ["ymin"] = e.YMin, ["xmax"] = e.XMax, ["ymax"] = e.YMax },
                Polygon p => new JsonObject { ["rings"] = Write(p.Rings) },
                Polyline p => new JsonObject { ["paths"] = Write(p.Paths) },
                _ => throw new NotSupportedException("No ESRI JSON for " + geometry)
            };
            if (withSpatialReference && geometry.SpatialReference != null)
                o["spatialReference"] = new JsonObject { ["wkid"] = geometry.SpatialReference.WKID };
            return o;
        }

        private static JsonArray Write(IEnumerable<PointCollection> parts)
        {
            return new JsonArray(parts.Select(part => new JsonArray(part.Select(p => new JsonArray(p.X, p.Y)).ToArray())).ToArray());
        }

        /// <summary>{"geometryType":..,"spatialReference":{"wkid":..},"features":[{"geometry":..,"attributes":..}]}.</summary>
        public static string WriteFeatureSet(FeatureSet set)
        {
            Graphic first = set.Features.FirstOrDefault(g => g.Geometry != null);
            SpatialReference sr = set.SpatialReference ?? first?.Geometry.SpatialReference;
            var o = new JsonObject { ["geometryType"] = TypeName(first == null ? set.GeometryType : TypeOf(first.Geometry)) };
            if (sr != null)
                o["spatialReference"] = new JsonObject { ["wkid"] = sr.WKID };
            var features = new JsonArray();
            foreach (Graphic g in set.Features)
            {
                var attributes = new JsonObject();
                foreach (KeyValuePair<string, object> a in g.Attributes)
                    attributes[a.Key] = a.Value == null || a.Value is IConvertible ? JsonSerializer.SerializeToNode(a.Value) : a.Value.ToString();
                var feature = new JsonObject { ["attributes"] = attributes };
                if (g.Geometry != null)
                    feature["geometry"] = Write(g.Geometry, false);
                features.Add(feature);
            }
            o["features"] = features;
            return o.ToJsonString();
        }

        public static SpatialReference ReadSpatialReference(JsonNode node, SpatialReference fallback)
        {
            int? wkid = (int?)node?["spatialReference"]?["wkid"];
            return wkid.HasValue ? new SpatialReference(wkid.Value) : fallback;
        }

        /// <summary>A point, envelope, polygon or polyline in its own spatial reference or else the fallback; null
        /// for anything else.</summary>
        public static Geometry.Geometry ReadGeometry(JsonNode node, SpatialReference fallback)
        {
            var o = node as JsonObject;
            SpatialReference sr = ReadSpatialReference(o, fallback);
            if (o?["x"] != null)
                return new MapPoint((double)o["x"], (double)o["y"], sr);
            if (o?["xmin"] != null)
                return new Envelope((double)o["xmin"], (double)o["ymin"], (double)o["xmax"], (double)o["ymax"]) { SpatialReference = sr };
            if (o?["rings"] != null)
                return new Polygon { SpatialReference = sr, Rings = ReadParts(o["rings"], sr) };
            if (o?["paths"] != null)
                return new Polyline { SpatialReference = sr, Paths = ReadParts(o["paths"], sr) };
            // ESRI JSON also defines multipoints, which carry a "points" array; this stub does not
            // read them, so a multipoint comes out as null, as any other unknown shape does.
            return null;
        }

        private static ObservableCollection<PointCollection> ReadParts(JsonNode parts, SpatialReference sr)
        {
            return new ObservableCollection<PointCollection>(parts.AsArray().Select(part =>
                new PointCollection(part.AsArray().Select(p => new MapPoint((double)p[0], (double)p[1], sr)))));
        }

        /// <summary>A feature set; attributes are read as double, string, bool or null.</summary>
        public static FeatureSet ReadFeatureSet(JsonNode node, SpatialReference fallback)
        {
            var set = new FeatureSet { SpatialReference = ReadSpatialReference(node, fallback) };
            GeometryType type;
            if (Enum.TryParse(((string)node["geometryType"])?.Replace("esriGeometry", ""), out type))
                set.GeometryType = type;
            foreach (JsonNode f in node["features"]?.AsArray() ?? new JsonArray())
            {
                var g = new Graphic { Geometry = ReadGeometry(f["geometry"], set.SpatialReference) };
                foreach (KeyValuePair<string, JsonNode> a in f["attributes"]?.AsObject() ?? new JsonObject())
                    g.Attributes[a.Key] = ReadValue(a.Value);
                set.Features.Add(g);
            }
            return set;
        }

        private static object ReadValue(JsonNode v)
        {
            switch (v?.GetValueKind())
            {
                case null:
                    return null;
                case JsonValueKind.Number:
                    return (double)v;
                case JsonValueKind.String:
                    return (string)v;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return (bool)v;
                default:
                    return v.ToJsonString();
            }
        }
    }
}
