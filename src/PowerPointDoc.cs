using System;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System.Runtime.InteropServices;
using System.IO;


namespace GarneRa
{
    /// <summary>
    /// Document object class for a PowerPoint document.
    /// </summary>
    [ComVisible(true)]
    public class PowerPointDoc : OfficeDoc
    {
        private static readonly String EDITOR_ID = "MS PowerPoint 2007";
        private static readonly String EDITOR_FILEEXT = ".pptx";
        private static readonly String EDITOR_FILENAME = "POWERPNT.EXE";

        private Microsoft.Office.Interop.PowerPoint.Presentation _RealDoc;

        /// <summary>
        /// Constructor of PowerPointDoc
        /// </summary>
        /// <param name="app">Application object of Powerpoint</param>
        /// <param name="pres">Presentation object of Powerpoint</param>
        public PowerPointDoc(OfficeApp app, Microsoft.Office.Interop.PowerPoint.Presentation pres)
            : base(app)
        {
            if (pres != null)
            {
                this._RealDoc = pres;
                this._FullName = this._RealDoc.FullName;
                this._Name = this._RealDoc.Name;
                this._Path = this._RealDoc.Path;
                // PowerPoint returns a tri-state value where -1 means true, so any other value is
                // treated as writable.
                this._ReadOnly = ((int)this._RealDoc.ReadOnly == -1);
            }
            this._EDITOR_ID = EDITOR_ID;
            this._EDITOR_FILENAME = EDITOR_FILENAME;
        }

        /// <summary>
        /// Constructor of PowerPointDoc
        /// </summary>
        /// <param name="app">Application object of Powerpoint</param>
        /// <param name="strFullName">Path and name of the document</param>
        public PowerPointDoc(OfficeApp app, string strFullName)
            : base(app,strFullName)
        {
            this._EDITOR_ID = EDITOR_ID;
            this._EDITOR_FILENAME = EDITOR_FILENAME;
        }

        /// <summary>
        /// Gets the reference to the underlying Microsoft.Office.Interop.PowerPoint.Presentation object.
        /// </summary>
        public override Object RealDoc
        {
            get
            {
                return _RealDoc;
            }
        }

        /// <summary>
        /// Gets and sets whether or not the PowerPoint presentation has been changed since last saved.
        /// </summary>
        public override bool Saved
        {
            get
            {
                MsoTriState value = this._RealDoc.Saved;
                // Anything other than msoFalse, including mixed, counts as saved.
                return (value != MsoTriState.msoFalse);
            }
            set
            {
                this._RealDoc.Saved = (value) ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            }
        }

        /// <summary>
        /// Closes the Microsoft.Office.Interop.PowerPoint.Presentation object.
        /// </summary>
        public override void Close()
        {
            this._RealDoc.Close();
        }

        /// <summary>
        /// Saves the PowerPoint document.
        /// </summary>
        public override void Save()
        {
            this._RealDoc.Save();
        }

        /// <summary>
        /// Performs the associated the Microsoft.Office.Interop.PowerPoint.Presentation creation as a 
        /// Document Manager document. 
        /// It creates a new Document Manager document and saves the 
        /// Microsoft.Office.Interop.PowerPoint.Presentation to it in the chosen format.
        /// </summary>
        /// <returns> Error code. 0 indicates success. A non-0 value is a failure. </returns>
        public override long SaveAs()
        {
            // This is the list of formats shown in the file-type selector. Any chosen extension
            // other than ".pptx" is saved in the 97-2003 binary format.
            String strFormats = "PowerPoint Presentation (*.pptx); PowerPoint 97-2003 Presentation (*.ppt)";

            Interop.DSUtilityLib.HelperObj objHelper = new Interop.DSUtilityLib.HelperObjClass();
            Interop.DSDOCOBJLib.DocObj objDocObj = new Interop.DSDOCOBJLib.DocObjClass();
            String ext = Path.GetExtension(_RealDoc.Name);
            
            long result = objDocObj.SetInfo(OfficeDoc.DSDOC_SERVER_ACCESSINFO, this._OfficeApp.LastAccessInfo);
            result = objDocObj.SetInfo(OfficeDoc.ODM_TYPE, EDITOR_FILEEXT);
            result = objDocObj.SetInfo(OfficeDoc.ODM_TITLETEXT, this._RealDoc.Name);
            result = objDocObj.SetInfo(OfficeDoc.DSDOC_USERFILETYPES, strFormats);
            result = objDocObj.SetInfo(OfficeDoc.DSDOC_USERFILEEXT, ext);
        
            // A direct session is opened before New and closed below on every path, even when New
            // or SaveAs fails or the presentation's save throws.
            result = objDocObj.Activate(OfficeDoc.DSODM_ACTION_OPENDIRECTSESSION);
            try
            {
                result = objDocObj.New(OfficeDoc.ODM_MODIFYMODE | DSODM_SELDOC_ENABLEFILETYPESELECTOR, EDITOR_ID, "");
                if (result == 0)
                {
                    result = objDocObj.SaveAs(EDITOR_ID);
                    if (result == 0)
                    {
                        string strExt = objDocObj.GetInfo(OfficeDoc.ODM_TYPE);
                        PpSaveAsFileType formatType;
                        if (strExt.Equals(".pptx", StringComparison.OrdinalIgnoreCase))
                            formatType = PpSaveAsFileType.ppSaveAsOpenXMLPresentation;
                        else
                            formatType = PpSaveAsFileType.ppSaveAsPresentation;

                        this._OfficeApp.LastAccessInfo = objDocObj.GetInfo(OfficeDoc.DSDOC_SERVER_ACCESSINFO);
                        // The presentation is saved to the path given by DocId. The third argument is
                        // msoFalse so fonts are not embedded.
                        this._RealDoc.SaveAs(objDocObj.DocId, formatType, MsoTriState.msoFalse);
                    }
                }
            }
            finally
            {
                objDocObj.Activate(OfficeDoc.DSODM_ACTION_CLOSEDIRECTSESSION);
                // The editor id is set after the session closes, on both success and failure.
                objDocObj.SetInfo(DSDOC_EDITORID, EDITOR_ID);
            }

            return result;
        }
    }
}
