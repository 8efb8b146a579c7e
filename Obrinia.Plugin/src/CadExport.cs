/*
 * Writes the drawing out as the check's files. The live database is scanned for the file kinds
 * that have entities; each kind in Files.Order is then either copied from the surveyor's attached
 * file or cut by Keep from a Wblock copy of the drawing and saved. The paths written gather in
 * ExportResult and are zipped together when asked, and one note tells which files came from the
 * surveyor and how many entities belonged to no file. The live database is only read; all erasing
 * happens in the copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Obrinia.Core;
using AcEntity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace Obrinia.Plugin
{
    /// <summary>The export: one DWG 2004 a file kind, the surveyor's files as they came, and a flat zip.</summary>
    internal static partial class Cad
    {
        /// <summary>
        /// Files lists every path written, in Files.Order order; Zip stays null unless a zip was
        /// asked for; Notes holds at most one line.
        /// </summary>
        public sealed class ExportResult
        {
            public List<string> Files = new List<string>();
            public string Zip;
            public List<string> Notes = new List<string>();
        }

        public static ExportResult Export(Database db, PlanInfo plan, string folder, string name, bool zip)
        {
            // The folder is made if needed; an attached file copied below overwrites a file of the
            // same name.
            Directory.CreateDirectory(folder);
            var r = new ExportResult();
            var kinds = new HashSet<FileKind>();
            int stray = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Preview and check marks are left out; every other entity either marks its
                // layer's kind as present or counts as stray.
                foreach (AcEntity e in Entities(tr, db).Where(e => !Drafting(e.Layer)))
                    if (Files.KindOfLayer(e.Layer) is FileKind k) kinds.Add(k); else stray++;
                tr.Commit();
            }
            var surveyor = new List<string>();
            foreach (FileKind k in Files.Order)
            {
                string attached = k == FileKind.Survey ? plan.SurveyFile : k == FileKind.Parcel ? plan.ParcelFile : "";
                // An existing attached file wins over the drawing for its kind, even when the
                // drawing has no entities of that kind; a path that no longer exists falls through
                // to export from the drawing.
                if (!string.IsNullOrEmpty(attached) && File.Exists(attached))
                {
                    // the surveyor's file is copied as it is, never opened and saved again
                    string own = Path.GetFileName(attached);
                    // The surveyor's own file name is kept when Package.NameRx accepts it;
                    // otherwise the standard name for the kind is used.
                    string target = Path.Combine(folder, Package.NameRx.IsMatch(own) ? own : Files.FileName(k, name));
                    File.Copy(attached, target, true);
                    r.Files.Add(target);
                    surveyor.Add(Path.GetFileName(target));
                    continue;
                }
                // Kinds with no entities are skipped, except Gvul and Plan, which are always
                // written, empty or not.
                if (!kinds.Contains(k) && k != FileKind.Gvul && k != FileKind.Plan) continue;
                string path = Path.Combine(folder, Files.FileName(k, name));
                // Wblock gives a full in-memory copy; Keep strips it down to this kind before it
                // is saved in AC1800 format and disposed.
                using (Database one = db.Wblock())
                {
                    Keep(one, k);
                    one.SaveAs(path, DwgVersion.AC1800);
                }
                r.Files.Add(path);
            }
            if (zip)
            {
                // The zip holds exactly the files listed in Files, copied and saved alike, named
                // after the safe form of name.
                r.Zip = Path.Combine(folder, Files.SafeName(name) + ".zip");
                Package.Zip(r.Files, r.Zip);
            }
            var note = new List<string>();
            // The surveyor files and the stray count go into a single note, joined and ended with
            // a full stop.
            if (surveyor.Count > 0) note.Add("מקובצי המודד, כמו שהם: " + string.Join(", ", surveyor));
            if (stray > 0) note.Add(stray + " ישויות בשכבות שלא שייכות לאף קובץ לא יוצאו");
            if (note.Count > 0) r.Notes.Add(string.Join(". ", note) + ".");
            return r;
        }

        /// <summary>
        /// The preview and check layers hold the plug-in's own marks and never go into a file.
        /// </summary>
        static bool Drafting(string layer) => Is(layer, Files.PreviewLayer) || Is(layer, Files.CheckLayer);

        /// <summary>Leaves in the copy only the entities of this kind, with the layers, blocks and text styles they use.</summary>
        static void Keep(Database db, FileKind kind)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Layer 0 is always kept; the other layers, block definitions and text styles kept
                // are those the remaining entities use, including layers and DBText styles inside
                // each kept block's definition and its attributes' styles.
                var layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0" };
                var blocks = new HashSet<ObjectId>();
                var styles = new HashSet<ObjectId>();
                foreach (AcEntity e in Entities(tr, db))
                {
                    // An entity of another kind, or on a drafting layer, is erased; the list being
                    // looped over is a snapshot and does not change.
                    if (Drafting(e.Layer) || Files.KindOfLayer(e.Layer) != kind) { e.UpgradeOpen(); e.Erase(); continue; }
                    layers.Add(e.Layer);
                    if (e is DBText t) styles.Add(t.TextStyleId);
                    if (e is MText m) styles.Add(m.TextStyleId);
                    if (!(e is BlockReference b)) continue;
                    blocks.Add(b.BlockTableRecord);
                    foreach (ObjectId id in b.AttributeCollection) styles.Add(((AttributeReference)tr.GetObject(id, OpenMode.ForRead)).TextStyleId);
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(b.BlockTableRecord, OpenMode.ForRead))
                    {
                        var d = (AcEntity)tr.GetObject(id, OpenMode.ForRead);
                        layers.Add(d.Layer);
                        if (d is DBText dt) styles.Add(dt.TextStyleId);
                    }
                }
                // Layer 0 is made current before layers are erased, since the current layer cannot
                // be erased.
                db.Clayer = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))["0"];
                foreach (ObjectId id in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    var b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Block definitions no kept entity inserts are erased; names starting with *
                    // are left, keeping model and paper space.
                    if (!b.Name.StartsWith("*") && !blocks.Contains(id)) { b.UpgradeOpen(); b.Erase(); }
                }
                foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (!layers.Contains(l.Name)) { l.UpgradeOpen(); l.Erase(); }
                }
                foreach (ObjectId id in (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))
                {
                    var s = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // The database's current text style is kept even when nothing uses it.
                    if (!styles.Contains(id) && id != db.Textstyle) { s.UpgradeOpen(); s.Erase(); }
                }
                tr.Commit();
            }
        }
    }
}
