/*
 * Planar geometry helpers for polylines that carry bulged (arc) edges and for plain point rings.
 * Flatten turns a Polyline into a list of Pt and uses Arc to add the interior points of each
 * bulged edge. Length, PointInRing, SelfIntersections, Spikes, Rectangle and Centroid then work on
 * such lists. SignedArea works on the raw vertices instead and adds the exact circular segment
 * area of each bulge. Several checks first pass their input through Dedupe with the caller's
 * tolerance, so near-coincident neighbours collapse before angles or crossings are measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrinia.Core
{
    public static class Geo
    {
        public static double Dist(Pt a, Pt b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Closed if the flag is set on at least 2 vertices, or if 3 or more vertices end within
        /// tol of the start; for example, 4 unflagged vertices whose last repeats the first count
        /// as closed.
        /// </summary>
        public static bool IsClosed(Polyline p, double tol) =>
            (p.ClosedFlag && p.Vertices.Count >= 2) ||
            (p.Vertices.Count >= 3 && Dist(V(p.Vertices[0]), V(p.Vertices[p.Vertices.Count - 1])) <= tol);

        static Pt V(Vertex v) => new Pt(v.X, v.Y);

        /// <summary>Flattens (and de-bulges) a polyline into vertices.
        /// asRing=true: include the closing edge back to the first vertex.</summary>
        public static List<Pt> Flatten(Polyline p, double chordTol, bool asRing)
        {
            var vs = p.Vertices;
            var pts = new List<Pt>();
            int n = vs.Count;
            if (n == 0) return pts;

            // In ring mode an unflagged polyline whose last vertex repeats the first (within 1e-9)
            // drops that copy, so no zero-length closing edge is made; for example, 5 vertices
            // with the last equal to the first give count 4, and vertex 3 wraps to vertex 0.
            int count = asRing
                ? ((!p.ClosedFlag && n > 1 && Dist(V(vs[0]), V(vs[n - 1])) <= 1e-9) ? n - 1 : n)
                : n;
            // A ring has one edge per vertex, including the wrap back to the start; an open path
            // has one edge fewer.
            int segs = asRing ? count : count - 1;
            for (int i = 0; i < count; i++)
            {
                pts.Add(V(vs[i]));
                if (i >= segs) continue; // last open vertex: no outgoing segment
                // Arc appends only interior points, and the edge's end vertex is added by the next
                // pass; in ring mode the last vertex's bulge shapes the closing edge.
                Arc(V(vs[i]), V(vs[(i + 1) % count]), vs[i].Bulge, chordTol, pts);
            }
            return pts;
        }

        static void Arc(Pt a, Pt b, double bulge, double tol, List<Pt> outPts)
        {
            // A bulge near zero or a near-zero chord is a straight edge, so no points are added;
            // this also avoids dividing by d and by the bulge below.
            if (Math.Abs(bulge) < 1e-12) return;
            double d = Dist(a, b);
            if (d < 1e-12) return;
            // The bulge is tan(theta/4), so theta is the signed included angle and r comes from
            // the chord d = 2r sin(|theta|/2).
            double theta = 4 * Math.Atan(bulge);
            double r = d / (2 * Math.Sin(Math.Abs(theta) / 2));
            double sag = Math.Min(tol, r);
            // A chord over angle phi sags r(1 - cos(phi/2)); keeping that within sag needs phi <=
            // 2 acos(1 - sag/r). For bulge 1 and d = 2 (a semicircle, r = 1) with tol 0.001, that
            // gives about 0.0894 rad per step and 36 steps. The clamps on sag keep the acos
            // argument in range.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(theta) / (2 * Math.Acos(1 - Math.Min(1.0, sag / r)))));
            // The 4096 cap bounds the output for huge arcs or tiny tolerances, and past it the
            // chord error can exceed tol.
            steps = Math.Min(steps, 4096);
            double mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
            double nx = -(b.Y - a.Y) / d, ny = (b.X - a.X) / d;
            // h is the signed offset of the centre from the chord midpoint along the left-hand
            // normal; with bulge 1 it is 0, so the centre is the midpoint.
            double h = d * (1 - bulge * bulge) / (4 * bulge);
            double cx = mx + nx * h, cy = my + ny * h;
            double a0 = Math.Atan2(a.Y - cy, a.X - cx);
            // k runs from 1 to steps-1, so both chord endpoints are left to Flatten.
            for (int k = 1; k < steps; k++)
            {
                double ang = a0 + theta * k / steps;
                outPts.Add(new Pt(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang)));
            }
        }

        /// <summary>Signed area via shoelace over the vertices, plus the circular
        /// segment area of every bulged edge.</summary>
        public static double SignedArea(Polyline p)
        {
            var vs = p.Vertices;
            int n = vs.Count;
            // Fewer than 2 vertices enclose no area.
            if (n < 2) return 0;

            // AutoCAD sometimes leaves the closing vertex inside an OPEN polyline.
            if (!p.ClosedFlag && n > 1 && Math.Abs(vs[0].X - vs[n - 1].X) < 1e-9 && Math.Abs(vs[0].Y - vs[n - 1].Y) < 1e-9) n--;

            // Coordinates are shifted to the first vertex so large survey-grid values do not lose
            // precision in the products; translation leaves the shoelace sum unchanged.
            double ox = vs[0].X, oy = vs[0].Y, area = 0;
            for (int i = 0; i < n; i++)
            {
                var a = vs[i];
                // The modulo wraps the last vertex to the first, so even an open polyline is
                // measured as if closed.
                var b = vs[(i + 1) % n];
                double ax = a.X - ox, ay = a.Y - oy, bx = b.X - ox, by = b.Y - oy;
                area += (ax * by - bx * ay) / 2;
                if (Math.Abs(a.Bulge) > 1e-12)
                {
                    double d = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                    double theta = 4 * Math.Atan(a.Bulge);
                    double r = d / (2 * Math.Sin(Math.Abs(theta) / 2));
                    // Circular segment area r^2/2 (theta - sin theta), signed by theta; for a
                    // semicircle on d = 2 (bulge 1, r = 1) this adds pi/2.
                    area += r * r / 2 * (theta - Math.Sin(theta));
                }
            }
            return area;
        }

        public static double Area(Polyline p) => Math.Abs(SignedArea(p));

        public static double Length(List<Pt> pts, bool ring)
        {
            double len = 0;
            for (int i = 0; i + 1 < pts.Count; i++) len += Dist(pts[i], pts[i + 1]);
            // The closing edge is added only for rings of 3 or more points.
            if (ring && pts.Count > 2) len += Dist(pts[pts.Count - 1], pts[0]);
            return len;
        }

        // ---------- point-in-polygon / proximity ----------

        public static double DistToSeg(Pt p, Pt a, Pt b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            // t is the clamped projection of p onto the segment; a zero-length segment uses t = 0,
            // that is, the distance to a. For example, p = (1,1) on (0,0)-(2,0) gives t = 0.5 and
            // distance 1.
            double t = l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
            return Dist(p, new Pt(a.X + t * dx, a.Y + t * dy));
        }

        public static double DistToRing(Pt p, List<Pt> ring)
        {
            // An empty ring yields double.MaxValue; the modulo makes the last point connect back
            // to the first.
            double best = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
                best = Math.Min(best, DistToSeg(p, ring[i], ring[(i + 1) % ring.Count]));
            return best;
        }

        /// <returns>1 inside, 0 on boundary (within tol), -1 outside</returns>
        public static int PointInRing(Pt p, List<Pt> ring, double tol)
        {
            if (ring.Count < 3) return -1;
            // The boundary test runs first, so points on an edge report 0 whatever the crossing
            // parity would say.
            if (DistToRing(p, ring) <= tol) return 0;
            bool inside = false;
            // Even-odd ray cast toward +X: the half-open test (a.Y > p.Y) != (b.Y > p.Y) counts a
            // shared vertex once and guarantees b.Y != a.Y before the division.
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                var a = ring[i]; var b = ring[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) &&
                    p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside ? 1 : -1;
        }

        // ---------- self-intersection ----------

        /// <returns>intersection points; empty if the ring is simple</returns>
        public static List<Pt> SelfIntersections(List<Pt> pts, bool ring, double tol)
        {
            var res = new List<Pt>();
            // Deduping first removes zero-length segments, whose endpoints would otherwise
            // register as touches.
            pts = Dedupe(pts, tol, ring);
            int n = pts.Count;
            // m is the segment count: n for a ring, n-1 for an open path.
            int m = ring ? n : n - 1;
            if (m < 3) return res;

            for (int i = 0; i < m; i++)
            {
                var p1 = pts[i]; var p2 = pts[(i + 1) % n];
                for (int j = i + 2; j < m; j++)
                {
                    // skip adjacent segments (they share an endpoint)
                    if (ring && i == 0 && j == m - 1) continue;
                    var p3 = pts[j]; var p4 = pts[(j + 1) % n];

                    // bounding-box reject first
                    if (Math.Max(p1.X, p2.X) + tol < Math.Min(p3.X, p4.X) ||
                        Math.Max(p3.X, p4.X) + tol < Math.Min(p1.X, p2.X) ||
                        Math.Max(p1.Y, p2.Y) + tol < Math.Min(p3.Y, p4.Y) ||
                        Math.Max(p3.Y, p4.Y) + tol < Math.Min(p1.Y, p2.Y)) continue;

                    if (SegHit(p1, p2, p3, p4, tol, out var at))
                        res.Add(at);
                }
            }
            return res;
        }

        static bool SegHit(Pt a, Pt b, Pt c, Pt d, double tol, out Pt at)
        {
            // Solves a + t(b-a) = c + u(d-c). For (0,0)-(2,2) against (0,2)-(2,0), den = -8, t = u
            // = 0.5, giving (1,1).
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y;
            double den = rx * sy - ry * sx;
            if (Math.Abs(den) > 1e-15)
            {
                double t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den;
                double u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
                double la = Math.Sqrt(rx * rx + ry * ry), lb = Math.Sqrt(sx * sx + sy * sy);
                // The distance tolerance is turned into parameter units for each segment, so both
                // ends may overshoot by up to tol in length.
                double tt = la > 0 ? tol / la : 0, tu = lb > 0 ? tol / lb : 0;
                if (t >= -tt && t <= 1 + tt && u >= -tu && u <= 1 + tu)
                {
                    at = new Pt(a.X + t * rx, a.Y + t * ry);
                    return true;
                }
            }
            // collinear overlap / near touch
            foreach (var (p, x, y) in new[] { (c, a, b), (d, a, b), (a, c, d), (b, c, d) })
                if (DistToSeg(p, x, y) <= tol) { at = p; return true; }

            at = default;
            return false;
        }

        /// <summary>Vertices whose two edges meet at a near-zero angle, so the
        /// ring doubles back on itself (spikes).</summary>
        public static List<Pt> Spikes(List<Pt> ring, double tol, double maxDeg = 0.5)
        {
            // Duplicates are removed first, so a zero-length edge cannot yield an undefined angle.
            var pts = Dedupe(ring, tol);
            var res = new List<Pt>();
            int n = pts.Count;
            if (n < 3) return res;
            double lim = maxDeg * Math.PI / 180;
            for (int i = 0; i < n; i++)
            {
                var p0 = pts[(i + n - 1) % n]; var p1 = pts[i]; var p2 = pts[(i + 1) % n];
                double ax = p0.X - p1.X, ay = p0.Y - p1.Y, bx = p2.X - p1.X, by = p2.Y - p1.Y;
                // atan2(cross, dot) gives the angle between the two edges in [0, pi]; near 0 means
                // the ring runs back the way it came. For (0,0), (10,0), (0,0.01) the angle at
                // (10,0) is about 0.057 degrees, which is flagged under the default 0.5.
                double ang = Math.Abs(Math.Atan2(ax * by - ay * bx, ax * bx + ay * by));
                if (ang < lim) res.Add(p1);
            }
            return res;
        }

        public static List<Pt> Dedupe(List<Pt> pts, double tol, bool ring = true)
        {
            var res = new List<Pt>();
            foreach (var p in pts)
                if (res.Count == 0 || Dist(res[res.Count - 1], p) > tol) res.Add(p);
            while (ring && res.Count > 1 && Dist(res[0], res[res.Count - 1]) <= tol) res.RemoveAt(res.Count - 1);
            return res;
        }

        public static List<Pt> DuplicateVertices(Polyline p, double tol)
        {
            var bad = new List<Pt>();
            var vs = p.Vertices;
            for (int i = 0; i + 1 < vs.Count; i++)
                if (Dist(V(vs[i]), V(vs[i + 1])) <= tol) bad.Add(V(vs[i]));
            // The closing pair is checked only when flagged closed with more than 2 vertices; an
            // unflagged repeated end is not reported here.
            if (p.ClosedFlag && vs.Count > 2 && Dist(V(vs[0]), V(vs[vs.Count - 1])) <= tol) bad.Add(V(vs[0]));
            return bad;
        }

        // ---------- rectangularity ----------

        /// <summary>Real rectangle: exactly 4 corners with ~90 deg everywhere.</summary>
        public static List<Pt> Rectangle(List<Pt> ring, double tol, double angTolDeg = 0.01)
        {
            var pts = Dedupe(ring, tol);
            var corners = new List<Pt>();
            int n = pts.Count;
            for (int i = 0; i < n; i++)
            {
                var p0 = pts[(i + n - 1) % n]; var p1 = pts[i]; var p2 = pts[(i + 1) % n];
                double cross = (p1.X - p0.X) * (p2.Y - p1.Y) - (p1.Y - p0.Y) * (p2.X - p1.X);
                // |cross| equals |e1||e2| sin(angle); comparing it with tol times the edge-length
                // sum discards near-collinear vertices, such as a midpoint on one side of a
                // square.
                if (Math.Abs(cross) > tol * (Dist(p0, p1) + Dist(p1, p2))) corners.Add(p1);
            }
            if (corners.Count != 4) return null;

            // |cos| of the corner angle at most sin(angTol) means the angle lies within angTol of
            // 90 degrees, since cos(90 - delta) = sin(delta).
            double cosLim = Math.Sin(angTolDeg * Math.PI / 180); // |dot| of unit edges must be ~0
            for (int i = 0; i < 4; i++)
            {
                var a = corners[(i + 3) % 4]; var b = corners[i]; var c = corners[(i + 1) % 4];
                double ux = a.X - b.X, uy = a.Y - b.Y, vx = c.X - b.X, vy = c.Y - b.Y;
                double dot = Math.Abs(ux * vx + uy * vy), m = Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
                if (dot > cosLim * m) return null;
            }
            return corners;
        }

        /// <summary>Centroid via the shoelace formula (works for convex AND concave rings).</summary>
        public static Pt Centroid(List<Pt> ring)
        {
            double a = 0, cx = 0, cy = 0;
            // ring[0] is read unguarded, so the ring must hold at least one point.
            double ox = ring[0].X, oy = ring[0].Y;
            for (int i = 0; i < ring.Count; i++)
            {
                double x0 = ring[i].X - ox, y0 = ring[i].Y - oy;
                double x1 = ring[(i + 1) % ring.Count].X - ox, y1 = ring[(i + 1) % ring.Count].Y - oy;
                // t is twice the signed area of the triangle (origin, i, i+1), so a ends as twice
                // the area and 3a equals six times the area. For the unit square, a = 2 and cx =
                // cy = 3, giving (0.5, 0.5).
                double t = x0 * y1 - x1 * y0;
                a += t;
                cx += (x0 + x1) * t;
                cy += (y0 + y1) * t;
            }
            // For a degenerate ring with zero area, such as collinear points, the plain vertex
            // average is returned.
            if (Math.Abs(a) < 1e-12) return new Pt(ring.Average(p => p.X), ring.Average(p => p.Y));
            return new Pt(ox + cx / (3 * a), oy + cy / (3 * a));
        }

        // ---------- bounding box ----------

        public sealed class Box
        {
            /// <summary>
            /// The bounds start inverted, so Empty stays true until the first Add.
            /// </summary>
            public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;
            public static Box Of(IEnumerable<Pt> pts)
            {
                var b = new Box();
                foreach (var p in pts) b.Add(p);
                return b;
            }
            public void Add(Pt p)
            {
                MinX = Math.Min(MinX, p.X); MinY = Math.Min(MinY, p.Y);
                MaxX = Math.Max(MaxX, p.X); MaxY = Math.Max(MaxY, p.Y);
            }
            public bool Empty => MinX > MaxX;
            /// <summary>
            /// tol widens this box on every side; Contains is inclusive and has no tolerance.
            /// </summary>
            public bool Overlaps(Box o, double tol = 0) =>
                !(o.MinX > MaxX + tol || o.MaxX < MinX - tol || o.MinY > MaxY + tol || o.MaxY < MinY - tol);
            public bool Contains(Box o) => o.MinX >= MinX && o.MaxX <= MaxX && o.MinY >= MinY && o.MaxY <= MaxY;
        }
    }
}
