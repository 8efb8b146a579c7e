/*
 * These are the plugin's commands. Each public entry runs its body through Guard, which logs the
 * command, turns any exception into a log entry, a report and a message box, and always refreshes
 * the panel. Most commands first take a fresh Ctx snapshot of the drawing from MakeCtx and show a
 * modal form that fills a request object. They then edit the database in short transactions and
 * print a one-line tally through Say. Static fields carry state between commands: a one-shot form
 * branch, the latest check summary per drawing, the surveyor's file names and the action queued
 * for MVTFIX. RunCheck is shared by MVTCHECK, MVTFIX and MVTEXPORT, so each of them rebuilds Rows
 * and the stored summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Obrinia.Core;
using Obrinia.Ui;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Obrinia.Plugin
{
    /// <summary>The plugin's commands. Each one reads the drawing, talks to the user, writes, commits, redraws.
    /// A command that escapes an exception dumps a .NET trace on the command line, so everything is guarded.</summary>
    internal static class Flows
    {
        // ---- guard, refresh, notices --------------------------------------------------------
        public static string NextBranch;
        /// <summary>
        /// Reads and clears NextBranch in one step, so a branch set from outside opens only the
        /// next form that is shown. The value is used up even when that form is cancelled, and
        /// later commands open on their default branch.
        /// </summary>
        private static string TakeBranch()
        {
            string b = NextBranch; NextBranch = null;
            return b;
        }

        /// <summary>
        /// The leading newline and the plugin tag start every message on a fresh command-line row,
        /// so it never runs into the prompt text.
        /// </summary>
        private static void Say(Editor ed, string s) { ed.WriteMessage("\nמבא\"ת: " + s); }

        /// <summary>
        /// A return inside the lambda only leaves the lambda. Hub.Refresh sits in finally, so the
        /// panel is refreshed after success, after an early return and after a failure alike. Work
        /// already committed in earlier transactions is not rolled back, which is why the message
        /// points the user to U.
        /// </summary>
        private static void Guard(string what, Action a)
        {
            Host.Log("cmd: " + what);
            try { a(); }
            catch (System.Exception e)
            {
                Host.Log(what + " failed: " + e);
                Host.Report(what, e);
                Host.Message("הפעולה לא הושלמה: " + e.Message + "\nמה שכבר נעשה נשאר בשרטוט, ו-U מחזיר אותו.");
            }
            finally { Hub.Refresh(); }
        }

        // ---- reading the drawing into the panel model ---------------------------------------
        private static readonly Dictionary<string, CheckSummary> last = new Dictionary<string, CheckSummary>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both sets compare case-insensitively. last keys a CheckSummary by the document's full
        /// name. attached holds the bare file names of the survey and parcel files from the latest
        /// check run with attachments. RunCheck clears attached and refills it only with non-empty
        /// names, so IsAttached(null) never matches.
        /// </summary>
        private static readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True when the file is the surveyor's: a rule finding in it must never be fixed.</summary>
        public static bool IsAttached(string file) { return attached.Contains(file ?? ""); }

        /// <summary>Last check given for this drawing, with whether and when it ran (for the status strip).</summary>
        public static CheckSummary LastCheck(Document doc)
        {
            CheckSummary s;
            // Returns a new, default CheckSummary when there is no document or when this drawing
            // has not been checked since the plugin loaded.
            return doc != null && last.TryGetValue(doc.Name, out s) ? s : new CheckSummary();
        }

        /// <summary>
        /// Builds the panel model inside one read transaction. It collects the plan record, drawing
        /// name, blue line, cells, print frames, per-kind entity counts, the last lot number and
        /// how many closed polylines are preselected. Every command calls it again before showing
        /// its form, so the form always reflects the drawing as it is at that moment.
        /// </summary>
        private static Ctx MakeCtx(Document doc)
        {
            Database db = doc.Database;
            var c = new Ctx
            {
                Dark = Host.Dark(),
                AnimDir = Host.Shared("anim"),
                RecentCodes = Prefs.Recent(),
                LastCheck = LastCheck(doc),
                Help = delegate(string topic) { Host.OpenUrl("https://help.example/obrinia/help/" + topic); },
            };
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                c.Plan = Cad.ReadPlan(tr, db);
                // doc.Name is the full path for a saved drawing, so only the bare name without
                // extension reaches the panel.
                c.DrawingName = Path.GetFileNameWithoutExtension(doc.Name) ?? "";
                // A drawing that was never saved has no rooted name and gets no default folder.
                // Otherwise C:\plans\a.dwg gives C:\plans\obrinia.
                if (string.IsNullOrEmpty(c.Plan.Folder) && Path.IsPathRooted(doc.Name))
                    c.Plan.Folder = Path.Combine(Path.GetDirectoryName(doc.Name) ?? "", "obrinia");
                c.Blue = Cad.Blue(tr, db, out c.BlueOpen);
                // Cells whose polyline id is null are left out, so a cell block without its
                // polyline never appears in the list. Handle.ToString gives the hexadecimal handle
                // that the panel uses as the key.
                foreach (CellRef x in Cad.Cells(tr, db).Where(k => !k.Poly.IsNull))
                    c.Cells.Add(new CellInfo { Handle = x.Poly.Handle.ToString(), No = x.No, Code = x.Code, Area = x.Area, X = x.At.X, Y = x.At.Y });
                foreach (var f in Cad.Frames(tr, db, "hadpasa", "hadpasa"))
                {
                    BlockReference b = f.Item2;
                    // A frame with no block reference is still counted, with scale and size set to
                    // 0. Attribute text that does not parse as an integer also becomes 0 through
                    // Int.
                    c.Frames.Add(new FrameInfo { Scale = b == null ? 0 : Int(Cad.Attr(tr, b, "SCALE")), Size = b == null ? 0 : Int(Cad.Attr(tr, b, "SIZE")) });
                }
                foreach (ObjectId id in Cad.ModelSpace(tr, db, OpenMode.ForRead))
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    // Entities on the preview and check-mark layers are skipped, so markers drawn
                    // by the plugin never inflate the counts.
                    if (ent == null || ent.Layer.Equals(Files.PreviewLayer, StringComparison.OrdinalIgnoreCase)
                        || ent.Layer.Equals(Files.CheckLayer, StringComparison.OrdinalIgnoreCase)) continue;
                    FileKind? k = Files.KindOfLayer(ent.Layer);
                    // A layer that maps to no file kind is counted as Loose, and that entity is
                    // not counted per kind.
                    if (!k.HasValue) { c.Loose++; continue; }
                    // Increments the per-kind counter, starting from 0 the first time a kind is
                    // seen.
                    int n; c.Counts[k.Value] = (c.Counts.TryGetValue(k.Value, out n) ? n : 0) + 1;
                    // the last lot number read off the drawing
                    var blk = ent as BlockReference;
                    // Block references are visited in model-space order, so the lot number of the
                    // last one read wins. A missing attribute keeps the previous value.
                    if (blk != null && blk.Layer == "1601") c.LastGush = Cad.Attr(tr, blk, "LOT_NUM") ?? c.LastGush;
                }
                // closed polylines the user has pre-selected
                PromptSelectionResult sel = doc.Editor.SelectImplied();
                // The pick-first set is read without being cleared here. A polyline counts as
                // closed when its Closed flag is set, or when it has at least three vertices and
                // its last vertex lies within 0.01 units of the first. For example, a four-vertex
                // polyline ending 0.005 from its start counts. Objects that are not polylines are
                // ignored.
                if (sel.Status == PromptStatus.OK && sel.Value != null)
                    c.SelectedClosed = sel.Value.GetObjectIds().Count(id =>
                    {
                        var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                        return pl != null && (pl.Closed || (pl.NumberOfVertices > 2 && pl.GetPoint2dAt(0).GetDistanceTo(
                            pl.GetPoint2dAt(pl.NumberOfVertices - 1)) < 0.01));
                    });
                tr.Commit();
            }
            return c;
        }

        /// <summary>
        /// Trims the text and parses it as an invariant integer. Null, blank, decimal text such as
        /// "12.5" and values out of the int range all give 0.
        /// </summary>
        private static int Int(string s) { int n; return int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0; }

        // ---- an unset-up drawing is set up first, so any plan command works from any template --
        private static bool NeedSetup(Document doc, Ctx c)
        {
            // Returns true only when setup stopped on missing support files, which tells the
            // caller to abort. An already set-up drawing returns false at once. A fresh setup
            // prints the scale that was applied and lets the command go on.
            if (c.Plan.SetUp) return false;
            string what = Cad.Setup(doc.Database, Host.Support, c.Plan);
            // Missing files are detected by matching a word in Setup's report text. If the wording
            // of that report changes, the check silently stops firing.
            if (what.Contains("חסרים")) { MissingFiles(what); return true; }
            Say(doc.Editor, "השרטוט הוגדר כתכנית מבא\"ת (1:" + c.Plan.Scale + "). מספר תכנית וקנה מידה: «הגדרת תכנית».");
            return false;
        }

        /// <summary>
        /// Tells the user that some official files were not found in the installation and that the
        /// plugin should be reinstalled.
        /// </summary>
        private static void MissingFiles(string msg)
        {
            Host.Message("חלק מהקבצים הרשמיים לא נמצאו בהתקנה:\n" + msg + "\nהתקן מחדש את התוסף.");
        }

        /// <summary>Uses the current selection when it fits, otherwise asks for one.</summary>
        private static ObjectId[] Pick(Editor ed, string prompt, string types)
        {
            // types is a comma-separated list of DXF names, such as "LWPOLYLINE,INSERT". The same
            // string serves as the set that filters the preselection and as the DxfCode.Start
            // filter, which accepts comma-separated names.
            HashSet<string> allowed = new HashSet<string>(types.Split(','), StringComparer.OrdinalIgnoreCase);
            PromptSelectionResult sel = ed.SelectImplied();
            if (sel.Status == PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
            {
                // Filters on ObjectClass.DxfName, which needs no transaction or opened object.
                ObjectId[] keep = sel.Value.GetObjectIds()
                    .Where(id => allowed.Contains(id.ObjectClass.DxfName)).ToArray();
                // The preselection is cleared whether or not anything matched, so leftover grips
                // do not carry into the next prompt.
                ed.SetImpliedSelection(new ObjectId[0]);
                // When nothing preselected has an allowed type, it falls through to an
                // interactive, filtered prompt.
                if (keep.Length > 0) return keep;
            }
            PromptSelectionResult r = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nמבא\"ת: " + prompt },
                new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, types) }));
            // A cancelled or failed prompt gives an empty array. Callers either test its length or
            // simply loop over nothing.
            return r.Status != PromptStatus.OK ? new ObjectId[0] : r.Value.GetObjectIds();
        }

        // ================== MVTPLAN: setup ==================
        public static void Plan()
        {
            Guard("MVTPLAN", () =>
            {
                Document doc = Host.Doc;
                if (doc == null) return;
                Ctx c = MakeCtx(doc);
                PlanRequest q = new PlanRequest();
                // Cancelling the form ends the command before anything is written.
                if (!Host.ShowModal(Forms.Plan(c, q, TakeBranch()))) return;
                PlanInfo p = c.Plan;
                // The surveyor branch only stores the two attachment paths in the plan record. It
                // does not run setup or touch number or scale.
                if (q.Branch == "surveyor")
                {
                    p.SurveyFile = q.SurveyFile; p.ParcelFile = q.ParcelFile;
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    { Cad.WritePlan(tr, doc.Database, p); tr.Commit(); }
                    Say(doc.Editor, "קבצי המודד נשמרו בתכנית."); return;
                }
                p.Number = q.Number; p.Scale = q.Scale;
                // Setup runs here even on a drawing that is already set up, so the new number and
                // scale are applied again.
                string what = Cad.Setup(doc.Database, Host.Support, p);
                // The plan number is shown only when it is non-empty. For example, "1:1250."
                // follows directly when no number is set.
                Say(doc.Editor, "תכנית " + (p.Number.Length > 0 ? p.Number + ", " : "") + "1:" + p.Scale + ". " + what + ".");
                if (what.Contains("חסרים")) MissingFiles(what);
            });
        }

        // Drawing the blue lines in the zone ourselves, when they are not digitized yet.
        private static ObjectId[] DrawPolyline(Editor ed, Database db, string layer)
        {
            // Each accepted point is committed in its own transaction. The polyline therefore
            // appears once the second point is given and grows on screen with every click. Esc,
            // Enter and the C keyword all end the loop, because none of them returns an OK status.
            PromptPointResult first = ed.GetPoint("\nמבא\"ת: נקודה ראשונה: ");
            if (first.Status != PromptStatus.OK) return new ObjectId[0];
            List<Point2d> v = new List<Point2d> { new Point2d(first.Value.X, first.Value.Y) };
            ObjectId id = ObjectId.Null;
            while (true)
            {
                var opt = new PromptPointOptions("\nמבא\"ת: הנקודה הבאה [C = סגור, Enter = סיום]: ")
                { UseBasePoint = true, BasePoint = new Point3d(v[v.Count - 1].X, v[v.Count - 1].Y, 0), AllowNone = true };
                opt.Keywords.Add("C");
                PromptPointResult r = ed.GetPoint(opt);
                if (r.Status != PromptStatus.OK) break;
                var p = new Point2d(r.Value.X, r.Value.Y);
                // Clicking back onto the start after three or more vertices ends the loop. That
                // closing point is not added, because setting Closed later joins the last vertex
                // to the first.
                if (v.Count >= 3 && p.GetDistanceTo(v[0]) < 1e-6) break;     // snapping onto the start closed it
                v.Add(p);
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline pl;
                    if (id.IsNull)
                    {
                        // The layer is made sure of, with colour 7, only when the first segment
                        // creates the polyline.
                        Cad.Layer(tr, db, layer, 7);
                        pl = new Polyline { Layer = layer };
                        for (int i = 0; i < v.Count; i++) pl.AddVertexAt(i, v[i], 0, 0, 0);
                        Cad.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
                        id = pl.ObjectId;
                    }
                    else
                    {
                        pl = (Polyline)tr.GetObject(id, OpenMode.ForWrite);
                        pl.AddVertexAt(pl.NumberOfVertices, p, 0, 0, 0);
                    }
                    tr.Commit();
                }
            }
            // A lone first point creates nothing and returns an empty array. With two vertices,
            // the open line's id is returned without closing it.
            if (id.IsNull || v.Count < 3)
            {
                if (!id.IsNull) return new[] { id };
                return new ObjectId[0];
            }
            using (Transaction tr = db.TransactionManager.StartTransaction())
            { ((Polyline)tr.GetObject(id, OpenMode.ForWrite)).Closed = true; tr.Commit(); }
            return new[] { id };
        }

        // ================== MVTGVUL: work zone ==================
        public static void Gvul()
        {
            Guard("MVTGVUL", () =>
            {
                Document doc = Host.Doc;
                if (doc == null) return;
                Ctx c = MakeCtx(doc);
                GvulRequest q = new GvulRequest();
                if (!Host.ShowModal(Forms.Gvul(c, q, TakeBranch()))) return;
                Editor ed = doc.Editor;
                Database db = doc.Database;
                // The draw branch lets the user sketch the line, while the other branch picks
                // existing lightweight polylines. Both return ids of Polyline objects, so the cast
                // below holds.
                var ids = q.Branch == "draw" ? DrawPolyline(ed, db, "pgvul1")
                        : Pick(ed, "בחר את הקו הכחול (פוליליין): ", "LWPOLYLINE");
                if (ids.Length == 0) return;
                int closed = 0, gap = 0; double total = 0;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        // Every picked line is moved to pgvul1 before the close test, so even the
                        // ones that fail end up on that layer, as the message says.
                        var it = (Polyline)tr.GetObject(id, OpenMode.ForWrite);
                        Cad.ToLayer(tr, db, it, "pgvul1");
                        // A gap above 0.01 units, which the message calls 1 cm, leaves the line
                        // open. It is counted in gap and adds nothing to the area.
                        if (!Cad.Close(it, .01)) { ++gap; continue; }
                        Cad.Dedupe(it);
                        // Area is in square drawing units. The message divides by 1000 to show
                        // dunams, so 25,400 becomes 25.4.
                        total += Cad.Area(it); ++closed;
                    }
                    PlanInfo p = Cad.ReadPlan(tr, db);
                    // The scale is written to the plan only when the user asked for it and at
                    // least one line closed with a positive area.
                    if (q.SetScale && total > 0) { p.Scale = ScaleTable.Suggest(total); Cad.WritePlan(tr, db, p); }
                    tr.Commit();
                }
                Say(ed, closed + " קווים כחולים, " + (total / 1000).ToString("0.###", CultureInfo.InvariantCulture)
                    + " דונם" + (q.SetScale && total > 0 ? ", קנה מידה 1:" + ScaleTable.Suggest(total) : "") + ".");
                if (gap > 0) Host.Message(gap + " קווים לא נסגרו: הפער בין ההתחלה לסוף גדול מ-1 ס\"מ. הם בשכבה pgvul1; סגור אותם ובחר שוב.");
            });
        }

        // ================== MVTCELL ==================
        public static void Cell()
        {
            Guard("MVTCELL", () =>
            {
                Document doc = Host.Doc;
                if (doc == null) return;
                Ctx c = MakeCtx(doc);
                CellRequest q = new CellRequest();
                if (!Host.ShowModal(Forms.Cell(c, q, TakeBranch()))) return;
                Editor ed = doc.Editor;
                Database db = doc.Database;
                // Every branch except colours sets the drawing up first. Colours only changes the
                // display and needs no plan.
                if (q.Branch != "colors" && NeedSetup(doc, c)) return;
                switch (q.Branch)
                {
                    case "renumber":
                        // Renumbering runs in one transaction, and the count printed is whatever
                        // Cad.Renumber returns.
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        { int n = Cad.Renumber(tr, db); tr.Commit(); Say(ed, n + " תאים קיבלו מספר חדש."); }
                        break;
                    case "colors":
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        { int n = Cad.Colors(tr, db, q.Show); tr.Commit();
                          Say(ed, q.Show ? n + " תאים צבועים לפי הייעוד (תצוגה בלבד)." : "הצבעים הוסתרו."); }
                        break;
                    case "code":
                    {
                        // Either the polyline or the block of a cell may be picked. Both are
                        // matched against the same Cells list.
                        ObjectId[] ids = Pick(ed, "בחר תאים (הפוליליין או הבלוק): ", "LWPOLYLINE,INSERT");
                        int changed = 0;
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            var all = Cad.Cells(tr, db);
                            foreach (ObjectId id in ids)
                            {
                                CellRef cc = all.FirstOrDefault(x => x.Poly == id || x.Block == id);
                                // Picks that match no cell, or a cell with no block, are skipped
                                // silently and not counted.
                                if (cc == null || cc.Block.IsNull) continue;
                                Cad.SetAttr(tr, (BlockReference)tr.GetObject(cc.Block, OpenMode.ForRead), "CODE",
                                    q.Code.Value.ToString(CultureInfo.InvariantCulture));
                                ++changed;
                            }
                            if (q.Colors) Cad.Colors(tr, db, true);
                            tr.Commit();
                        }
                        // The code is recorded with Prefs even when no cell changed.
                        Prefs.UseCode(q.Code.Value);
                        Say(ed, changed + " תאים קיבלו ייעוד " + q.Code + ".");
                        break;
                    }
                    default:
                    {
                        List<string> made = new List<string>(), fail = new List<string>();
                        List<string> existing = c.Cells.Select(x => x.No).ToList();
                        // The first cell of a run takes the number typed in the form, if there is
                        // one, and later cells take the next free number. Every number handed out
                        // is appended to existing, so one run never repeats a number. The second
                        // argument passes whether the code is 999.
                        Func<string> nextNo = () =>
                        {
                            string n = made.Count == 0 && q.No.Length > 0 ? q.No : Cells.Next(existing, q.Code == 999);
                            existing.Add(n); return n;
                        };
                        if (q.Branch == "inside")
                        {
                            while (true)
                            {
                                PromptPointResult pt = ed.GetPoint(new PromptPointOptions("\nמבא\"ת: לחץ בתוך שטח שסגור בקווים [Enter = סיום]: ") { AllowNone = true });
                                if (pt.Status != PromptStatus.OK) break;
                                // Islands are not detected. Only the first polyline in the result
                                // is used, and any other objects are disposed because they never
                                // enter the database.
                                DBObjectCollection rings = ed.TraceBoundary(pt.Value, false);
                                Polyline region = rings == null ? null
                                    : rings.Cast<DBObject>().OfType<Polyline>().FirstOrDefault();
                                // A null result is replaced by an empty collection, so the dispose
                                // loop below can run safely.
                                if (rings == null) rings = new DBObjectCollection();
                                foreach (DBObject o in rings) if (o != region) o.Dispose();
                                if (region == null) { Say(ed, "לא נמצא שטח סגור סביב הנקודה."); continue; }
                                // Each click gets its own transaction, so cells made earlier stay
                                // in the drawing if a later click fails.
                                using (Transaction tr = db.TransactionManager.StartTransaction())
                                {
                                    Cad.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(region); tr.AddNewlyCreatedDBObject(region, true);
                                    string no = nextNo();
                                    Cad.MakeCell(tr, db, region, no, q.Code.Value, c.Plan.Scale);
                                    tr.Commit(); made.Add(no);
                                }
                                Say(ed, "תא " + made.Last() + " נוצר.");
                            }
                        }
                        else
                        {
                            ObjectId[] ids = Pick(ed, "בחר פוליליינים סגורים: ", "LWPOLYLINE");
                            // All picked polylines share one transaction. An exception other than
                            // InvalidOperationException leaves it uncommitted, so none of this
                            // pick's cells are kept.
                            using (Transaction tr = db.TransactionManager.StartTransaction())
                            {
                                foreach (ObjectId id in ids)
                                {
                                    var pl = (Polyline)tr.GetObject(id, OpenMode.ForWrite);
                                    try
                                    {
                                        string no = nextNo();
                                        Cad.MakeCell(tr, db, pl, no, q.Code.Value, c.Plan.Scale);
                                        made.Add(no);
                                    }
                                    catch (InvalidOperationException e) { fail.Add(pl.Handle + ": " + e.Message); existing.RemoveAt(existing.Count - 1); }
                                }
                                tr.Commit();
                            }
                        }
                        // Colours are refreshed only when at least one cell was created.
                        if (made.Count > 0 && q.Colors) using (Transaction tr = db.TransactionManager.StartTransaction()) { Cad.Colors(tr, db, true); tr.Commit(); }
                        Prefs.UseCode(q.Code.Value);
                        Say(ed, made.Count + " תאים נוצרו (" + Theme.Few(made, 6) + "), ייעוד " + q.Code + ".");
                        // Only the first six failures are listed, and each is shown with its
                        // polyline handle.
                        if (fail.Count > 0) Host.Message(fail.Count + " פוליליינים לא הפכו לתא:\n" + string.Join("\n", fail.Take(6)));
                        break;
                    }
                }
            });
        }

        // ================== MVTFRAME ==================
        public static void Frame()
        {
            Guard("MVTFRAME", () =>
            {
                Document doc = Host.Doc;
                if (doc == null) return;
                Ctx c = MakeCtx(doc);
                // The scale in the form starts from the plan's scale.
                FrameRequest q = new FrameRequest { Scale = c.Plan.Scale };
                if (!Host.ShowModal(Forms.Frame(c, q, TakeBranch()))) return;
                if (NeedSetup(doc, c)) return;
                Editor ed = doc.Editor;
                Database db = doc.Database;
                // The frame width and height come from the chosen scale and paper size.
                FrameSize size = FrameLayout.Size(q.Scale, q.Size);
                if (q.Branch == "single")
                {
                    PromptPointResult p = ed.GetPoint("\nמבא\"ת: הפינה השמאלית התחתונה של המסגרת: ");
                    if (p.Status != PromptStatus.OK) return;
                    // In the single branch the clicked point is the lower-left corner, and the
                    // rectangle extends by the frame size. In the other branches the form has
                    // already filled q.Layout.
                    q.Layout = new List<FrameRect> { new FrameRect(p.Value.X, p.Value.Y, p.Value.X + size.W, p.Value.Y + size.H) };
                }
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // Existing frames are deleted only for an automatic layout with replace set.
                    if (q.Branch == "auto" && q.Replace) Cad.DeleteFrames(tr, db);
                    foreach (FrameRect f in q.Layout) Cad.AddFrame(tr, db, f, q.Scale, q.Size);
                    // Pages are renumbered across every frame in the drawing, so the total
                    // includes frames that were already there.
                    int n = Cad.NumberPages(tr, db, "hadpasa", "hadpasa");
                    tr.Commit();
                    Say(ed, q.Layout.Count + " מסגרות נוספו, " + n + " גיליונות בסך הכל.");
                }
            });
        }

        // ================== MVTPARCEL ==================
        public static void Parcel()
        {
            Guard("MVTPARCEL", () =>
            {
                Document doc = Host.Doc;
                if (doc == null) return;
                Ctx c = MakeCtx(doc);
                ParcelRequest q = new ParcelRequest();
                if (!Host.ShowModal(Forms.Parcel(c, q, TakeBranch()))) return;
                if (NeedSetup(doc, c)) return;
                Editor ed = doc.Editor;
                Database db = doc.Database;
                PromptEntityOptions o = new PromptEntityOptions("\nמבא\"ת: בחר פוליליין: ");
                // The exact-match flag limits picking to lightweight polylines.
                o.SetRejectMessage("\nרק פוליליין."); o.AddAllowedClass(typeof(Polyline), true);
                PromptEntityResult r = ed.GetEntity(o);
                if (r.Status != PromptStatus.OK) return;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var pl = (Polyline)tr.GetObject(r.ObjectId, OpenMode.ForWrite);
                    // The three branches add a lot, add a parcel, or move the polyline onto an
                    // entity layer.
                    if (q.Branch == "gush") { Cad.MakeGush(tr, db, pl, q.Lot, q.Suffix, q.Status, q.Analytic, c.Plan.Scale); Say(ed, "גוש " + q.Lot + " נוסף."); }
                    else if (q.Branch == "parcel") { Cad.MakeParcel(tr, db, pl, q.ParcelNo, q.Lot, q.Suffix, q.LegalArea, c.Plan.Scale); Say(ed, "חלקה " + q.ParcelNo + " בגוש " + q.Lot + " נוספה."); }
                    else
                    {
                        // A layer missing from the catalogue gives null. It is then treated as a
                        // polygon layer, which requires a closed polyline.
                        LayerSpec spec = Core.Catalog.Layer(FileKind.Entity, q.Layer);
                        bool isLine = spec != null && spec.Kind == LayerKind.Line;
                        if (isLine && q.Inset)
                        {
                            // The rubber band starts at the picked point, and the click chooses
                            // which side the inset goes to. An offset of 0.001 units is one
                            // millimetre, since the code uses metres.
                            PromptPointResult inside = ed.GetPoint(new PromptPointOptions("\nמבא\"ת: לחץ בצד הפנימי: ") { UseBasePoint = true, BasePoint = r.PickedPoint });
                            // Returning here, or after the close test below, disposes the
                            // transaction without committing it, so nothing from this command is
                            // kept.
                            if (inside.Status != PromptStatus.OK) return;
                            Cad.Inset(tr, db, pl, new Pt(inside.Value.X, inside.Value.Y), q.Layer, 0.001);  // one millimetre
                            Say(ed, "קו מקביל 1 מ\"מ פנימה נוסף בשכבה " + q.Layer + ".");
                        }
                        else
                        {
                            if (!isLine && !Cad.Close(pl, .01)) { Host.Message("ישות פוליגונלית חייבת להיות פוליליין סגור."); return; }
                            Cad.ToLayer(tr, db, pl, q.Layer);
                            Say(ed, "הישות עברה לשכבה " + q.Layer + ".");
                        }
                    }
                    tr.Commit();
                }
            });
        }

        // ---- attachments and the view ------------------------------------------------------
        public static void Check()
        {
            Guard("MVTCHECK", () =>
            {
                Document doc = Host.Doc;
                if (doc == null) return;
                Ctx c = MakeCtx(doc);
                // The attachments checkbox starts from the previous run's choice. That choice is
                // saved back after the form closes and is reused by MVTFIX's recheck.
                CheckRequest q = new CheckRequest { Attached = lastAttached };
                if (!Host.ShowModal(Forms.Check(c, q))) return;
                lastAttached = q.Attached;
                RunCheck(doc, q.Attached, q.Marks, true);
            });
        }

        /// <summary>
        /// Attachments are included by default until the user turns them off.
        /// </summary>
        private static bool lastAttached = true;

        /// <summary>Rows of the last check.</summary>
        public static List<CheckRow> Rows = new List<CheckRow>();

        /// <summary>
        /// Reads the plan and the submission in one transaction, and collects stray entities and
        /// unread files into the two lists. It validates outside the transaction, then draws or
        /// clears the markers, stores the summary, rebuilds Rows, and optionally opens the results
        /// window. The command-line tally is printed whether or not the window is shown.
        /// </summary>
        private static CheckSummary RunCheck(Document doc, bool withAttached, bool marks, bool show)
        {
            Database db = doc.Database;
            List<Obrinia.Core.Entity> stray = new List<Obrinia.Core.Entity>();
            List<string> unread = new List<string>();
            Submission sub; PlanInfo plan;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                plan = Cad.ReadPlan(tr, db);
                sub = Cad.Submission(tr, db, plan, withAttached, stray, unread);
                tr.Commit();
            }
            List<Finding> findings = Validator.Run(sub);
            // attached is cleared even when attachments are off. A check without them therefore
            // lets every finding count as fixable again.
            attached.Clear();
            if (withAttached)
                foreach (string f in new[] { plan.SurveyFile, plan.ParcelFile })
                    if (!string.IsNullOrEmpty(f)) attached.Add(Path.GetFileName(f));
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // With marks off, earlier markers are removed, so the drawing never shows findings
                // from an older check.
                if (marks) Cad.Marks(tr, db, findings); else Cad.ClearMarks(tr, db);
                tr.Commit();
            }
            CheckSummary sum = new CheckSummary
            {
                Ran = true, When = DateTime.Now,
                Errors = findings.Count(f => f.Severity == Severity.Error),
                Warnings = findings.Count(f => f.Severity == Severity.Warning),
                Infos = findings.Count(f => f.Severity == Severity.Info),
            };
            // The summary is stored under the document's full name, and LastCheck reads it from
            // there.
            last[doc.Name] = sum;
            Rows = findings.Select(f => new CheckRow
            {
                Finding = f,
                Fixable = !IsAttached(f.File) && Cad.CanFix(f),   // a file the surveyor brought is never repaired
                Ask = Fixes.NeedsApproval(f.RuleId),
            }).ToList();
            string text = "נבדקו " + sub.Files.Count + " קבצים" + (attached.Count > 0 ? " (מהם " + attached.Count + " של המודד)" : "") + ".";
            if (stray.Count > 0) text += " " + stray.Count + " ישויות בשכבות שלא שייכות לאף קובץ לא נבדקו ולא ייוצאו.";
            if (unread.Count > 0) text += " לא נקרא: " + string.Join("; ", unread);
            if (show) Results.Show(Rows, "בדיקה " + sum.When.ToString("dd.MM HH:mm") + " · תכנית " + (plan.Number.Length > 0 ? plan.Number : "ללא מספר"), text);
            Say(doc.Editor, sum.Errors + " שגיאות, " + sum.Warnings + " אזהרות, " + sum.Infos + " הערות.");
            return sum;
        }

        /// <summary>What the next MVTFIX run does.</summary>
        public enum Pending { Fix, Recheck, Clear }
        /// <summary>
        /// FixPending reads Next and NextRows once and resets them before acting. A failure
        /// part-way through therefore never replays the same action on the next run.
        /// </summary>
        public static Pending Next = Pending.Recheck;
        public static List<CheckRow> NextRows = new List<CheckRow>();

        // ================== the pending action after MVTCHECK ==================
        public static void FixPending()
        {
            Guard("MVTFIX", () =>
            {
                Document doc = Host.Doc;
                if (doc == null) return;
                Pending what = Next; List<CheckRow> rows = NextRows;
                Next = Pending.Recheck; NextRows = new List<CheckRow>();
                // Clear only removes the markers and returns without rechecking.
                if (what == Pending.Clear)
                { using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) { Cad.ClearMarks(tr, doc.Database); tr.Commit(); } return; }
                if (what == Pending.Fix)
                {
                    Database db = doc.Database;
                    var done = new List<string>();
                    int keptForApproval = 0, locked = 0;
                    // Fixes that need no approval are applied straight away, and each one that
                    // hits a locked layer is counted.
                    foreach (CheckRow r in rows.Where(r => !Fixes.NeedsApproval(r.Finding.RuleId)))
                    { bool l; string w = Cad.Apply(db, r.Finding, out l); if (w != null) done.Add(w); if (l) ++locked; }
                    var propose = rows.Where(r => Fixes.NeedsApproval(r.Finding.RuleId)).ToList();
                    // In a layout's paper space, where TileMode is off and CVPORT is 1, no preview
                    // can be shown. Every approval row is then counted as skipped and none of them
                    // is applied.
                    if (propose.Count > 0 && !db.TileMode && Convert.ToInt32(AcApp.GetSystemVariable("CVPORT")) == 1)
                    { keptForApproval += propose.Count; propose.Clear(); Host.Message("תיקונים שמשנים את השרטוט מוצגים לאישור רק במודל. עוברים למודל ומתקנים שוב."); }
                    var allowed = new HashSet<string>();
                    for (int i = 0; i < propose.Count; i++)
                    {
                        Finding f = propose[i].Finding;
                        // Once a rule has been approved for all, its later rows are applied
                        // without a preview.
                        if (allowed.Contains(f.RuleId)) { bool l; string w = Cad.Apply(db, f, out l); if (w != null) done.Add(w); if (l) ++locked; continue; }
                        Cad.FixPreview pr = Cad.Preview(db, f);                  // draw it first, then ask
                        if (pr.Locked) { ++locked; continue; }
                        if (pr.What == null) continue;
                        // A preview with nothing drawn or no extents cannot be shown. It is erased
                        // and counted as skipped, while a preview that returns no description is
                        // dropped without being counted.
                        if (pr.Ids.Count == 0 || pr.Box == null) { Cad.ErasePreview(db, pr.Ids); ++keptForApproval; continue; }
                        // Stop is the default, so closing the approval dialog without a choice
                        // stops the loop.
                        Approval choice = Approval.Stop;
                        try
                        {
                            Cad.ZoomTo(doc.Editor, pr.Box.Value);
                            // Counts this row and the later rows with the same rule. For rules A,
                            // B, A, A at i = 2, the count is 2.
                            int remaining = propose.Skip(i).Count(x => x.Finding.RuleId == f.RuleId);
                            Host.ShowModal(Forms.Approve(Host.Dark(), f.RuleId, pr.What, remaining, delegate(Approval a) { choice = a; }));
                        }
                        finally { Cad.ErasePreview(db, pr.Ids); }
                        // Stop ends the whole loop. The remaining rows are neither applied nor
                        // counted as skipped.
                        if (choice == Approval.Stop) break;
                        if (choice == Approval.Skip) { ++keptForApproval; continue; }
                        if (choice == Approval.All) allowed.Add(f.RuleId);
                        bool wasLocked; string done1 = Cad.Apply(db, f, out wasLocked); if (done1 != null) done.Add(done1); if (wasLocked) ++locked;
                    }
                    // Areas are recomputed once, after all fixes are in.
                    using (Transaction tr = db.TransactionManager.StartTransaction()) { Cad.UpdateAreas(tr, db); tr.Commit(); }
                    // Repeated fix descriptions are grouped, so three identical ones read as "text
                    // (×3)". Only the first five groups are printed.
                    var grouped = done.GroupBy(x => x).Select(g => g.Count() > 1 ? g.Key + " (×" + g.Count() + ")" : g.Key);
                    Say(doc.Editor, (done.Count > 0 ? "תוקן: " + string.Join("; ", grouped.Take(5)) : "לא תוקן דבר.") + (keptForApproval > 0 ? " " + keptForApproval + " דולגו בלי אישור." : ""));
                    if (locked > 0) Host.Message(locked + " דולגו: שכבה נעולה. פותחים את הנעילה ומתקנים שוב.");
                }
                // Fix and Recheck both end with a full check that shows markers and the window,
                // using the last attachments choice.
                RunCheck(doc, lastAttached, true, true);
            });
        }

        // ================== MVTEXPORT ==================
        public static void Export()
        {
            Guard("MVTEXPORT", () =>
            {
                Document doc = Host.Doc;
                if (doc == null) return;
                // Checking first, with attachments, no markers and no window, makes the MakeCtx
                // call below carry fresh error counts into the report. It also clears any markers
                // left in the drawing.
                RunCheck(doc, true, false, false);
                Ctx c = MakeCtx(doc);
                ExportRequest q = new ExportRequest();
                if (!Host.ShowModal(Forms.Export(c, q))) return;
                // The export runs before the folder is saved. If it throws, the plan keeps its
                // previous folder.
                Cad.ExportResult r = Cad.Export(doc.Database, c.Plan, q.Folder, q.Name, q.Zip);
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The chosen folder is stored in the plan record, so MakeCtx pre-fills it next
                    // time.
                    PlanInfo p = Cad.ReadPlan(tr, doc.Database); p.Folder = q.Folder; Cad.WritePlan(tr, doc.Database, p); tr.Commit();
                }
                // Reads each written file's header and lists those whose version string is neither
                // of the two accepted values. The report shows this list as a warning.
                var old = r.Files.Where(f => { string v = Package.DwgVersion(Head(f)); return v != "AC1015" && v != "AC1018"; })
                    .Select(Path.GetFileName).ToList();
                Say(doc.Editor, r.Files.Count + " קבצים" + (r.Zip != null ? " ו-" + Path.GetFileName(r.Zip) : "") + " ב-" + q.Folder);
                // The report shows the file, ZIP and error counts and lists every file name
                // together with the export notes. Its button opens the output folder.
                Host.ShowModal(Forms.Report(c, "ייצוא להגשה", "נשמרו " + r.Files.Count + " קבצים" + (r.Zip != null ? " ו-ZIP" : ""), "export",
                    "מעלים את ה-ZIP במערכת: «הזנת התכנית › קליטת קבצי תשריט מצב מוצע» (SI120). הבדיקה בשרת לוקחת כיום.",
                    new[] { (r.Files.Count.ToString(), "קובצי DWG", Theme.Tone.Ok), (r.Zip != null ? "1" : "0", "ZIP שטוח", Theme.Tone.Ok),
                            (c.LastCheck.Errors.ToString(), "שגיאות בבדיקה", c.LastCheck.Errors > 0 ? Theme.Tone.Error : Theme.Tone.Ok) },
                    "הקבצים", r.Files.Select(Path.GetFileName).Concat(r.Zip != null ? new[] { Path.GetFileName(r.Zip) } : new string[0]).Concat(r.Notes),
                    old.Count > 0 ? "גרסת הקובץ לא 2004: " + string.Join(", ", old) : null,
                    "פתח את התיקייה", delegate { Host.OpenUrl(q.Folder); }));
            });
        }

        /// <summary>
        /// Reads at most six bytes. A shorter read leaves the remaining bytes at zero, and any I/O
        /// error returns null.
        /// </summary>
        private static byte[] Head(string f) { try { var b = new byte[6]; using (var s = File.OpenRead(f)) s.Read(b, 0, 6); return b; } catch { return null; } }
    }
}
