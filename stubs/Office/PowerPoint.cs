// Stand-in for PowerPoint's interop assembly (Microsoft.Office.Interop.PowerPoint): the members the
// add-in calls and the application events it subscribes, over the shared stand-in host behaviour.
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSaveAsFileType { ppSaveAsPresentation = 1, ppSaveAsOpenXMLPresentation = 24 }

    public delegate void EApplication_PresentationOpenEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationBeforeSaveEventHandler(Presentation Pres, ref bool Cancel);
    public delegate void EApplication_PresentationCloseEventHandler(Presentation Pres);

    public class Application : StandInApplication
    {
        public event EApplication_PresentationOpenEventHandler PresentationOpen;
        public event EApplication_PresentationBeforeSaveEventHandler PresentationBeforeSave;
        public event EApplication_PresentationCloseEventHandler PresentationClose;

        public Application()
        {
            Presentations = new Presentations(this);
        }

        public Presentations Presentations { get; private set; }

        public override string Caption
        {
            get { return "PowerPoint"; }
        }

        /// <summary>Throws when no presentation is open, as PowerPoint does.</summary>
        public Presentation ActivePresentation
        {
            get
            {
                if (ActiveStandInDocument == null)
                    throw new System.Runtime.InteropServices.COMException("No presentation is open.");
                return (Presentation)ActiveStandInDocument;
            }
        }

        public FileDialog get_FileDialog(MsoFileDialogType Type)
        {
            // Every dialog type gives the same file dialog here.
            return new FileDialog(this);
        }

        protected override StandInDocument CreateDocument()
        {
            return new Presentation();
        }

        protected override string UntitledName
        {
            get { return "Presentation"; }
        }

        protected override void RaiseOpen(StandInDocument doc)
        {
            if (PresentationOpen != null)
                Raise(() => PresentationOpen((Presentation)doc));
        }

        protected override bool RaiseBeforeSave(StandInDocument doc, ref bool saveAsUI)
        {
            bool cancel = false;
            if (PresentationBeforeSave != null)
                Raise(() => PresentationBeforeSave((Presentation)doc, ref cancel));
            return cancel;
        }

        /// <summary>PowerPoint's close event cannot cancel and comes as the presentation closes.</summary>
        protected override bool RaiseBeforeClose(StandInDocument doc)
        {
            if (PresentationClose != null)
                Raise(() => PresentationClose((Presentation)doc));
            return false;
        }
    }

    public class Presentations
    {
        readonly Application app;

        internal Presentations(Application app)
        {
            this.app = app;
        }

        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
        {
            // Untitled and WithWindow are ignored here, where PowerPoint would open an untitled
            // copy or a presentation with no window.
            return (Presentation)app.OpenFile(FileName, ReadOnly == MsoTriState.msoTrue);
        }
    }

    public class Presentation : StandInDocument
    {
        public MsoTriState ReadOnly
        {
            get { return IsReadOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
        }

        public MsoTriState Saved
        {
            get { return IsSaved ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
            set { IsSaved = value != MsoTriState.msoFalse; }
        }

        public void Save()
        {
            Owner.SaveDocument(this);
        }

        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            // FileFormat and EmbedTrueTypeFonts are ignored, so no conversion takes place as in
            // PowerPoint's SaveAs.
            Owner.SaveDocumentAs(this, FileName);
        }

        public void Close()
        {
            Owner.CloseDocument(this, false);
        }
    }
}
