// Stand-in for Office's shared interop types (Microsoft.Office.Core) and for the host behaviour that
// Word, Excel and PowerPoint have in common: open, save, save as, close, events and the active
// document. Documents are plain text files; ODMA names go through the provider that the
// document-management client registers, http(s) names are fetched to a temporary file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public enum MsoTriState { msoTrue = -1, msoFalse = 0, msoCTrue = 1, msoTriStateMixed = -2, msoTriStateToggle = -3 }

    public enum MsoCTPDockPosition { msoCTPDockPositionLeft = 0, msoCTPDockPositionTop = 1, msoCTPDockPositionRight = 2, msoCTPDockPositionBottom = 3, msoCTPDockPositionFloating = 4 }

    public enum MsoFileDialogType { msoFileDialogOpen = 1, msoFileDialogSaveAs = 2 }

    public class DocumentProperty
    {
        public object Value { get; set; }
    }

    /// <summary>Built-in document properties by index (Title, Author, ...).</summary>
    public class DocumentProperties
    {
        readonly Dictionary<object, DocumentProperty> props = new Dictionary<object, DocumentProperty>();

        public DocumentProperty this[object index]
        {
            get
            {
                DocumentProperty p;
                if (!props.TryGetValue(index, out p))
                    props[index] = p = new DocumentProperty();
                return p;
            }
        }
    }

    /// <summary>File dialog: Show gives -1 when the user picked a file, 0 when cancelled.</summary>
    public class FileDialog
    {
        readonly StandInApplication app;

        internal FileDialog(StandInApplication app)
        {
            this.app = app;
        }

        public int Show()
        {
            return app.SaveActiveAsWithDialog() ? -1 : 0;
        }
    }

    /// <summary>
    /// What a document-management client hands the host for ODMA names ("::ODMA\...") and for the
    /// File Open dialog while it is registered in <see cref="Odma.Provider"/>.
    /// </summary>
    public interface IOdmaProvider
    {
        /// <summary>Lets the user pick a document; returns the name to open, or null when cancelled.</summary>
        string SelectDocument(out bool readOnly);
        /// <summary>The local file that holds an ODMA document.</summary>
        string OpenDocument(string odmaName, bool readOnly);
        /// <summary>Told after each save of a document, with its name and local file.</summary>
        void DocumentSaved(string name, string localFile);
        /// <summary>Told when a document opened by ODMA name closes.</summary>
        void DocumentClosed(string name);
    }

    public static class Odma
    {
        public static IOdmaProvider Provider;

        public static bool IsOdmaName(string name)
        {
            return name.StartsWith("::ODMA\\", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>One open document of the stand-in host: a text file with its name and flags.</summary>
    public abstract class StandInDocument
    {
        internal StandInApplication Owner;
        internal IOdmaProvider Provider;
        internal string LocalFile;
        internal bool Closed;
        string text = "";

        public string FullName { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsSaved { get; set; }

        public string Name
        {
            get { return FullName.Substring(Separator(FullName) + 1); }
        }

        public string Path
        {
            get { int i = Separator(FullName); return (i < 0 || LocalFile == null) ? "" : FullName.Substring(0, i); }
        }

        /// <summary>The document's text; a change clears the saved flag.</summary>
        public string Text
        {
            get { return text; }
            set { text = value; IsSaved = false; }
        }

        static int Separator(string name)
        {
            return Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/'));
        }

        internal void Load(string localFile)
        {
            LocalFile = localFile;
            text = File.Exists(localFile) ? File.ReadAllText(localFile) : "";
            IsSaved = true;
        }

        internal void CheckOpen()
        {
            if (Closed)
                throw new InvalidOperationException("The object invoked has disconnected from its clients.");
        }
    }

    /// <summary>
    /// The host application's common part: the open documents, the active one, and the open, save
    /// and close steps with the events that the Word, Excel and PowerPoint stand-ins raise.
    /// </summary>
    public abstract class StandInApplication
    {
        readonly List<StandInDocument> docs = new List<StandInDocument>();
        StandInDocument active;
        int untitled;

        /// <summary>Raised whenever the list of documents or the active document changes.</summary>
        public event EventHandler DocumentsChanged;

        /// <summary>Asks the user for a file name to save an untitled document to (set by the host window).</summary>
        public Func<StandInDocument, string> AskSaveAsName;

        public IList<StandInDocument> OpenDocuments
        {
            get { return docs.AsReadOnly(); }
        }

        public StandInDocument ActiveStandInDocument
        {
            get { return active; }
        }

        public abstract string Caption { get; }

        /// <summary>Told of an exception thrown by an add-in's event handler, which Office swallows before going on.</summary>
        public Action<Exception> HandlerFailed;

        protected void Raise(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                if (HandlerFailed != null)
                    HandlerFailed(e);
                else
                    Console.Error.WriteLine(e);
            }
        }

        protected abstract StandInDocument CreateDocument();
        protected abstract string UntitledName { get; }
        protected abstract void RaiseOpen(StandInDocument doc);
        protected abstract bool RaiseBeforeSave(StandInDocument doc, ref bool saveAsUI);
        protected abstract bool RaiseBeforeClose(StandInDocument doc);
        protected virtual void RaiseAfterClose(StandInDocument doc) { }

        public void Activate(StandInDocument doc)
        {
            active = doc;
            Changed();
        }

        void Changed()
        {
            if (DocumentsChanged != null)
                DocumentsChanged(this, EventArgs.Empty);
        }

        /// <summary>Opens a local path, an ODMA name or an http(s) address and raises the open event.</summary>
        public StandInDocument OpenFile(string name, bool readOnly)
        {
            StandInDocument doc = CreateDocument();
            doc.Owner = this;
            doc.FullName = name;
            doc.IsReadOnly = readOnly;
            doc.Load(LocalFileOf(doc, name, readOnly));
            docs.Add(doc);
            active = doc;
            Changed();
            RaiseOpen(doc);
            return doc;
        }

        /// <summary>The registered document manager's local file for an ODMA name; the document keeps that manager.</summary>
        static string OdmaFileOf(StandInDocument doc, string name, bool readOnly)
        {
            doc.Provider = Odma.Provider;
            if (doc.Provider == null)
                throw new IOException("No document manager is registered for " + name);
            return doc.Provider.OpenDocument(name, readOnly);
        }

        string LocalFileOf(StandInDocument doc, string name, bool readOnly)
        {
            if (Odma.IsOdmaName(name))
                return OdmaFileOf(doc, name, readOnly);
            if (name.StartsWith("http://") || name.StartsWith("https://"))
            {
                string tmp = System.IO.Path.GetTempFileName();
                using (WebClient web = new WebClient())
                    web.DownloadFile(name, tmp);
                return tmp;
            }
            if (!File.Exists(name))
                throw new FileNotFoundException("File not found", name);
            return name;
        }

        /// <summary>A new untitled document (no file yet).</summary>
        public StandInDocument NewDocument()
        {
            StandInDocument doc = CreateDocument();
            doc.Owner = this;
            doc.FullName = UntitledName + (++untitled);
            doc.IsSaved = true;
            docs.Add(doc);
            active = doc;
            Changed();
            return doc;
        }

        /// <summary>
        /// Raises before-save (Cancel stops it; SaveAsUI asks for a name), then writes the file.
        /// Returns false when nothing was saved.
        /// </summary>
        public bool SaveDocument(StandInDocument doc)
        {
            doc.CheckOpen();
            bool saveAsUI = doc.LocalFile == null;
            if (RaiseBeforeSave(doc, ref saveAsUI))
                return false;
            if (saveAsUI)
            {
                string name = AskSaveAsName == null ? null : AskSaveAsName(doc);
                if (name == null)
                    return false;
                SaveAs(doc, name);
                return true;
            }
            Write(doc);
            return true;
        }

        /// <summary>Writes the document to a new name, which it then carries.</summary>
        public void SaveDocumentAs(StandInDocument doc, string name)
        {
            doc.CheckOpen();
            bool saveAsUI = false;
            if (RaiseBeforeSave(doc, ref saveAsUI))
                return;
            SaveAs(doc, name);
        }

        void SaveAs(StandInDocument doc, string name)
        {
            if (Odma.IsOdmaName(name))
                doc.LocalFile = OdmaFileOf(doc, name, false);
            else
            {
                doc.Provider = null;
                doc.LocalFile = name;
            }
            doc.FullName = name;
            doc.IsReadOnly = false;
            Write(doc);
        }

        void Write(StandInDocument doc)
        {
            string dir = System.IO.Path.GetDirectoryName(doc.LocalFile);
            if (dir.Length > 0)
                Directory.CreateDirectory(dir);
            File.WriteAllText(doc.LocalFile, doc.Text);
            doc.IsSaved = true;
            IOdmaProvider provider = doc.Provider ?? Odma.Provider;
            if (provider != null)
                provider.DocumentSaved(doc.FullName, doc.LocalFile);
            Changed();
        }

        public void SaveCopy(StandInDocument doc, string path)
        {
            doc.CheckOpen();
            File.WriteAllText(path, doc.Text);
        }

        /// <summary>
        /// Raises before-close (Cancel keeps the document open); saveChanges true saves first, false
        /// drops unsaved changes, null asks about them only after the add-in had its turn (Cancel
        /// keeps the document open). Returns false when the close was cancelled.
        /// </summary>
        public bool CloseDocument(StandInDocument doc, bool? saveChanges)
        {
            doc.CheckOpen();
            if (RaiseBeforeClose(doc))
                return false;
            if (saveChanges == null && !doc.IsSaved)
            {
                System.Windows.Forms.DialogResult answer = System.Windows.Forms.MessageBox.Show("Do you want to save the changes to " + doc.Name + "?",
                    Caption, System.Windows.Forms.MessageBoxButtons.YesNoCancel);
                if (answer == System.Windows.Forms.DialogResult.Cancel)
                    return false;
                saveChanges = answer == System.Windows.Forms.DialogResult.Yes;
            }
            if (saveChanges == true && !doc.IsSaved)
                SaveDocument(doc);
            docs.Remove(doc);
            doc.Closed = true;
            if (doc.Provider != null)
                doc.Provider.DocumentClosed(doc.FullName);
            if (active == doc)
                active = docs.Count > 0 ? docs[docs.Count - 1] : null;
            RaiseAfterClose(doc);
            Changed();
            return true;
        }

        internal bool SaveActiveAsWithDialog()
        {
            if (active == null)
                return false;
            using (System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog())
            {
                dlg.FileName = active.Name;
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return false;
                SaveDocumentAs(active, dlg.FileName);
                return true;
            }
        }

        /// <summary>While a document manager is registered, it picks the document (and is told when it closes).</summary>
        internal bool OpenWithDialog()
        {
            bool readOnly = false;
            string name = null;
            IOdmaProvider provider = Odma.Provider;
            if (provider != null)
                name = provider.SelectDocument(out readOnly);
            else
            {
                using (System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        name = dlg.FileName;
                }
            }
            if (name == null)
                return false;
            OpenFile(name, readOnly).Provider = provider;
            return true;
        }
    }
}
