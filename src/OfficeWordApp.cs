/*
 * Adapts a Word application to OfficeApp. It wraps the active document, opens documents by
 * location, shows Word's built-in Save As dialog and creates tracked server documents. For online
 * opening, Word's own File Open dialog runs inside a document-object session instead of a
 * selection through the document object. This is the one shown host wrapper that reports offline
 * support.
 */
using System;
using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;
using System.Windows.Forms;
using System.Security.Permissions;

namespace GarneRa
{
    public class OfficeWordApp : OfficeApp
    {
        private Word.Application _app;

        private static readonly string EDITOR_FILENAME = "WINWORD.EXE";
        private static readonly string EDITOR_ID = "MS Word 2007";

        public OfficeWordApp(Word.Application wordApp)
        {
            _app = wordApp;
            _EDITOR_ID = EDITOR_ID;
            _EDITOR_FILENAME = EDITOR_FILENAME;
        }

        /// <summary>
        /// Any exception from ActiveDocument is treated as no document. A wrapper holding null is
        /// still returned.
        /// </summary>
        public override OfficeDoc ActiveDoc
        {
            get
            {
				Word.Document doc;
				try
				{
					doc = _app.ActiveDocument ;
				}
				catch (System.Exception)
				{
					doc = null;
				}
                return new WordDoc(this, doc);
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
        /// Returns the built-in dialog's Show result; the Excel wrapper maps its own result to the
        /// same values.
        /// </summary>
        public override int LaunchFileSaveAsDialog()
        {
            System.Object missing = System.Reflection.Missing.Value;

            return  _app.Dialogs[Word.WdWordDialog.wdDialogFileSaveAs].Show(ref missing);
        }

        /// <summary>
        /// Returns null when the full name is already tracked, leaving the existing entry in place.
        /// </summary>
        public override DSDocument NewDoc(System.Object doc, string strFullName)
        {
            DSWordDocument dsDoc = doc != null ? new DSWordDocument(this, doc) : new DSWordDocument(this, strFullName);

			if (AddDoc(strFullName, dsDoc))
				return dsDoc;
			else
				return null;
        }

        public override void OnOpenOnline()
        {
            Interop.DSDOCOBJLib.DocObj docObj = new Interop.DSDOCOBJLib.DocObjClass();

            long hr =
				docObj.Activate(DSODM_ACTION_OPENDIRECTSESSION)
				;

            hr = docObj.SetInfo(DSDOC_SERVER_ACCESSINFO, _LastAccessInfo);

            hr = docObj.SetInfo(DSDOC_USERFILETYPES, GetUserFileTypes(_EDITOR_FILENAME));

			System.Object missing = System.Type.Missing ;
			// The dialog is shown between setting the session's access info and reading it back.
			// Its result is not checked, so the access info is read back whatever the user chose.
			_app.Dialogs[Word.WdWordDialog.wdDialogFileOpen].Show(ref missing);

            _LastAccessInfo = docObj.GetInfo(DSDOC_SERVER_ACCESSINFO);

            hr = docObj.Activate(DSODM_ACTION_CLOSEDIRECTSESSION);

            //
            // Update the editor id stored on the server
            //
            hr = docObj.SetInfo(DSDOC_EDITORID, _EDITOR_ID);
        }

        /// <summary>
        /// Only the file location and the read-only flag are set; every other argument is Missing.
        /// The document's full name is returned for tracking.
        /// </summary>
        public override System.Object Open(string docLocation, bool isReadOnly, out string strFullName)
        {
            System.Object missing = System.Reflection.Missing.Value;
            System.Object docLoc = docLocation;
            System.Object oReadOnly = isReadOnly;
            Word.Document doc = _app.Documents.Open(ref docLoc, ref missing,
                ref oReadOnly, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing);

            strFullName = doc.FullName;
            return doc;
        }

        public override System.Object RealApp
        {
            get
            {
                return _app;
            }
        }

        /// <summary>
        /// Enables the offline path; the base class and the other shown wrappers return false.
        /// </summary>
        public override bool SupportsOffline()
        {
            return true;
        }
    }
}
