/*
 * Adapts a PowerPoint application to OfficeApp. It wraps the active presentation, opens
 * presentations, shows the Office Save As file dialog and creates tracked server documents. Online
 * opening lets the user select a document in a document-object session. The reported open mode
 * decides read-only, and the document is then opened in PowerPoint by its document ID.
 */
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Office =  Microsoft.Office.Core;

namespace GarneRa
{
    public class OfficePowerPointApp : OfficeApp
    {
        private static readonly string EDITOR_FILENAME = "POWERPNT.EXE";
        private static readonly string EDITOR_ID = "MS PowerPoint 2007";

        private PowerPoint.Application _app;


        public OfficePowerPointApp(PowerPoint.Application pptApp)
        {
            _app = pptApp;
            _EDITOR_ID = EDITOR_ID;
            _EDITOR_FILENAME = EDITOR_FILENAME;
        }

        /// <summary>
        /// Any exception from ActivePresentation is treated as no presentation. A wrapper holding
        /// null is still returned.
        /// </summary>
        public override OfficeDoc ActiveDoc
        {
            get
            {
				PowerPoint.Presentation pres;
				try
				{
					pres = _app.ActivePresentation;
				}
				catch (System.Exception)
				{
					pres = null;
				}
                return new PowerPointDoc(this, pres);
            }
        }

        public override string Caption
        {
            get
            {
                return _app.Caption;
            }
        }

        /// <summary>
        /// Returns the file dialog's Show result unchanged; the Excel wrapper maps its own dialog
        /// result to the same values.
        /// </summary>
        public override int LaunchFileSaveAsDialog()
        {
            return _app.get_FileDialog
				(Office.MsoFileDialogType.msoFileDialogSaveAs).Show();
        }

        /// <summary>
        /// Returns null when the full name is already tracked, leaving the existing entry in place.
        /// </summary>
        public override DSDocument NewDoc(System.Object doc, string strFullName)
        {
            DSPowerPointDocument dsDoc = doc != null ? new DSPowerPointDocument(this, doc) : 
				new DSPowerPointDocument(this, strFullName);

			if (AddDoc(strFullName, dsDoc))
				return dsDoc;
			else
				return null;
        }

        /// <summary>
        /// Here the access info and file types are set before the direct session opens. Select is
        /// called with no flags, unlike the offline pick in the base class.
        /// </summary>
        public override void OnOpenOnline()
        {
            Interop.DSDOCOBJLib.DocObj docObj = new Interop.DSDOCOBJLib.DocObjClass();
            long hr = docObj.SetInfo(DSDOC_SERVER_ACCESSINFO, _LastAccessInfo);

            hr = docObj.SetInfo(DSDOC_USERFILETYPES, GetUserFileTypes(_EDITOR_FILENAME));

            hr = docObj.Activate(DSODM_ACTION_OPENDIRECTSESSION);

            hr = docObj.Select(0);
            if (hr == 0)
            {
                // Read only after a successful selection. The open mode must equal "ModifyMode"
                // exactly for an editable open; any other value opens read-only.
                _LastAccessInfo = docObj.GetInfo(DSDOC_SERVER_ACCESSINFO);

                //If document is opened in ModifyMode, open it again online.
                bool bReadOnly = !docObj.GetInfo(DSDOC_FILEOPENMODE).Equals("ModifyMode");

                //Open the doc online
                string strFullName;
				// The document ID is passed where Open expects a file location.
				this.Open(docObj.DocId, bReadOnly, out strFullName);
            }

            // Closing the session and storing the editor ID run even when the selection failed.
            hr = docObj.Activate(DSODM_ACTION_CLOSEDIRECTSESSION);

            //
            // Update the editor id stored on the server
            //
            hr = docObj.SetInfo(DSDOC_EDITORID, _EDITOR_ID);
        }

        /// <summary>
        /// The third and fourth arguments open the presentation as titled and in a window, and the
        /// full name is returned for tracking.
        /// </summary>
        public override System.Object Open(string docLocation, bool isReadOnly, out string strFullName)
        {
            Office.MsoTriState readOnly = isReadOnly ?
                Office.MsoTriState.msoTrue : Office.MsoTriState.msoFalse;

			PowerPoint.Presentation pres = _app.Presentations.Open
                (docLocation, readOnly, Office.MsoTriState.msoFalse,
                 Office.MsoTriState.msoTrue);

            strFullName = pres.FullName;
            return pres;
        }

        public override System.Object RealApp
        {
            get
            {
                return _app;
            }
        }
    }
}
