/*
 * Serves the bridge's JSON requests against a Rhino document, mapping every point between [u, v]
 * pairs and the active viewport's construction plane. Read turns incoming pairs into model points
 * with PointAt, and Points turns curve vertices back with ClosestParameter, so the same plane is
 * used both ways. Info, Scene and View return objects for the caller to serialize. UpdateView,
 * Edit, Interpolate and Shape parse a payload, check it before adding anything, redraw, and return
 * JSON text.
 */
using System.Text.Json;
using Rhino;
using Rhino.Geometry;

namespace PASketchRhino;

/// <summary>
/// Reads and edits the open document for the bridge, on the UI thread. Points travel as [u, v] in the
/// active viewport's construction plane. Faults a user can cause throw InvalidOperationException, which
/// Handle answers with 409.
/// </summary>
public sealed class BridgeEngine {
 public static string Serialize(object value)=>JsonSerializer.Serialize(value);
 static Plane PlaneOf(RhinoDoc doc)=>doc.Views.ActiveView.ActiveViewport.ConstructionPlane();
 /// <summary>
 /// Each element's first two entries are u and v; on the world XY plane [3, 4] becomes (3, 4, 0),
 /// and on any other plane it becomes origin + 3·XAxis + 4·YAxis.
 /// </summary>
 static List<Point3d> Read(Plane plane,JsonElement points)=>points.EnumerateArray().Select(p=>plane.PointAt(p[0].GetDouble(),p[1].GetDouble())).ToList();
 /// <summary>
 /// A curve's points come from its polyline at the document's tolerances, in plane coordinates.
 /// </summary>
 static double[][] Points(RhinoDoc doc,Curve curve){var plane=PlaneOf(doc);using var polyline=curve.ToPolyline(doc.ModelAbsoluteTolerance,doc.ModelAngleToleranceRadians,0,0);var points=new double[polyline.PointCount][];for(int i=0;i<points.Length;i++){plane.ClosestParameter(polyline.Point(i),out var u,out var v);points[i]=[u,v];}return points;}
 public object Info(RhinoDoc doc)=>new{version=1,name=doc.Name,units=doc.ModelUnitSystem.ToString(),tolerance=doc.ModelAbsoluteTolerance};
 public object Scene(RhinoDoc doc){
  var curves=new List<object>();var shapes=new List<object>();
  foreach(var item in doc.Objects){
   // Objects that are neither curves nor breps are left out of the scene.
   if(item.Geometry is Curve curve)curves.Add(new{id=item.Id.ToString(),closed=curve.IsClosed,points=Points(doc,curve)});
   else if(item.Geometry is Brep brep)shapes.Add(new{id=item.Id.ToString(),loops=Enumerable.Range(0,brep.Loops.Count).Select(i=>{using var loop=brep.Loops[i].To3dCurve();return Points(doc,loop);}).ToArray()});
  }
  return new{curves,shapes};
 }
 public object View(RhinoDoc doc){
  var viewport=doc.Views.ActiveView.ActiveViewport;
  // The view's center is the camera target projected onto the construction plane.
  viewport.ConstructionPlane().ClosestParameter(viewport.CameraTarget,out var u,out var v);
  viewport.GetFrustum(out var left,out var right,out var bottom,out var top,out _,out _);
  // The size is the frustum's extent, so left -50 and right 50 give a width of 100.
  return new{center=new[]{u,v},width=right-left,height=top-bottom};
 }
 public string UpdateView(RhinoDoc doc,string payload){
  using var json=JsonDocument.Parse(payload);var root=json.RootElement;var plane=PlaneOf(doc);
  var center=root.GetProperty("center");double u=center[0].GetDouble(),v=center[1].GetDouble(),width=root.GetProperty("width").GetDouble(),height=root.GetProperty("height").GetDouble();
  // The box spans center ± half the size, so center [10, 5] with width 40 and height 30 runs from
  // (-10, -10) to (30, 20) in plane coordinates.
  if(!doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(new BoundingBox([plane.PointAt(u-width/2,v-height/2),plane.PointAt(u+width/2,v+height/2)])))throw new InvalidOperationException("화면 범위를 확인해주세요.");
  // The reply is the view as the viewport reports it after zooming, which need not match the
  // requested size.
  doc.Views.Redraw();return Serialize(View(doc));
 }
 /// <summary>
 /// Every stroke is checked before any is added, so a refused request changes nothing. An id that
 /// names no object is left out of deleted.
 /// </summary>
 public string Edit(RhinoDoc doc,string payload){
  using var json=JsonDocument.Parse(payload);var root=json.RootElement;var plane=PlaneOf(doc);
  // A missing add gives no strokes, and a stroke without closed counts as open.
  var strokes=root.TryGetProperty("add",out var add)?add.EnumerateArray().Select(s=>(points:Read(plane,s.GetProperty("points")),closed:s.TryGetProperty("closed",out var c)&&c.GetBoolean())).ToList():[];
  if(strokes.Any(s=>s.points.Count<2))throw new InvalidOperationException("선은 두 점 이상으로 그려주세요.");
  // A closed stroke repeats its first point at the end, so three points become four vertices whose
  // ends meet. All adds happen before any delete.
  var added=new List<string>();foreach(var (points,closed) in strokes){if(closed)points.Add(points[0]);added.Add(doc.Objects.AddCurve(new PolylineCurve(points)).ToString());}
  var deleted=new List<string>();
  // Ids that don't parse or aren't found are skipped, and each deleted id is echoed in the text as
  // sent.
  if(root.TryGetProperty("delete",out var delete))foreach(var id in delete.EnumerateArray()){var text=id.GetString()??"";if(Guid.TryParse(text,out var guid)&&doc.Objects.Delete(guid,true))deleted.Add(text);}
  doc.Views.Redraw();return Serialize(new{added,deleted});
 }
 public string Interpolate(RhinoDoc doc,string payload){
  using var json=JsonDocument.Parse(payload);var points=Read(PlaneOf(doc),json.RootElement.GetProperty("points"));
  if(points.Count<2)throw new InvalidOperationException("보간할 점을 두 개 이상 보내주세요.");
  // A null result from interpolation becomes a refusal, so nothing is added in that case.
  using var curve=Curve.CreateInterpolatedCurve(points,3)??throw new InvalidOperationException("곡선을 만들지 못했습니다.");
  var id=doc.Objects.AddCurve(curve);doc.Views.Redraw();return Serialize(new{id=id.ToString(),points=Points(doc,curve)});
 }
 /// <summary>
 /// Fills the region of the given curves that holds the point, through RegionBoundaryPrecision.
 /// </summary>
 public string Shape(RhinoDoc doc,string payload){
  using var json=JsonDocument.Parse(payload);var root=json.RootElement;var plane=PlaneOf(doc);
  // An id that doesn't parse, or that names no object or a non-curve, becomes null here.
  var curves=root.GetProperty("ids").EnumerateArray().Select(id=>Guid.TryParse(id.GetString(),out var guid)?doc.Objects.FindId(guid)?.Geometry as Curve:null).ToList();
  if(curves.Count==0||curves.Any(c=>c==null))throw new InvalidOperationException("선택한 선을 찾을 수 없습니다.");
  var point=root.GetProperty("point");
  // One pick point is passed, so its region is read back at point index 0.
  using var regions=Curve.CreateBooleanRegions(curves!,plane,[plane.PointAt(point[0].GetDouble(),point[1].GetDouble())],false,doc.ModelAbsoluteTolerance);
  // A null result and a point outside every region both end up as -1.
  int region=regions?.RegionPointIndex(0)??-1;if(region<0)throw new InvalidOperationException("그 위치에 닫힌 영역이 없습니다.");
  // Only the first face built is added.
  var faces=RegionBoundaryPrecision.CreateFace(regions!,region,plane,doc.ModelAbsoluteTolerance);if(faces==null||faces.Length==0)throw new InvalidOperationException("면을 만들지 못했습니다.");
  var id=doc.Objects.AddBrep(faces[0]);doc.Views.Redraw();return Serialize(new{id=id.ToString()});
 }
}
