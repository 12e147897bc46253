// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): the members the add-in
// calls and the application events it subscribes, over the shared stand-in host behaviour.
using System;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat { xlCSV = 6, xlTextWindows = 20, xlHtml = 44, xlXMLSpreadsheet = 46, xlOpenXMLWorkbook = 51, xlExcel8 = 56 }

    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }

    public enum XlBuiltInDialog { xlDialogOpen = 1, xlDialogSaveAs = 5 }

    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public class Application : StandInApplication
    {
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;

        public Application()
        {
            Workbooks = new Workbooks(this);
            Dialogs = new Dialogs(this);
        }

        public Workbooks Workbooks { get; private set; }
        public Dialogs Dialogs { get; private set; }

        public override string Caption
        {
            get { return "Excel"; }
        }

        /// <summary>Null when no workbook is open.</summary>
        public Workbook ActiveWorkbook
        {
            get { return (Workbook)ActiveStandInDocument; }
        }

        protected override StandInDocument CreateDocument()
        {
            return new Workbook();
        }

        protected override string UntitledName
        {
            get { return "Book"; }
        }

        protected override void RaiseOpen(StandInDocument doc)
        {
            if (WorkbookOpen != null)
                Raise(() => WorkbookOpen((Workbook)doc));
        }

        protected override bool RaiseBeforeSave(StandInDocument doc, ref bool saveAsUI)
        {
            bool cancel = false, ui = saveAsUI;
            if (WorkbookBeforeSave != null)
                Raise(() => WorkbookBeforeSave((Workbook)doc, ui, ref cancel));
            return cancel;
        }

        protected override bool RaiseBeforeClose(StandInDocument doc)
        {
            bool cancel = false;
            if (WorkbookBeforeClose != null)
                Raise(() => WorkbookBeforeClose((Workbook)doc, ref cancel));
            return cancel;
        }
    }

    public class Workbooks
    {
        readonly Application app;

        internal Workbooks(Application app)
        {
            this.app = app;
        }

        public int Count
        {
            get { return app.OpenDocuments.Count; }
        }

        /// <summary>Indexed from 1, or by workbook name.</summary>
        public Workbook this[object index]
        {
            get
            {
                if (index is string)
                    return (Workbook)app.OpenDocuments.First(d => d.Name.Equals((string)index, StringComparison.OrdinalIgnoreCase));
                // A name that matches no open workbook makes First throw InvalidOperationException
                // here, where Excel throws a COMException.
                return (Workbook)app.OpenDocuments[Convert.ToInt32(index) - 1];
            }
        }

        /// <summary>Arguments after Filename as Excel takes them; the second of them is ReadOnly.</summary>
        public Workbook Open(string Filename, params object[] options)
        {
            // Only ReadOnly is read here; UpdateLinks, Password, Format and the other options,
            // which Excel applies, have no effect.
            return (Workbook)app.OpenFile(Filename, options.Length > 1 && options[1] is bool && (bool)options[1]);
        }
    }

    public class Dialogs
    {
        readonly Application app;

        internal Dialogs(Application app)
        {
            this.app = app;
        }

        public Dialog this[XlBuiltInDialog index]
        {
            // Every dialog kind gives the same file dialog here.
            get { return new Dialog(app); }
        }
    }

    public class Dialog
    {
        readonly Application app;

        internal Dialog(Application app)
        {
            this.app = app;
        }

        public bool Show(params object[] args)
        {
            return new FileDialog(app).Show() != 0;
        }
    }

    public class Workbook : StandInDocument
    {
        public string Title { get; set; }
        public string Author { get; set; }

        public Workbook()
        {
            Title = "";
            Author = "";
        }

        public bool ReadOnly
        {
            get { return IsReadOnly; }
        }

        public bool Saved
        {
            get { return IsSaved; }
            set { IsSaved = value; }
        }

        public void Save()
        {
            Owner.SaveDocument(this);
        }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
            object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage,
            object TextVisualLayout, object Local)
        {
            // FileFormat, AccessMode and the other options are ignored, so no conversion takes
            // place as in Excel's SaveAs.
            Owner.SaveDocumentAs(this, (string)Filename);
        }

        public void SaveCopyAs(object Filename)
        {
            Owner.SaveCopy(this, (string)Filename);
        }

        /// <summary>SaveChanges true saves first; false or missing drops unsaved changes.</summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            // Excel asks the user when SaveChanges is missing and saves under Filename when one is
            // given; this stub does neither.
            Owner.CloseDocument(this, Equals(SaveChanges, true));
        }
    }
}
