/*
 * Adapts an Excel application to OfficeApp. It wraps the active workbook, opens workbooks by
 * location, shows Excel's built-in Save As dialog and creates the tracked server document for a
 * workbook. Online opening does not pick a document: it checks out the workbook already active in
 * Excel through its wrapper, and on success it starts tracking that workbook under its full name.
 */
using Excel = Microsoft.Office.Interop.Excel ;

namespace GarneRa
{
    public class OfficeExcelApp : OfficeApp
    {
		private const int IDS_OFC2007_DSADDIN = 9066;

        private Excel.Application _app;

        /// <summary>
        /// Copied into the base fields by the constructor. The file name selects the profile entry
        /// for file types, and the ID is stored on the server after sessions.
        /// </summary>
        private static readonly string EDITOR_FILENAME = "EXCEL.EXE";
        private static readonly string EDITOR_ID = "MS Excel 2007";

        public OfficeExcelApp(Excel.Application excelApp)
        {
            _app = excelApp;
            _EDITOR_ID = EDITOR_ID;
            _EDITOR_FILENAME = EDITOR_FILENAME;
        }

        /// <summary>
        /// Any exception from ActiveWorkbook is treated as no workbook. A wrapper holding null is
        /// still returned, so callers never get null from here.
        /// </summary>
        public override OfficeDoc ActiveDoc
        {
            get
            {
				Excel.Workbook wb;
				try
				{
					wb = _app.ActiveWorkbook ;
				}
				catch (System.Exception)
				{
					wb = null;
				}
                return new ExcelDoc(this, wb);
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
        /// Unlike ActiveDoc, this getter does not catch exceptions from Excel.
        /// </summary>
        public Excel.Workbook ActiveWorkbook
        {
            get
            {
                return _app.ActiveWorkbook;
            }
        }

        public override int LaunchFileSaveAsDialog()
        {
            // Every optional dialog argument is passed as Missing, so Excel uses its defaults.
            System.Object missing = System.Reflection.Missing.Value;

            bool bDlgHandled =
                _app.Dialogs[Excel.XlBuiltInDialog.xlDialogSaveAs].Show(
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing,
                missing
            );

            // Maps the dialog result to -1 when handled and 0 otherwise, as the Word and PowerPoint
            // dialogs return it.
            return bDlgHandled ? -1 : 0;
        }

        /// <summary>
        /// Wraps the host object when one is given, otherwise the full name. It returns null when
        /// that name is already tracked, and the earlier entry stays.
        /// </summary>
        public override DSDocument NewDoc(System.Object doc, string strFullName)
        {
            DSExcelDocument dsDoc = doc != null ? new DSExcelDocument(this, doc) :
				new DSExcelDocument(this, strFullName);

			if (AddDoc(strFullName, dsDoc))
				return dsDoc;
			else
				return null;
        }

        /// <summary>
        /// Checks out the active workbook with the last access info. A result of 0 adds it to
        /// tracking under its full name, and a duplicate name is ignored.
        /// </summary>
        public override void OnOpenOnline()
        {
            OfficeDoc doc = ActiveDoc;
            long hr = ((ExcelDoc)doc).CheckOut(_LastAccessInfo);
            if (hr == 0)
            {
                this.NewDoc(doc, doc.FullName);
            }
        }

        /// <summary>
        /// Only the read-only argument is set; all others are Missing. The workbook's full name is
        /// returned alongside it, and that name is the key used for tracking.
        /// </summary>
        public override System.Object Open(string docLocation, bool isReadOnly, out string strFullName)
        {
            System.Object missing = System.Reflection.Missing.Value;
            System.Object oReadOnly = isReadOnly;
            Excel.Workbook wb = _app.Workbooks.Open(docLocation,
                                                      missing, oReadOnly, missing,
                                                      missing, missing, missing,
                                                      missing, missing, missing,
                                                      missing, missing, missing,
                                                      missing, missing);

            strFullName = wb.FullName;
            return wb;
        }

        /// <summary>
        /// Exposes the wrapped Excel application object.
        /// </summary>
        public override System.Object RealApp
        {
            get
            {
                return _app;
            }
        }
    }
}
