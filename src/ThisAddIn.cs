using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Word = Microsoft.Office.Interop.Word;

namespace GarneRa
{
    /// <summary>
    /// The class the Office host loads: it hands the host's application and task panes to a
    /// DocManager, routes the host's open, before-save and before-close events to it, and gives
    /// the host the ribbon object.
    /// </summary>
    public class ThisAddIn
    {
        DocManager docManager;

        /// <summary>
        /// application is the host's Word, Excel or PowerPoint Application.
        /// </summary>
        public IRibbonExtensibility Startup(object application, CustomTaskPaneCollection taskPanes)
        {
            docManager = new DocManager();
            docManager.TaskPanes = taskPanes;

            Word.Application word = application as Word.Application;
            Excel.Application excel = application as Excel.Application;
            PowerPoint.Application powerPoint = application as PowerPoint.Application;
            if (word != null)
            {
                docManager.WordApp = word;
                word.DocumentOpen += docManager.Word_DocumentOpen;
                word.DocumentBeforeSave += delegate(Word.Document doc, ref bool saveAsUI, ref bool cancel) { cancel = docManager.Word_DocumentBeforeSave(doc, ref saveAsUI); };
                word.DocumentBeforeClose += delegate(Word.Document doc, ref bool cancel) { cancel = docManager.Word_DocumentBeforeClose(doc); };
            }
            else if (excel != null)
            {
                docManager.ExcelApp = excel;
                excel.WorkbookOpen += docManager.Excel_WorkbookOpen;
                excel.WorkbookBeforeSave += delegate(Excel.Workbook wb, bool saveAsUI, ref bool cancel) { cancel = docManager.Excel_WorkbookSave(wb, saveAsUI); };
                excel.WorkbookBeforeClose += delegate(Excel.Workbook wb, ref bool cancel) { cancel = docManager.Excel_WorkbookClose(wb); };
            }
            else if (powerPoint != null)
            {
                docManager.PowerPointApp = powerPoint;
                powerPoint.PresentationOpen += docManager.PowerPoint_PresentationOpen;
                powerPoint.PresentationBeforeSave += delegate(PowerPoint.Presentation pres, ref bool cancel) { cancel = docManager.PowerPoint_PresentationSave(pres); };
                powerPoint.PresentationClose += docManager.PowerPoint_PresentationClose;
            }

            return new RibbonHelper(docManager);
        }
    }
}
