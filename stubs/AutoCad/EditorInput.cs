// Stands in for AutoCAD: Autodesk.AutoCAD.EditorInput. Prompts answer from the input a host has
// queued on the editor (Editor.Input); with nothing queued they are cancelled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class PromptResult
    {
        public PromptStatus Status { get; internal set; }
        public string StringResult { get; internal set; }
    }

    public sealed class PromptPointResult : PromptResult { public Point3d Value { get; internal set; } }
    public sealed class PromptEntityResult : PromptResult
    {
        public ObjectId ObjectId { get; internal set; }
        public Point3d PickedPoint { get; internal set; }
    }
    public sealed class PromptSelectionResult : PromptResult { public SelectionSet Value { get; internal set; } }

    public sealed class SelectionSet
    {
        readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => ids.ToArray();
    }

    public sealed class KeywordCollection
    {
        internal readonly List<string> words = new List<string>();
        public void Add(string globalName) => words.Add(globalName);
    }

    public class PromptOptions
    {
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) { Message = message; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type type, bool exact)> allowed = new List<(Type, bool)>();
        internal string reject;
        public PromptEntityOptions(string message) { Message = message; }
        public void SetRejectMessage(string message) => reject = message;
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add((type, exactMatch));
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public sealed class SelectionFilter
    {
        internal readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value; }
        /// <summary>
        /// Only the object-type (DxfCode.Start) entries are checked here, as comma-separated DXF
        /// names compared without case; every other filter code is ignored, whereas AutoCAD applies
        /// layer, colour and the other codes as well.
        /// </summary>
        internal bool Accepts(ObjectId id) => values.Where(v => v.TypeCode == (int)DxfCode.Start)
            .All(v => ((string)v.Value).Split(',').Any(n => n.Trim().Equals(id.ObjectClass.DxfName, StringComparison.OrdinalIgnoreCase)));
    }

    public sealed class Editor
    {
        readonly Document doc;
        ObjectId[] implied = new ObjectId[0];
        ViewTableRecord view = new ViewTableRecord { Width = 100, Height = 100 };
        internal readonly StringBuilder messages = new StringBuilder();

        /// <summary>
        /// What the user types or picks, in order, queued by the host: a Point3d for a point, an
        /// ObjectId for an entity, an ObjectId[] for a selection, a string for a keyword, null for Enter.
        /// </summary>
        public Queue<object> Input { get; } = new Queue<object>();

        internal Editor(Document doc) { this.doc = doc; }
        public Document Document => doc;

        public void WriteMessage(string message, params object[] parameter) => messages.Append(parameter.Length > 0 ? string.Format(message, parameter) : message);

        public PromptSelectionResult SelectImplied() => implied.Length > 0
            ? new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(implied) }
            : new PromptSelectionResult { Status = PromptStatus.Error };

        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects.ToArray();

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            // The prompt text in options is never written here, unlike AutoCAD, which shows
            // MessageForAdding on the command line.
            if (Input.Count == 0 || Input.Peek() is not ObjectId[]) return new PromptSelectionResult { Status = PromptStatus.Cancel };
            var ids = ((ObjectId[])Input.Dequeue()).Where(i => filter == null || filter.Accepts(i)).ToArray();
            return ids.Length == 0 ? new PromptSelectionResult { Status = PromptStatus.Error } : new PromptSelectionResult { Status = PromptStatus.OK, Value = new SelectionSet(ids) };
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            messages.Append(options.Message);
            if (Input.Count == 0) return new PromptPointResult { Status = PromptStatus.Cancel };
            var x = Input.Dequeue();
            return x switch
            {
                Point3d p => new PromptPointResult { Status = PromptStatus.OK, Value = p },
                string k when options.Keywords.words.Contains(k, StringComparer.OrdinalIgnoreCase) => new PromptPointResult { Status = PromptStatus.Keyword, StringResult = k },
                null when options.AllowNone => new PromptPointResult { Status = PromptStatus.None },
                _ => new PromptPointResult { Status = PromptStatus.Cancel },
            };
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            messages.Append(options.Message);
            // Keywords and AllowNone are ignored here, unlike AutoCAD; anything but an ObjectId at
            // the head of the queue cancels the prompt and is left queued.
            while (Input.Count > 0 && Input.Peek() is ObjectId id)
            {
                Input.Dequeue();
                using var tr = doc.Database.TransactionManager.StartTransaction();
                var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                if (options.allowed.Count > 0 && !options.allowed.Any(a => a.exact ? e.GetType() == a.type : a.type.IsInstanceOfType(e)))
                { messages.Append(options.reject); continue; }
                // PickedPoint here is the lower-left corner of the entity's extents, not the spot
                // the user clicked as in AutoCAD.
                return new PromptEntityResult { Status = PromptStatus.OK, ObjectId = id, PickedPoint = e.GeometricExtents.MinPoint };
            }
            return new PromptEntityResult { Status = PromptStatus.Cancel };
        }

        /// <summary>The smallest closed polyline of model space around the point, as a new polyline.</summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands)
        {
            var found = new DBObjectCollection();
            using var tr = doc.Database.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            Polyline best = null;
            // Only closed Polylines already in model space can become the boundary and
            // detectIslands is ignored, whereas AutoCAD builds the boundary from whatever curves
            // surround the point.
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is Polyline pl && pl.Closed && Inside(pl, seedPoint) && (best == null || pl.Area < best.Area)) best = pl;
            if (best != null)
            {
                var copy = new Polyline();
                for (int i = 0; i < best.NumberOfVertices; i++) copy.AddVertexAt(i, best.GetPoint2dAt(i), best.GetBulgeAt(i), 0, 0);
                copy.Closed = true;
                found.Add(copy);
            }
            return found;
        }

        static bool Inside(Polyline pl, Point3d p)
        {
            bool inside = false;
            for (int i = 0, j = pl.NumberOfVertices - 1; i < pl.NumberOfVertices; j = i++)
            {
                Point2d a = pl.GetPoint2dAt(i), b = pl.GetPoint2dAt(j);
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        public ViewTableRecord GetCurrentView() => new ViewTableRecord { CenterPoint = view.CenterPoint, Width = view.Width, Height = view.Height };
        public void SetCurrentView(ViewTableRecord value) => view = new ViewTableRecord { CenterPoint = value.CenterPoint, Width = value.Width, Height = value.Height };
        /// <summary>
        /// Does nothing here, whereas AutoCAD regenerates the drawing.
        /// </summary>
        public void Regen() { }
    }
}
