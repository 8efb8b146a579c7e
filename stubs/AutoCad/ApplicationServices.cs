// Stands in for AutoCAD: Autodesk.AutoCAD.ApplicationServices. The host holds documents in
// memory, keeps system variables, runs the plug-in's commands when a string is sent to execute,
// and shows modal WPF windows (Windows only).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        static readonly Dictionary<string, object> vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["COLORTHEME"] = (short)0, ["CVPORT"] = (short)2,
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name) => vars.TryGetValue(name, out var v) ? v : null;
        public static void SetSystemVariable(string name, object value) => vars[name] = value;

        public static bool? ShowModalWindow(System.Windows.Window formToShow) => formToShow.ShowDialog();
    }

    public sealed class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> docs = new List<Document>();
        int made;
        public Document MdiActiveDocument { get; set; }
        public int Count => docs.Count;

        /// <summary>A new, empty drawing, made the active one.</summary>
        public Document Add(string templateFileName)
        {
            // The template name is ignored and the drawing is built empty; AutoCAD builds the new
            // drawing from that template file.
            lock (docs) return Take(new Document("Drawing" + ++made + ".dwg", new Database(true, false)));
        }

        /// <summary>A drawing read from its file, made the active one.</summary>
        public Document Open(string fileName)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, "");
            lock (docs) return Take(new Document(Path.GetFullPath(fileName), db));
        }

        Document Take(Document d) { docs.Add(d); MdiActiveDocument = d; return d; }
        public IEnumerator<Document> GetEnumerator() => docs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class Document
    {
        internal Document(string name, Database db) { Name = name; Database = db; Editor = new Editor(this); }
        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }

        /// <summary>
        /// The lock does nothing here; in AutoCAD, the document stays locked against other access
        /// until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Runs the command the string names: the method that carries its CommandMethod attribute.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            var name = command.Trim().TrimStart('_', '.');
            var m = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                .FirstOrDefault(x => x.GetCustomAttributes<CommandMethodAttribute>().Any(c => c.GlobalName.Equals(name, StringComparison.OrdinalIgnoreCase)));
            if (m == null) { Editor.WriteMessage("\nUnknown command \"" + name + "\"."); return; }
            var prev = Application.DocumentManager.MdiActiveDocument;
            Application.DocumentManager.MdiActiveDocument = this;
            // The command runs at once, inside this call; AutoCAD instead queues the string and
            // runs it later, when it is idle.
            try { m.Invoke(m.IsStatic ? null : Activator.CreateInstance(m.DeclaringType), null); }
            finally { if (!activate) Application.DocumentManager.MdiActiveDocument = prev; }
        }
    }

    public sealed class DocumentLock : IDisposable { public void Dispose() { } }
}
