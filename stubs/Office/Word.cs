// Stand-in for Word's interop assembly (Microsoft.Office.Interop.Word): the members the add-in
// calls and the application events it subscribes, over the shared stand-in host behaviour.
using System;
using System.Reflection;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdWordDialog { wdDialogFileOpen = 80, wdDialogFileSaveAs = 84 }

    public enum WdSaveFormat { wdFormatDocument = 0, wdFormatTemplate = 1, wdFormatText = 2, wdFormatRTF = 6, wdFormatHTML = 8, wdFormatXML = 11, wdFormatXMLDocument = 12, wdFormatXMLTemplate = 14 }

    public enum WdBuiltInProperty { wdPropertyTitle = 1, wdPropertyAuthor = 3 }

    public delegate void ApplicationEvents4_DocumentOpenEventHandler(Document Doc);
    public delegate void ApplicationEvents4_DocumentBeforeSaveEventHandler(Document Doc, ref bool SaveAsUI, ref bool Cancel);
    public delegate void ApplicationEvents4_DocumentBeforeCloseEventHandler(Document Doc, ref bool Cancel);

    public class Application : StandInApplication
    {
        public event ApplicationEvents4_DocumentOpenEventHandler DocumentOpen;
        public event ApplicationEvents4_DocumentBeforeSaveEventHandler DocumentBeforeSave;
        public event ApplicationEvents4_DocumentBeforeCloseEventHandler DocumentBeforeClose;

        public Application()
        {
            Documents = new Documents(this);
            Dialogs = new Dialogs(this);
        }

        public Documents Documents { get; private set; }
        public Dialogs Dialogs { get; private set; }

        public override string Caption
        {
            get { return "Word"; }
        }

        /// <summary>Throws when no document is open, as Word does.</summary>
        public Document ActiveDocument
        {
            get
            {
                if (ActiveStandInDocument == null)
                    throw new System.Runtime.InteropServices.COMException("This command is not available because no document is open.");
                return (Document)ActiveStandInDocument;
            }
        }

        protected override StandInDocument CreateDocument()
        {
            return new Document();
        }

        protected override string UntitledName
        {
            get { return "Document"; }
        }

        protected override void RaiseOpen(StandInDocument doc)
        {
            if (DocumentOpen != null)
                Raise(() => DocumentOpen((Document)doc));
        }

        protected override bool RaiseBeforeSave(StandInDocument doc, ref bool saveAsUI)
        {
            bool cancel = false, ui = saveAsUI;
            if (DocumentBeforeSave != null)
                Raise(() => DocumentBeforeSave((Document)doc, ref ui, ref cancel));
            saveAsUI = ui;
            return cancel;
        }

        protected override bool RaiseBeforeClose(StandInDocument doc)
        {
            bool cancel = false;
            if (DocumentBeforeClose != null)
                Raise(() => DocumentBeforeClose((Document)doc, ref cancel));
            return cancel;
        }
    }

    public class Documents
    {
        readonly Application app;

        internal Documents(Application app)
        {
            this.app = app;
        }

        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
            ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            // Only FileName and ReadOnly are read here; Visible, the passwords, Format and the
            // rest have no effect, unlike in Word.
            return (Document)app.OpenFile((string)FileName, ReadOnly is bool && (bool)ReadOnly);
        }
    }

    public class Dialogs
    {
        readonly Application app;

        internal Dialogs(Application app)
        {
            this.app = app;
        }

        public Dialog this[WdWordDialog index]
        {
            get { return new Dialog(app, index); }
        }
    }

    /// <summary>Show gives -1 for OK and 0 for Cancel, as Word's built-in dialogs do.</summary>
    public class Dialog
    {
        readonly Application app;
        readonly WdWordDialog kind;

        internal Dialog(Application app, WdWordDialog kind)
        {
            this.app = app;
            this.kind = kind;
        }

        /// <summary>
        /// TimeOut is ignored, and the result is only -1 or 0, while Word's Show can also give -2
        /// for the Close button or a positive number for other buttons.
        /// </summary>
        public int Show(ref object TimeOut)
        {
            bool ok = kind == WdWordDialog.wdDialogFileOpen ? app.OpenWithDialog() : app.SaveActiveAsWithDialog();
            return ok ? -1 : 0;
        }
    }

    public class Document : StandInDocument
    {
        readonly DocumentProperties builtIn = new DocumentProperties();

        public bool ReadOnly
        {
            get { return IsReadOnly; }
        }

        public bool Saved
        {
            get { return IsSaved; }
            set { IsSaved = value; }
        }

        public object BuiltInDocumentProperties
        {
            get { return builtIn; }
        }

        public void Save()
        {
            Owner.SaveDocument(this);
        }

        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password,
            ref object AddToRecentFiles, ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts,
            ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding,
            ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
        {
            // FileFormat and every other option are ignored, so no conversion takes place as in
            // Word's SaveAs.
            Owner.SaveDocumentAs(this, (string)FileName);
        }

        /// <summary>SaveChanges true (or wdSaveChanges, -1) saves first; otherwise changes are dropped.</summary>
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            // wdPromptToSaveChanges (-2) and a missing value also drop changes here, where Word
            // asks the user; OriginalFormat and RouteDocument are ignored.
            Owner.CloseDocument(this, Equals(SaveChanges, true) || Equals(SaveChanges, -1));
        }
    }
}
