// Replacement of the ArcGIS Server that the app calls (store layer, drive-time, population and
// geometry services), on http://localhost:8399 unless --urls is given.
// No road network is served: the drive-time reach is a circle at an average speed of 30 km/h,
// so 20 min = 10 km and 40 min = 20 km.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using Query = System.Collections.Generic.Dictionary<string, string>;

const double R = 6378137, Kmh = 30;
var ci = CultureInfo.InvariantCulture;
var gf = new GeometryFactory();
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var data = Path.Combine(AppContext.BaseDirectory, "Data");
var stores = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "stores.json"))).AsArray();
var people = File.ReadAllLines(Path.Combine(data, "population.csv")).Skip(1).Where(l => l.Trim() != "")
    .Select(l => l.Split(',')).Select(a => (P: gf.CreatePoint(new Coordinate(Num(a[0]), Num(a[1]))), N: Num(a[2]))).ToList();

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ApplicationName = typeof(Bad).Assembly.GetName().Name,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Logging.ClearProviders();
if (!args.Any(a => a.StartsWith("--urls")))
{
    builder.WebHost.UseUrls("http://localhost:8399");
}
var app = builder.Build();

Map("Business/MapServer/0/query", p =>
{
    // Only the where clause 1=1 is accepted, with spaces ignored, and anything else gets an error
    // reply, whereas ArcGIS Server evaluates SQL where clauses against the layer's fields.
    if ((Opt(p, "where") ?? "1=1").Replace(" ", "") != "1=1")
    {
        throw new Bad("Unsupported where clause (only 1=1)");
    }
    var rel = Opt(p, "spatialRel") ?? "esriSpatialRelIntersects";
    var type = Opt(p, "geometryType") ?? "esriGeometryEnvelope";
    // Only esriSpatialRelIntersects is honoured here, while ArcGIS Server also answers other
    // spatial relations such as contains and within.
    if (rel != "esriSpatialRelIntersects" || !new[] { "Polygon", "Envelope", "Point", "Polyline" }.Contains(type.Replace("esriGeometry", "")))
    {
        throw new Bad($"Unsupported spatialRel or geometryType '{rel}', '{type}'");
    }
    var inSr = Sr(Opt(p, "inSR"), 4326);
    var outSr = Sr(Opt(p, "outSR"), 4326);
    var gs = Opt(p, "geometry");
    var filter = gs == null ? null : Geo(JsonNode.Parse(gs), inSr, 4326);
    var fields = (Opt(p, "outFields") ?? "*").Split(',', StringSplitOptions.TrimEntries);
    var all = fields.Contains("*");
    var features = new JsonArray();
    foreach (var s in stores)
    {
        var pt = gf.CreatePoint(new Coordinate(Num(s["x"]), Num(s["y"])));
        if (filter != null && !filter.Intersects(pt))
        {
            continue;
        }
        var a = new JsonObject();
        foreach (var k in new[] { "OBJECTID", "Name", "Captain", "Tel", "pop" })
        {
            a[k] = s[k].DeepClone();
        }
        var sales = s["sales"].AsArray();
        for (var d = 0; d < sales.Count; d++)
        {
            a[$"D11{d + 1:00}"] = sales[d].DeepClone();
        }
        foreach (var k in a.Select(kv => kv.Key).Where(k => !all && !fields.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            a.Remove(k);
        }
        var f = new JsonObject { ["attributes"] = a };
        if (Opt(p, "returnGeometry")?.ToLowerInvariant() != "false")
        {
            f["geometry"] = Esri(Project(pt, 4326, outSr));
        }
        features.Add(f);
    }
    // The reply carries no fields list and no display field name, both of which an ArcGIS Server
    // query reply includes.
    return new JsonObject { ["geometryType"] = "esriGeometryPoint", ["spatialReference"] = Wkid(outSr), ["features"] = features };
});

Map("DriveTime/GPServer/DriveTime/execute", p =>
{
    var facilities = FeatureSet(Req(p, "Input_Facilities"));
    var breaks = Req(p, "Drive_Time_Values").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).Order().ToList();
    if (breaks.Any(b => b <= 0))
    {
        throw new Bad("Drive_Time_Values must be positive minutes");
    }
    var features = new JsonArray();
    for (var i = 0; i < facilities.Count; i++)
    {
        var pt = facilities[i] as Point ?? throw new Bad("Input_Facilities must hold points");
        foreach (var b in breaks)
        {
            var metres = b / 60 * Kmh * 1000 / Math.Cos(pt.Y * Math.PI / 180);
            var circle = Project(Project(pt, 4326, 102100).Buffer(metres, 16), 102100, 4326);
            var attributes = new JsonObject { ["FacilityID"] = i + 1, ["ToBreak"] = b };
            features.Add(new JsonObject { ["attributes"] = attributes, ["geometry"] = Esri(circle) });
        }
    }
    var value = new JsonObject { ["geometryType"] = "esriGeometryPolygon", ["spatialReference"] = Wkid(4326), ["features"] = features };
    // The reply holds no messages array, which ArcGIS Server adds to a geoprocessing execute
    // reply.
    return Result("Output_Polygons", "GPFeatureRecordSetLayer", value);
});

Map("Population/GPServer/Population/execute", p =>
{
    var area = gf.BuildGeometry(FeatureSet(Req(p, "inputPoly"))).Union();
    var sum = people.Where(q => area.Intersects(q.P)).Sum(q => q.N);
    var record = new JsonObject { ["attributes"] = new JsonObject { ["SUM"] = sum } };
    return Result("outputTable", "GPRecordSet", new JsonObject { ["features"] = new JsonArray(record) });
});

Map("Geometry/GeometryServer/buffer", p =>
{
    var gj = JsonNode.Parse(Req(p, "geometries"));
    var list = gj as JsonArray ?? gj["geometries"].AsArray();
    var inSr = Sr(Opt(p, "inSR") ?? (gj as JsonObject)?["spatialReference"]?["wkid"]?.ToString(), 4326);
    var bufSr = Sr(Opt(p, "bufferSR"), inSr);
    var outSr = Sr(Opt(p, "outSR"), inSr);
    var unit = Opt(p, "unit");
    // Only metres (9001) or no unit are accepted, whereas ArcGIS Server takes any linear unit
    // code.
    if (unit is not (null or "9001"))
    {
        throw new Bad($"Unsupported unit '{unit}' (only 9001, metres)");
    }
    var metresOnSphere = unit != null && bufSr == 4326;
    var work = metresOnSphere ? 102100 : bufSr;
    var distances = Req(p, "distances").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Num).ToList();
    var outs = new List<Geometry>();
    foreach (var n in list)
    {
        var g = Geo(n, inSr, work);
        var k = metresOnSphere ? 1 / Math.Cos(ToGeo(0, g.Centroid.Y).Item2 * Math.PI / 180) : 1;
        outs.AddRange(distances.Select(d => g.Buffer(d * k)));
    }
    if (Opt(p, "unionResults")?.ToLowerInvariant() == "true")
    {
        outs = [gf.BuildGeometry(outs).Union()];
    }
    return new JsonObject { ["geometries"] = new JsonArray(outs.Select(g => Esri(Project(g, work, outSr))).ToArray()) };
});

app.Run();

void Map(string path, Func<Query, JsonNode> handler)
{
    app.MapMethods("/ArcGIS/rest/services/" + path, ["GET", "POST"], async (HttpContext c) =>
    {
        JsonNode res;
        try
        {
            var p = new Query(StringComparer.OrdinalIgnoreCase);
            foreach (var (k, v) in c.Request.Query)
            {
                p[k] = v.ToString();
            }
            if (c.Request.HasFormContentType)
            {
                foreach (var (k, v) in await c.Request.ReadFormAsync())
                {
                    p[k] = v.ToString();
                }
            }
            var f = Opt(p, "f") ?? "json";
            // Only f=json is served, while ArcGIS Server also answers pjson and html.
            res = f == "json" ? handler(p) : throw new Bad($"Unsupported format '{f}'");
        }
        catch (Exception e)
        {
            res = new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = e is Bad ? e.Message : "Invalid input: " + e.Message } };
        }
        return Results.Text(res.ToJsonString(json), "application/json; charset=utf-8");
    });
}

string Opt(Query p, string k) => p.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

string Req(Query p, string k) => Opt(p, k) ?? throw new Bad($"'{k}' is required");

double Num(object o) => double.TryParse(o?.ToString(), NumberStyles.Float, ci, out var v) ? v : throw new Bad($"Invalid number '{o}'");

int Sr(string s, int def)
{
    // Only wkids 4326, 102100 and 3857 are known, so any other spatial reference is refused,
    // unlike ArcGIS Server, which projects between many.
    s = s?.Trim().StartsWith('{') == true ? JsonNode.Parse(s)["wkid"]?.ToString() : s?.Trim();
    return s switch
    {
        null or "" => def,
        "4326" => 4326,
        "102100" or "3857" => 102100,
        _ => throw new Bad($"Unsupported wkid '{s}'")
    };
}

JsonObject Wkid(int w) => new() { ["wkid"] = w };

JsonNode Result(string name, string type, JsonNode value) => new JsonObject
{
    ["results"] = new JsonArray(new JsonObject { ["paramName"] = name, ["dataType"] = type, ["value"] = value })
};

(double, double) ToMerc(double x, double y) => (R * x * Math.PI / 180, R * Math.Log(Math.Tan(Math.PI / 4 + y * Math.PI / 360)));

(double, double) ToGeo(double x, double y) => (x / R * 180 / Math.PI, (2 * Math.Atan(Math.Exp(y / R)) - Math.PI / 2) * 180 / Math.PI);

Geometry Project(Geometry g, int from, int to)
{
    if (from == to)
    {
        return g;
    }
    var h = g.Copy();
    h.Apply(new Reproject(from == 4326 ? ToMerc : ToGeo));
    return h;
}

Geometry Geo(JsonNode j, int sr, int to)
{
    sr = Sr(j?["spatialReference"]?["wkid"]?.ToString(), sr);
    Geometry g = j switch
    {
        JsonObject o when o["x"] != null => gf.CreatePoint(new Coordinate(Num(o["x"]), Num(o["y"]))),
        JsonObject o when o["xmin"] != null => gf.ToGeometry(new Envelope(Num(o["xmin"]), Num(o["xmax"]), Num(o["ymin"]), Num(o["ymax"]))),
        JsonObject o when o["rings"] is JsonArray rs => rs.Select(r => (Geometry)gf.CreatePolygon(Coords(r, true))).Aggregate((a, b) => a.SymmetricDifference(b)),
        JsonObject o when o["paths"] is JsonArray ps => gf.CreateMultiLineString(ps.Select(r => gf.CreateLineString(Coords(r, false))).ToArray()),
        _ => throw new Bad("Invalid geometry")
    };
    return Project(g, sr, to);
}

Coordinate[] Coords(JsonNode r, bool close)
{
    var c = r.AsArray().Select(q => new Coordinate(Num(q[0]), Num(q[1]))).ToList();
    if (close && c.Count > 0 && !c[0].Equals2D(c[^1]))
    {
        c.Add(c[0].Copy());
    }
    return c.ToArray();
}

List<Geometry> FeatureSet(string s)
{
    var j = JsonNode.Parse(s);
    var sr = Sr(j["spatialReference"]?["wkid"]?.ToString(), 4326);
    return j["features"].AsArray().Select(f => Geo(f["geometry"], sr, 4326)).ToList();
}

JsonNode Esri(Geometry g)
{
    if (g is Point pt)
    {
        return new JsonObject { ["x"] = pt.X, ["y"] = pt.Y };
    }
    var rings = new JsonArray();
    foreach (var poly in Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN).OfType<Polygon>())
    {
        rings.Add(Ring(poly.Shell, false));
        foreach (var hole in poly.Holes)
        {
            rings.Add(Ring(hole, true));
        }
    }
    return new JsonObject { ["rings"] = rings };
}

JsonArray Ring(LineString l, bool ccw)
{
    var c = Orientation.IsCCW(l.CoordinateSequence) == ccw ? l.Coordinates : l.Reverse().Coordinates;
    return new JsonArray(c.Select(q => (JsonNode)new JsonArray(q.X, q.Y)).ToArray());
}

file class Bad(string message) : Exception(message);

file class Reproject(Func<double, double, (double, double)> f) : ICoordinateSequenceFilter
{
    public bool Done => false;

    public bool GeometryChanged => true;

    public void Filter(CoordinateSequence s, int i)
    {
        var (x, y) = f(s.GetX(i), s.GetY(i));
        s.SetX(i, x);
        s.SetY(i, y);
    }
}
