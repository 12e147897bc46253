/*
 * Binds the base document to an Excel workbook by supplying the ExcelDoc wrapper that the base
 * members read through, built from a live workbook or a file name, or passed in ready-made.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;

namespace GarneRa
{
    public class DSExcelDocument : DSDocument
    {
        public DSExcelDocument(OfficeApp app, object doc) : base(app)
        {
            Workbook wb = doc as Workbook;
        
            officeDoc = new ExcelDoc(app, wb);
        }

        public DSExcelDocument(OfficeApp app, string strFullName) : base(app)
        {
            officeDoc = new ExcelDoc(app, strFullName);
        }

        public DSExcelDocument(OfficeApp app, ExcelDoc excelDoc) : base(app)
        {
            officeDoc = excelDoc;
        }

    }

}
