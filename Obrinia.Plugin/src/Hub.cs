/*
 * Builds one AutoCAD palette with two panes and keeps them in static fields for the session: a hub
 * pane showing a snapshot of the active drawing, and a check pane listing findings. Pane events do
 * not do the work themselves. They store the request in Flows fields (NextBranch, Next, NextRows)
 * and then send a command string to the active document. Open must build the panes before Results
 * loads rows into them. Refresh does nothing until Open has created the hub. The snapshot combines
 * a read transaction on the drawing with the last check summary Flows holds for that document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Obrinia.Core;
using Obrinia.Ui;

namespace Obrinia.Plugin
{
    /// <summary>The palette: the hub pane, which runs the tasks, and the check pane, which shows and fixes findings.</summary>
    internal static class Hub
    {
        static PaletteSet set;
        static HubPane hub;
        static CheckPane check;

        public static void Open()
        {
            // The panes, their handlers and the palette set are built only on the first call;
            // later calls just make the palette visible again.
            if (set == null)
            {
                bool dark = Host.Dark();
                hub = new HubPane(dark, Host.Shared("anim"), State());
                // The branch is stored before the command is sent, so it is already in place
                // whenever that command runs.
                hub.Run += (command, branch) => { Flows.NextBranch = branch; Send(command); };
                hub.ModeChanged += expert => { Prefs.Expert = expert; Refresh(); };
                hub.Failed += e => { Host.Log("hub failed: " + e); Host.Report("hub", e); };
                check = new CheckPane(dark);
                check.Show += Show;
                check.Fix += r => Fix(new List<CheckRow> { r });
                // FixAll gathers every fixable row in Flows.Rows whose finding has the clicked
                // rule id, and sends them as one fix.
                check.FixAll += rule => Fix(Flows.Rows.Where(r => r.Fixable && r.Finding.RuleId == rule).ToList());
                check.Recheck += () => Pending(Flows.Pending.Recheck, new List<CheckRow>());
                check.Clear += () => Pending(Flows.Pending.Clear, new List<CheckRow>());
                // The fixed Guid identifies this palette set to AutoCAD, which keys the palette's
                // saved size and docking on it between sessions.
                set = new PaletteSet("מבא\"ת", new Guid("6b0d3b7e-54c1-4a57-9d0e-3f1c2a7b8e11"));
                set.AddVisual("פעולות", hub);
                set.AddVisual("בדיקה", check);
            }
            set.Visible = true;
        }

        /// <summary>The hub shows the active drawing as it is now.</summary>
        public static void Refresh() => hub?.Update(State());

        /// <summary>The check pane, loaded with these rows and brought forward.</summary>
        public static void Results(List<CheckRow> rows, string title, string note)
        {
            Open();
            check.Load(rows, title, note);
            // Index 1 is the check pane, the second visual added in Open.
            set.Activate(1);
        }

        static HubState State()
        {
            var s = new HubState { Expert = Prefs.Expert };
            Document doc = Host.Doc;
            // With no active drawing, only the Expert flag is filled and the counts keep their
            // defaults.
            if (doc == null) return s;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                PlanInfo p = Cad.ReadPlan(tr, db);
                s.Plan = p.Number; s.Scale = p.Scale; s.SetUp = p.SetUp;
                // Only cells whose Poly is not null are counted.
                s.Cells = Cad.Cells(tr, db).Count(c => !c.Poly.IsNull);
                s.Frames = Cad.Frames(tr, db, "hadpasa", "hadpasa").Count;
                s.Blue = Cad.Blue(tr, db, out _).Count > 0;
                tr.Commit();
            }
            CheckSummary last = Flows.LastCheck(doc);
            // The error and warning counts stay at their defaults until a check has run on this
            // document.
            if (last.Ran) { s.Errors = last.Errors; s.Warnings = last.Warnings; }
            return s;
        }

        /// <summary>
        /// The trailing space ends the command name as Enter would; with no active document nothing
        /// is sent.
        /// </summary>
        static void Send(string command) => Host.Doc?.SendStringToExecute(command + " ", true, false, false);

        /// <summary>
        /// Fix, Recheck and Clear all go through the same MVTFIX command, told apart only by
        /// Flows.Next; Recheck and Clear pass an empty row list.
        /// </summary>
        static void Pending(Flows.Pending what, List<CheckRow> rows)
        {
            Flows.Next = what;
            Flows.NextRows = rows;
            Send("MVTFIX");
        }

        static void Fix(List<CheckRow> rows) => Pending(Flows.Pending.Fix, rows);

        /// <summary>Zooms to the finding: its entity when the live drawing holds it, else its point.</summary>
        static void Show(CheckRow r)
        {
            Document doc = Host.Doc;
            if (doc == null) return;
            Extents3d? box = null;
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The entity is looked up only when Flows.IsAttached is false for the finding's
                // file; otherwise, or when no entity is found, the point below is used.
                if (!Flows.IsAttached(r.Finding.File) && Cad.Find(tr, doc.Database, r.Finding) is Autodesk.AutoCAD.DatabaseServices.Entity e)
                    box = e.GeometricExtents;
                tr.Commit();
            }
            // A point becomes a 10 by 10 box centred on it, e.g. X=100, Y=200 gives (95,195) to
            // (105,205); Y is read whenever X has a value.
            if (box == null && r.Finding.X.HasValue)
                box = new Extents3d(new Point3d(r.Finding.X.Value - 5, r.Finding.Y.Value - 5, 0), new Point3d(r.Finding.X.Value + 5, r.Finding.Y.Value + 5, 0));
            if (box != null) Cad.ZoomTo(doc.Editor, box.Value);
        }
    }

    /// <summary>The check's rows in the check pane.</summary>
    internal static class Results
    {
        public static void Show(List<CheckRow> rows, string title, string note) => Hub.Results(rows, title, note);
    }
}
