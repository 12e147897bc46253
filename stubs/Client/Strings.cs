// Stand-in for the document-management client's "SDK" string table, read by
// HelperObj.GetResourceString: every id that the add-in and its ribbon use.
using System.Collections.Generic;

namespace Interop.DSUtilityLib
{
    internal static class Strings
    {
        internal static readonly Dictionary<int, string> SDK = new Dictionary<int, string>
        {
            { 9010, "Document Management" },
            { 9017, "Do you want to save the changes you made to " },
            { 9018, "Save changes" },
            { 9019, "A workbook with the same name is already open. Close it before opening this document." },
            { 9020, "The document could not be saved here: choose a collection on the server." },
            { 9021, "The document could not be saved to the server (error " },
            { 9029, "The document was checked out for offline use. Save it with Save As New Version to check in your changes." },
            { 9030, "The new version was checked in. Do you want to keep the document checked out?" },
            { 9031, "The new version could not be checked in. The document stays checked out." },
            { 9038, "Open" },
            { 9039, "Open Offline" },
            { 9040, "Save As" },
            { 9041, "Save As New Version" },
            { 9042, "Undo Check Out" },
            { 9043, "Route" },
            { 9044, "Version History" },
            { 9045, "Document Management Info" },
            { 9052, "Workflow" },
            { 9065, "Keep the document checked out?" },
            { 9066, "Document Management Add-in" },
            { 9067, "Checked out to" },
            { 9068, "Do you want to check in your changes?" },
            { 9069, "Your response was sent." },
            { 9070, "Your response could not be sent." },
            { 9071, "All documents of this routing task:" },
            { 9072, "The check out was undone." },
            { 9073, "The check out could not be undone." },
            { 9074, "Approve" },
            { 9075, "Disapprove" },
            { 9076, "Respond Later" },
            { 9077, "Reviewed" },
            { 9078, "Review Later" },
            { 9079, "Acknowledged" },
            { 9080, "Acknowledge Later" },
            { 9081, "Remove" },
            { 9082, "Remove Later" },
            { 9083, "No due date" },
            { 9084, "Due today" },
            { 9085, "Overdue by {0} days" },
            { 9086, "Due in {0} days" },
            { 9087, " and the <other documents>" },
            { 9088, "{0} asks you to approve this document{1}." },
            { 9089, "{0} asks you to review this document{1}." },
            { 9090, "{0} asks you to acknowledge this document{1}." },
            { 9091, "{0} sent you this document for your information{1}." },
            { 9092, "Comment:" },
            { 9093, "Private" },
            { 9094, "Route Document" },
            { 9097, "Word Document (*.docx); Word 97-2003 Document (*.doc); Rich Text Format (*.rtf); Plain Text (*.txt); Web Page (*.htm); Word XML Document (*.xml); Word Template (*.dotx); Word 97-2003 Template (*.dot)" },
            { 9098, "Excel Workbook (*.xlsx); Excel 97-2003 Workbook (*.xls); CSV (Comma delimited) (*.csv); Text (Tab delimited) (*.txt); XML Spreadsheet (*.xml); Web Page (*.htm)" }
        };
    }
}
