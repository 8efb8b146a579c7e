/*
 * Helpers that build and read AutoCAD drawings for the plug-in's tests. Each helper either runs
 * inside a transaction opened by In, or opens one itself, so that new entities are appended to
 * model space and registered with the transaction before commit. Poly, Rect and Add first make
 * sure the target layer exists through Cad.Layer. Setup, Survey and Planned build on these to give
 * a configured plan, a saved survey file, and a plan that points at that file with a blue line and
 * a numbered frame. All reads model space back and can filter it by layer.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Obrinia.Core;
using Obrinia.Plugin;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Obrinia.Tests
{
    /// <summary>Drawings made on the AutoCAD stand-in for the plug-in's tests.</summary>
    internal static class Acad
    {
        /// <summary>
        /// X and Y reuse the DXF builder's base coordinates, so drawings made here and DXF files
        /// written by Dxf sit at the same place.
        /// </summary>
        public const double X = Dxf.X, Y = Dxf.Y;

        public static Database NewDb() => Application.DocumentManager.Add("").Database;

        /// <summary>
        /// Runs f in one transaction and commits only if f returns normally; if f throws, the using
        /// block disposes the transaction without Commit.
        /// </summary>
        public static T In<T>(Database db, Func<Transaction, T> f)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var r = f(tr);
            tr.Commit();
            return r;
        }

        /// <summary>
        /// The action overload wraps f so it can reuse the generic version; the returned 0 is
        /// discarded.
        /// </summary>
        public static void In(Database db, Action<Transaction> f) => In(db, tr => { f(tr); return 0; });

        public static Polyline Poly(Transaction tr, Database db, string layer, bool closed, params double[] xy)
        {
            var pl = new Polyline { Closed = closed };
            // xy is read as x, y pairs, so it must hold an even count; i / 2 is the vertex index,
            // so 8 values give vertices 0 to 3, all with zero bulge and width.
            for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
            // The layer is made to exist, with colour 7, before the polyline is put on it.
            Cad.Layer(tr, db, layer, 7);
            pl.Layer = layer;
            Cad.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            return pl;
        }

        /// <summary>
        /// The four corners run from (x0, y0) to (x1, y0), (x1, y1) and (x0, y1); the closed flag
        /// supplies the edge back to the start.
        /// </summary>
        public static Polyline Rect(Transaction tr, Database db, string layer, double x0, double y0, double x1, double y1) =>
            Poly(tr, db, layer, true, x0, y0, x1, y0, x1, y1, x0, y1);

        public static T Add<T>(Transaction tr, Database db, T e) where T : Autodesk.AutoCAD.DatabaseServices.Entity
        {
            Cad.Layer(tr, db, e.Layer, 7);
            Cad.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
            return e;
        }

        /// <summary>The plan set up the way MVTPLAN does it, with the support folder the plug-in ships.</summary>
        public static string Setup(Database db, string number = "101-1", int scale = 500) =>
            Cad.Setup(db, Path.Combine(AppContext.BaseDirectory, "support"), new PlanInfo { Number = number, Scale = scale });

        /// <summary>A surveyor's file, saved by the stand-in.</summary>
        public static string Survey(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            var db = NewDb();
            // A 1 × 1 square on M1211 at the base point gives the saved file something to read.
            In(db, tr => Rect(tr, db, "M1211", X, Y, X + 1, Y + 1));
            db.SaveAs(path, DwgVersion.AC1800);
            return path;
        }

        /// <summary>A set-up plan with the surveyor's file attached, a blue line, and a numbered frame over it.</summary>
        public static Database Planned(string surveyFile)
        {
            var db = NewDb();
            Setup(db);
            In(db, tr =>
            {
                // The plan record is read, given the survey path and written back, all within the
                // same transaction.
                var p = Cad.ReadPlan(tr, db); p.SurveyFile = surveyFile; Cad.WritePlan(tr, db, p);
                Rect(tr, db, "pgvul1", X, Y, X + 100, Y + 100);
                Cad.AddFrame(tr, db, new FrameRect(X - 50, Y - 50, X + 150, Y + 150), 500, 0);
                // Numbering runs after AddFrame, so there is exactly one frame to number.
                Cad.NumberPages(tr, db, "hadpasa", "hadpasa");
            });
            return db;
        }

        /// <summary>
        /// Layer names match case-insensitively; a null layer returns every object of type T in
        /// model space.
        /// </summary>
        public static T[] All<T>(Transaction tr, Database db, string layer = null) where T : DBObject =>
            Cad.ModelSpace(tr, db, OpenMode.ForRead).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>()
                .Where(e => layer == null || e is Autodesk.AutoCAD.DatabaseServices.Entity x && x.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase)).ToArray();
    }
}
