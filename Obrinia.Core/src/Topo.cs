using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Obrinia.Core
{
    /// <summary>
    /// Polygon set operations on top of Clipper: union, difference or intersection
    /// of rings, then area / emptiness / vertex counts of the result.
    /// </summary>
    public static class Topo
    {
        /// <summary>
        /// Clipper rounds coordinates to this many decimals before every operation, so features
        /// smaller than 0.0001 merge or vanish.
        /// </summary>
        public const int Precision = 4; // 0.0001 unit grid, matching PointTolerance

        /// <summary>
        /// Ring orientation is kept as given. Under NonZero, overlapping rings of opposite
        /// orientation cancel where they overlap.
        /// </summary>
        public static PathsD Paths(IEnumerable<List<Pt>> rings)
        {
            var ps = new PathsD();
            foreach (var r in rings)
            {
                var p = new PathD(r.Count);
                foreach (var pt in r) p.Add(new PointD(pt.X, pt.Y));
                ps.Add(p);
            }
            return ps;
        }

        public static PathsD Union(IEnumerable<List<Pt>> rings) =>
            Clipper.BooleanOp(ClipType.Union, Paths(rings), null, FillRule.NonZero, Precision);

        /// <summary>One connected piece of a boolean op result (hole-aware).
        /// Each piece carries its own area and centroid so later steps
        /// can filter slivers and label components.</summary>
        public sealed class Piece
        {
            public double Area;
            public Pt At;
            public List<Pt> Ring; // outer boundary only
        }

        /// <summary>
        /// Here tol is an area threshold. Pieces whose net area is at or below it are dropped.
        /// </summary>
        public static List<Piece> Pieces(ClipType op, PathsD a, PathsD b, double tol)
        {
            var tree = new PolyTreeD();
            Clipper.BooleanOp(op, a, b, tree, FillRule.NonZero, Precision);
            var res = new List<Piece>();
            Collect(tree, res, tol);
            return res;
        }

        /// <summary>Area of an operation result, ignoring orientation.</summary>
        public static double Area(ClipType op, PathsD a, PathsD b) =>
            Math.Abs(Clipper.Area(Clipper.BooleanOp(op, a, b, FillRule.NonZero, Precision)));

        /// <summary>
        /// The tree alternates outer, hole, island. Each outer loses only its direct holes, and
        /// islands inside holes become separate pieces.
        /// </summary>
        static void Collect(PolyPathD node, List<Piece> r, double tol)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var outer = node[i];
                double area = Math.Abs(Clipper.Area(outer.Polygon));
                for (int j = 0; j < outer.Count; j++)
                {
                    var hole = outer[j];
                    area -= Math.Abs(Clipper.Area(hole.Polygon));
                    Collect(hole, r, tol); // islands inside holes
                }
                if (area > tol)
                {
                    var ring = outer.Polygon.Select(p => new Pt(p.x, p.y)).ToList();
                    // The centroid is taken from the outer ring alone, so it can fall inside a
                    // hole or outside a concave piece.
                    r.Add(new Piece { Area = area, Ring = ring, At = Geo.Centroid(ring) });
                }
            }
        }
    }
}
