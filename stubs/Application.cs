/*
 * Stand-in for the host's API: Autodesk.AutoCAD.ApplicationServices (documents, their events and
 * the application's dialogs), Autodesk.AutoCAD.Runtime (command attributes and the extension
 * interface) and the empty Filters namespace. One document collection serves both Application
 * classes; alerts are written to the command line's output.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>
    /// Unlike the host's arguments, which carry the document concerned, these carry nothing, so a
    /// handler cannot tell which drawing an event is about.
    /// </summary>
    public class DocumentCollectionEventArgs : EventArgs { }

    public class DocumentDestroyedEventArgs : EventArgs { }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

    public class DocumentLock : IDisposable
    {
        public void Dispose() { }
    }

    public class Document
    {
        private readonly DocumentCollection owner;

        internal Document(DocumentCollection owner, string name)
        {
            this.owner = owner;
            Name = name;
            Database = new Database(true, false);
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

        /// <summary>
        /// No lock is taken in this stub, whereas the host locks the document until the returned
        /// lock is disposed.
        /// </summary>
        public DocumentLock LockDocument() => new DocumentLock();

        public void CloseAndDiscard() => owner.Close(this);
    }

    public class DocumentCollection
    {
        private readonly List<Document> documents = new List<Document>();
        private Document active;
        private int opened;

        public Document MdiActiveDocument
        {
            get => active;
            set
            {
                if (value == active || value == null || !documents.Contains(value)) return;
                active = value;
                DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs());
            }
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentDestroyedEventHandler DocumentDestroyed;

        /// <summary>Opens a new drawing and makes it current.</summary>
        public Document Add(string templateFileName)
        {
            // The template name is ignored here, whereas the host starts the new drawing from that
            // template; names count up as Drawing1.dwg, Drawing2.dwg and so on.
            var document = new Document(this, "Drawing" + ++opened + ".dwg");
            documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs());
            MdiActiveDocument = document;
            return document;
        }

        internal void Close(Document document)
        {
            if (!documents.Contains(document)) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs());
            documents.Remove(document);
            if (active == document)
            {
                active = null;
                if (documents.Count > 0) MdiActiveDocument = documents[documents.Count - 1];
            }
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs());
        }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);

        /// <summary>Shows the form and returns at once.</summary>
        public static void ShowModelessDialog(System.Windows.Forms.Form formToShow) => formToShow.Show();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static void ShowAlertDialog(string message) => Editor.Output.WriteLine("[Alert] " + message);
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    /// <summary>The namespace is imported by the plug-in; none of its types is used.</summary>
    internal static class NamespaceMarker { }
}
