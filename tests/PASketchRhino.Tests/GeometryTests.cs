/*
 * These tests add, read back and delete strokes, interpolated curves, filled shapes and the view
 * through the bridge, always with the master token. They then call RegionBoundaryPrecision
 * directly on small polylines. Post and Scene wrap HostTest.Send, and the outer and inner squares
 * serve as region boundaries in both the HTTP tests and the direct ones.
 */
using Rhino.Geometry;

namespace PASketchRhino.Tests;

/// <summary>The document endpoints over HTTP, then the region rules they rest on.</summary>
public sealed class GeometryTests : HostTest
{
    readonly HttpClient client = new();

    Task<(int Status, System.Text.Json.JsonElement Body)> Post(string path, object body) => Send(client, HttpMethod.Post, Bridge + path, MasterToken, body);
    async Task<System.Text.Json.JsonElement> Scene() => (await Send(client, HttpMethod.Get, Bridge + "/v1/scene", MasterToken)).Body;
    /// <summary>
    /// The corners run counterclockwise without repeating the first one: the outer square spans 0
    /// to 10 and the inner one 3 to 7, so (1,1) lies between them and (20,20) lies outside both.
    /// </summary>
    static readonly double[][] outer = [[0, 0], [10, 0], [10, 10], [0, 10]], inner = [[3, 3], [7, 3], [7, 7], [3, 7]];

    [Fact]
    public async Task StrokesAreAddedReadBackAndDeleted()
    {
        Assert.True(Start());
        // One request adds an open three-point stroke and a closed square, and "added" lists their
        // ids in that order.
        var (_, edit) = await Post("/v1/curves", new { add = new object[] { new { points = new[] { new[] { 0.0, 0 }, [5, 5], [10, 0] } }, new { points = outer, closed = true } } });
        string[] added = [.. edit.GetProperty("added").EnumerateArray().Select(id => id.GetString()!)];
        // A stroke of a single point is refused with 409.
        Assert.Equal(409, (await Post("/v1/curves", new { add = new[] { new { points = new[] { new[] { 1.0, 1 } } } } })).Status);

        var curves = (await Scene()).GetProperty("curves");
        Assert.Equal(2, curves.GetArrayLength());
        Assert.False(curves[0].GetProperty("closed").GetBoolean());
        // Points come back as sent, with whole numbers written without decimals.
        Assert.Equal("[[0,0],[5,5],[10,0]]", curves[0].GetProperty("points").GetRawText());
        Assert.True(curves[1].GetProperty("closed").GetBoolean());
        // A closed curve repeats its first corner at the end: four corners plus the closing point
        // give five points, the last at index 4.
        Assert.Equal("[0,0]", curves[1].GetProperty("points")[4].GetRawText());

        // The delete asks for one real id and one unknown one, and "deleted" reports only the id
        // that existed.
        var (_, removed) = await Post("/v1/curves", new { delete = new[] { added[0], Guid.NewGuid().ToString() } });
        Assert.Equal($"[\"{added[0]}\"]", removed.GetProperty("deleted").GetRawText());
        curves = (await Scene()).GetProperty("curves");
        Assert.Equal(1, curves.GetArrayLength());
        Assert.Equal(added[1], curves[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task AnInterpolatedCurvePassesThroughItsPoints()
    {
        Assert.True(Start());
        double[][] points = [[0, 0], [2, 3], [5, -1], [8, 2]];
        var (_, curve) = await Post("/v1/interpolate", new { points });
        var through = curve.GetProperty("points").EnumerateArray().Select(p => (p[0].GetDouble(), p[1].GetDouble())).ToList();
        // Each input point must appear among the returned points, within a summed coordinate
        // difference of 1e-9.
        Assert.All(points, p => Assert.Contains(through, q => Math.Abs(q.Item1 - p[0]) + Math.Abs(q.Item2 - p[1]) < 1e-9));
        // The interpolated curve is stored in the document and shows up as the scene's first
        // curve.
        Assert.Equal(curve.GetProperty("id").GetString(), (await Scene()).GetProperty("curves")[0].GetProperty("id").GetString());
        Assert.Equal(409, (await Post("/v1/interpolate", new { points = new[] { new[] { 1.0, 1 } } })).Status);
    }

    [Fact]
    public async Task TheRegionBetweenTwoClosedCurvesIsFilled()
    {
        Assert.True(Start());
        var (_, edit) = await Post("/v1/curves", new { add = new[] { new { points = outer, closed = true }, new { points = inner, closed = true } } });
        var ids = edit.GetProperty("added");
        // The point (20,20) is outside both squares, so no region is found and the request gets
        // 409.
        Assert.Equal(409, (await Post("/v1/shapes", new { ids, point = new[] { 20.0, 20 } })).Status);
        var (status, shape) = await Post("/v1/shapes", new { ids, point = new[] { 1.0, 1 } });
        Assert.Equal(200, status);
        var shapes = (await Scene()).GetProperty("shapes");
        Assert.Equal(shape.GetProperty("id").GetString(), shapes[0].GetProperty("id").GetString());
        // The region at (1,1) has two loops, the outer square and the hole made by the inner one.
        Assert.Equal(2, shapes[0].GetProperty("loops").GetArrayLength());
    }

    [Fact]
    public async Task TheViewIsSetAndReadBack()
    {
        Assert.True(Start());
        var (_, set) = await Post("/v1/view", new { center = new[] { 5.0, -3 }, width = 80, height = 60 });
        // The view is echoed as center, width and height, and a later GET returns the same JSON.
        Assert.Equal("""{"center":[5,-3],"width":80,"height":60}""", set.GetRawText());
        Assert.Equal(set.GetRawText(), (await Send(client, HttpMethod.Get, Bridge + "/v1/view", MasterToken)).Body.GetRawText());
    }

    [Fact]
    public void RefiningMeetsCrossingCurvesAtTheCrossingAndRefusesParallelOnes()
    {
        var rising = new PolylineCurve([new Point3d(0, 0, 0), new Point3d(10, 10, 0)]);
        var falling = new PolylineCurve([new Point3d(0, 10, 0), new Point3d(10, 0, 0)]);
        // The two diagonals cross at (5,5), which is parameter 0.5 on each two-point line, so the
        // guesses 0.46 and 0.53 must both be refined to 0.5.
        double ta = 0.46, tb = 0.53;
        Assert.True(RegionBoundaryPrecision.RefineIntersection(rising, falling, ref ta, ref tb, 1, 1, Plane.WorldXY, 0.001));
        Assert.Equal(0.5, ta, 9);
        Assert.Equal(0.5, tb, 9);

        var above = new PolylineCurve([new Point3d(0, 1, 0), new Point3d(10, 1, 0)]);
        var below = new PolylineCurve([new Point3d(0, 0, 0), new Point3d(10, 0, 0)]);
        ta = 0.5; tb = 0.5;
        // The two horizontal lines lie one unit apart and never meet, so refining fails.
        Assert.False(RegionBoundaryPrecision.RefineIntersection(above, below, ref ta, ref tb, 1, 1, Plane.WorldXY, 0.001));
    }

    [Fact]
    public void AFaceHasALoopForEachBoundaryOfItsRegion()
    {
        // The first corner is appended again so that each polyline is closed.
        Curve Square(double[][] corners) => new PolylineCurve([.. corners.Append(corners[0]).Select(c => new Point3d(c[0], c[1], 0))]);
        // The point (1,1) picks the region between the squares, and RegionPointIndex(0) gives the
        // index of the region that holds that point.
        using var regions = Curve.CreateBooleanRegions([Square(outer), Square(inner)], Plane.WorldXY, [new Point3d(1, 1, 0)], false, 0.001);
        var faces = RegionBoundaryPrecision.CreateFace(regions, regions.RegionPointIndex(0), Plane.WorldXY, 0.001);
        Assert.Single(faces);
        Assert.Equal(2, faces[0].Loops.Count);
    }
}
