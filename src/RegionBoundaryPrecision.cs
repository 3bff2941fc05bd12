/*
 * Builds a single planar face for one region of a CurveBooleanRegions result. It first tries the
 * region's own curves. If they are all closed and give one valid face with one loop per boundary,
 * that result is returned. Otherwise each boundary is rebuilt: its segments are read from their
 * source planar curves, each pair of neighbouring segment ends is moved by a damped Newton search
 * onto their shared intersection, and the trimmed pieces are joined into one closed loop. Any
 * failure returns null, and every curve or brep created along the way and not returned is
 * disposed.
 */
using Rhino.Geometry; using System; using System.Collections.Generic; using System.Linq; namespace PASketchRhino; /// <summary>Rebuilds a region loop from boundaries trimmed exactly at their intersections.</summary>
internal static class RegionBoundaryPrecision {
    internal static Brep[] CreateFace(CurveBooleanRegions regions,int region,Plane plane,double tolerance) {
        Curve[] old=regions.RegionCurves(region);
        // The region curves are disposed in finally whether or not this shortcut succeeds. A
        // shortcut result that fails Valid is disposed before the rebuild starts.
        try { if(old.All(c => c.IsClosed)) { Brep[] closed=Brep.CreatePlanarBreps(old,tolerance); if(Valid(closed,regions.BoundaryCount(region))) return closed; Dispose(closed); } } finally { foreach(Curve c in old) c.Dispose(); }
        List<Curve> rebuilt=new List<Curve>(); try {
            for(int b=0; b<regions.BoundaryCount(region); b++) {
                // One boundary that cannot be refined aborts the whole face. The finally block
                // still disposes the loops already rebuilt.
                Curve loop=RefineBoundary(regions,region,b,plane,tolerance); if(loop==null) return null; rebuilt.Add(loop);
            }
            Brep[] breps=Brep.CreatePlanarBreps(rebuilt,tolerance); if(Valid(breps,regions.BoundaryCount(region))) return breps;
            Dispose(breps); return null;
        } finally { foreach(Curve c in rebuilt) c.Dispose(); }
    }
    /// <summary>
    /// A null array fails this check. A region with an outer boundary and two holes needs exactly
    /// one brep with one face and three loops.
    /// </summary>
    private static bool Valid(Brep[] breps,int boundaries) { return breps!=null && breps.Length==1 && breps[0].IsValid && breps[0].Faces.Count==1 && breps[0].Loops.Count==boundaries; }
    private static void Dispose(Brep[] breps) { if(breps!=null) foreach(Brep brep in breps) brep.Dispose(); }
    private static Curve RefineBoundary(CurveBooleanRegions regions,int region,int boundary,Plane plane,double tolerance) {
        int segments=regions.SegmentCount(region,boundary); if(segments<1) return null;
        List<Curve> originals=new List<Curve>(); List<Curve> selected=new List<Curve>();
        double[] start=new double[segments],finish=new double[segments],span=new double[segments]; try {
            // For a flipped segment, start and finish are swapped, so span is negative. For
            // example, an interval of [2,5] gives start 5, finish 2 and span -3. The sign of span
            // records the traversal direction for the checks and reversal below.
            for(int s=0;s<segments;s++) { Interval interval; bool flipped; int source=regions.SegmentDetails(region,boundary,s,out interval,out flipped); originals.Add(regions.PlanarCurve(source)); start[s]=flipped?interval.T1:interval.T0; finish[s]=flipped?interval.T0:interval.T1; span[s]=finish[s]-start[s]; }
            // The finish of each segment is refined against the start of the next, and the last
            // segment wraps to the first, so n segments give n corners. The absolute spans limit
            // how far each parameter may move.
            for(int s=0;s<segments;s++) { int next=(s+1)%segments; if(!RefineIntersection(originals[s],originals[next],ref finish[s],ref start[next],Math.Abs(span[s]),Math.Abs(span[next]),plane,tolerance)) return null; }
            for(int s=0;s<segments;s++) {
                // The refined extent must keep the sign of the original span. A segment that
                // collapsed or turned backwards rejects the boundary.
                if((finish[s]-start[s])*span[s]<=0) return null;
                // Trim needs ascending parameters, so flipped segments are trimmed forward and
                // reversed afterwards. They are added to selected before reversing, so the finally
                // block disposes them even on failure.
                Curve trimmed=originals[s].Trim(Math.Min(start[s],finish[s]),Math.Max(start[s],finish[s])); if(trimmed==null) return null;
                selected.Add(trimmed); if(span[s]<0) trimmed.Reverse();
            }
            Curve[] joined=Curve.JoinCurves(selected,tolerance,true);
            // Only one closed, valid joined curve is accepted. Any other join result is disposed
            // and the method returns null.
            if(joined.Length==1 && joined[0].IsClosed && joined[0].IsValid) return joined[0];
            foreach(Curve curve in joined) curve.Dispose(); return null;
        } finally { foreach(Curve curve in originals) curve.Dispose(); foreach(Curve curve in selected) curve.Dispose(); }
    }
    /// <summary>Finds one domain endpoint without allowing a coincident crossing to select a distant arc.</summary>
    internal static bool RefineIntersection(Curve a,Curve b,ref double ta,ref double tb,double spanA,double spanB,Plane plane,double tolerance) {
        // Snap is one percent of tolerance. The local limit is the larger of 64 tolerances and
        // eight times the initial gap, so tolerance 0.001 with a 0.01 gap gives snap 0.00001 and
        // limit 0.08.
        double startA=ta,startB=tb; Point3d gapStart=a.PointAt(ta),gapStartB=b.PointAt(tb); double snap=tolerance*.01;
        double initial=gapStart.DistanceTo(gapStartB),localLimit=Math.Max(tolerance*64,initial*8);
        // There are at most 24 steps. If none reaches snap, the final distance check decides the
        // result.
        for(int iteration=0;iteration<24;iteration++) {
            Point3d pa=a.PointAt(ta),pb=b.PointAt(tb); Vector3d gap=pa-pb; double length=gap.Length;
            if(length<=snap) return true;
            Vector3d da=a.DerivativeAt(ta,1)[1],db=b.DerivativeAt(tb,1)[1];
            // The gap and both tangents are projected onto the plane axes. Cramer's rule then
            // solves da·sa − db·sb = −gap, the linearized condition for the two points to meet.
            double ax=da*plane.XAxis,ay=da*plane.YAxis,bx=db*plane.XAxis,by=db*plane.YAxis,x=gap*plane.XAxis,y=gap*plane.YAxis;
            // The determinant is compared relative to the tangent lengths. Near-parallel tangents,
            // as on coincident or tangent curves, return false instead of taking a huge step.
            double det=ay*bx-ax*by; if(Math.Abs(det)<=1e-12*Math.Sqrt((ax*ax+ay*ay)*(bx*bx+by*by))) return false;
            double sa=(x*by-bx*y)/det,sb=(x*ay-ax*y)/det;
            if(!double.IsFinite(sa) || !double.IsFinite(sb)) return false;
            bool accepted=false;
            // Step damping tries scales 1, 1/2, and so on down to 1/128, which is eight tries.
            for(double scale=1; scale>=0.0078125; scale*=.5) {
                double ca=ta+sa*scale,cb=tb+sb*scale;
                // Each parameter must stay in its curve's domain and within a tenth of its segment
                // span from its start value. For example, a span of 4 allows at most 0.4 of total
                // movement.
                if(!a.Domain.IncludesParameter(ca) || !b.Domain.IncludesParameter(cb) || Math.Abs(ca-startA)>spanA*.1 || Math.Abs(cb-startB)>spanB*.1) continue;
                Point3d q=a.PointAt(ca),r=b.PointAt(cb);
                // A candidate must also stay within localLimit of both starting points and
                // strictly shrink the gap. This keeps the search from jumping to a crossing on a
                // distant arc.
                if(q.DistanceTo(gapStart)>localLimit || r.DistanceTo(gapStartB)>localLimit || q.DistanceTo(r)>=length) continue;
                ta=ca; tb=cb; accepted=true; break;
            }
            // When no damped step helps, the method fails. ta and tb keep the last accepted
            // values.
            if(!accepted) return false;
        }
        return a.PointAt(ta).DistanceTo(b.PointAt(tb))<=snap;
    }
}
