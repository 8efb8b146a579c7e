// Stands in for AutoCAD: Autodesk.AutoCAD.Runtime, the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
    }

    [Flags] public enum CommandFlags { Modal = 0, Session = 2, UsePickSet = 8, Redraw = 16 }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class CommandClassAttribute : Attribute
    {
        public Type Type { get; }
        public CommandClassAttribute(Type type) { Type = type; }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public Type Type { get; }
        public ExtensionApplicationAttribute(Type type) { Type = type; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus { OK = 0, NotApplicable = 3, InvalidInput = 4, KeyNotFound = 9, BadDwgHeader = 22, FileNotFound = 76, OnLockedLayer = 395 }

    public class Exception : System.Exception
    {
        public ErrorStatus ErrorStatus { get; }
        public Exception(ErrorStatus status, string message = null) : base(message ?? status.ToString()) { ErrorStatus = status; }
    }

    public sealed class RXClass
    {
        public string Name { get; }
        public string DxfName { get; }
        internal RXClass(string name, string dxf) { Name = name; DxfName = dxf; }
    }
}
