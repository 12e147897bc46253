/*
 * Links an Excel workbook to a Document Manager document held by a DSDOCOBJLib DocObj, covering
 * check-out, save, save-as and close. CheckOut and SaveAs each create a DocObj and drive it
 * through the server steps. They open or save the workbook at the DocObj's local DocLocation,
 * register a DSExcelDocument wrapper with the parent OfficeApp through AddDoc, and set _IsOpened;
 * if no workbook ends up linked, they close and drop the DocObj. OnBeforeSave counts saves in
 * _ChangeCount and may upload at once, and OnBeforeClose uses that count to choose between
 * checking in a new version and just closing the server document. UpdateRealDoc keeps the cached
 * name, path and read-only fields in step with the current workbook.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.IO;

namespace GarneRa
{
    /// <summary>
    /// Document object class for an Excel document.
    /// </summary>
    [ComVisible(true)]
    public class ExcelDoc : OfficeDoc
    {
        /// <summary>
        /// Passed to DocObj.New and DocObj.SaveAs as the editor, and copied into the base class's
        /// _EDITOR_ID by both constructors.
        /// </summary>
        private static readonly String EDITOR_ID = "MS Excel 2007";
        /// <summary>
        /// Preset as ODM_TYPE in SaveAs; the type the user picks is read back from ODM_TYPE
        /// afterwards and chooses the Excel file format.
        /// </summary>
        private static readonly String EDITOR_FILEEXT = ".xlsx";
        /// <summary>
        /// Passed to GetUserFileTypes in CheckOut and copied into the base class's
        /// _EDITOR_FILENAME.
        /// </summary>
        private static readonly String EDITOR_FILENAME = "EXCEL.EXE";
        /// <summary>
        /// SaveAs return code for which no error message box is shown.
        /// </summary>
        private static readonly int DSAXES_NOCONNATTEMPT = 2;
        /// <summary>
        /// GetInfo key in CheckOut whose value is compared against the names of the open workbooks.
        /// </summary>
        private static readonly Int16 DSDOC_LOCALNAME_REL = 121;
        /// <summary>
        /// Resource ids are read from the "SDK" table through HelperObj.GetResourceString; this id
        /// and the next one form the text and title of the unsaved-changes prompt in OnBeforeClose.
        /// </summary>
        private static readonly int IDS_ADDIN_XCLSAVECONFIRM = 9017;
        private static readonly int IDS_ADDIN_XCLSAVECONFIRMTITLE = 9018;
        private const int IDS_ADDIN_XCLBADNAME = 9019;
        private static readonly int IDS_ADDIN_XCLBADCOLL = 9020;
        private static readonly int IDS_ADDIN_XCLSAVEASERROR = 9021;
        /// <summary>
        /// Read in SaveAs and sent as DSDOC_USERFILETYPES, the file-type list offered to the user.
        /// </summary>
        private static readonly int IDS_FILEFORMATLIST_EXCEL2007 = 9098;

        /// <summary>
        /// Current workbook; Saved, Close and Save dereference it, and OnBeforeClose sets it to
        /// null.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook _RealDoc;
        /// <summary>
        /// OnBeforeSave calls not yet cleared by a successful upload or by CheckInVersion; a
        /// nonzero value at close makes OnBeforeClose check in a new version.
        /// </summary>
        private int _ChangeCount;
        /// <summary>
        /// True only after CheckOut or SaveAs has linked a workbook to _DocObj; OnBeforeClose and
        /// SaveAs use it to decide whether the DocObj must be closed.
        /// </summary>
        private bool _IsOpened;
        /// <summary>
        /// Server document handle; it stays set between calls only while _IsOpened is true.
        /// </summary>
        private Interop.DSDOCOBJLib.DocObj _DocObj;

        /// <summary>
        /// Excel document constructor.
        /// </summary>
        /// <param name="app"> Parent OfficeApp object. </param>
        /// <param name="wb"> Associated Microsoft.Office.Interop.Excel.Workbook object if existing.</param>
        public ExcelDoc(OfficeApp app, Microsoft.Office.Interop.Excel.Workbook wb)
            : base(app)
        {
            if (wb != null)
            {
                this._RealDoc = wb;                
                // If any property read throws, the workbook reference, name and path are cleared,
                // while _FullName and _ReadOnly keep whatever had been assigned before the throw.
                try
                {
                    this._FullName = this._RealDoc.FullName;                    
                    this._Name = this._RealDoc.Name;
                    this._Path = this._RealDoc.Path;
                    this._ReadOnly = this._RealDoc.ReadOnly;
                }
                catch (System.Exception)
                { 
                    // will be here if no open document
                    _RealDoc = null;
                    _Name = null;
                    _Path = null;
                }
            }
            // Every instance starts unlinked, with no DocObj, whether or not a workbook was given;
            // only CheckOut or SaveAs change this.
            this._IsOpened = false;
            this._ChangeCount = 0;
            this._DocObj = null;
            this._EDITOR_ID = EDITOR_ID;
            this._EDITOR_FILENAME = EDITOR_FILENAME;
        }
        /// <summary>
        /// Excel document constructor.
        /// </summary>
        /// <param name="app"> Parent OfficeApp object. </param>
        /// <param name="strFullName"> document location string. </param>
        public ExcelDoc(OfficeApp app, String strFullName)
            : base(app, strFullName)
        {
            // This constructor leaves _RealDoc unset; UpdateRealDoc is what first assigns it, in
            // CheckOut or SaveAs.
            this._IsOpened = false;
            this._ChangeCount = 0;
            this._DocObj = null;
            this._EDITOR_ID = EDITOR_ID;
            this._EDITOR_FILENAME = EDITOR_FILENAME;
        }

        /// <summary>
        /// Gets the reference to the underlying Microsoft.Office.Interop.Excel.Workbook object.
        /// </summary>
        public override Object RealDoc
        {
            get
            {
                return this._RealDoc;
            }
        }
        /// <summary>
        /// Gets and sets whether or not the Excel document has been changed since last saved.
        /// </summary>
        public override bool Saved
        {
            get
            {
                return this._RealDoc.Saved;
            }
            set
            {
                this._RealDoc.Saved = value;
            }
        }

        /// <summary>
        /// Checkouts the corresponding document from the server and opens it.
        /// </summary>
        /// <param name="strLastAccessInfo"> "Cookie" to obtain server handle. </param>
        /// <returns>  An error code. 0 indicates success. A non-0 value is a failure. </returns>
        public long CheckOut(String strLastAccessInfo)
        {
            // Each call makes a fresh DocObj, which is kept only if a workbook gets opened from
            // it; otherwise it is closed and cleared at the end of the method.
            this._DocObj = new Interop.DSDOCOBJLib.DocObjClass();
            // result is reassigned by each call, so only Select's status, and then Open's, reach
            // the checks and the return value.
            long result = this._DocObj.SetInfo(OfficeDoc.DSDOC_SERVER_ACCESSINFO, strLastAccessInfo);
            result = this._DocObj.SetInfo(OfficeDoc.DSDOC_USERFILETYPES, OfficeDoc.GetUserFileTypes(this._EDITOR_FILENAME));

            result = this._DocObj.Activate(DSODM_ACTION_DISABLEENTRYPROMPTPROCESS);
            // Select runs in modify mode with application selection disabled; a nonzero status
            // skips everything else and is returned.
            result = this._DocObj.Select(OfficeDoc.ODM_MODIFYMODE |
                         OfficeDoc.DSODM_SELDOC_DISABLEAPPSEL);
            if (result == 0)
            {
                result = this._DocObj.Open(0);
                if (result == 0)
                {
                    bool isReadonly = false;
                    // A DocObj that reports IsLocked as 0 is opened read-only in Excel; any other
                    // value opens it writable.
                    if (this._DocObj.IsLocked == 0)
                    {
                        isReadonly = true;
                    }

                    bool badname = false;
                    // Excel cannot hold two open workbooks with the same name, so the local file
                    // name is compared, upper-cased, with every open workbook; Workbooks is
                    // 1-based, hence i runs from 1 to Count. For example, a local "Budget.xlsx"
                    // matches an open "BUDGET.XLSX".
                    Microsoft.Office.Interop.Excel.Workbooks xlsWbs = (this._OfficeApp.RealApp as Microsoft.Office.Interop.Excel.Application).Workbooks;
                    long nNum = xlsWbs.Count;
                    String strname = this._DocObj.GetInfo(DSDOC_LOCALNAME_REL);
                    String strsearch = strname.ToUpper();
                    for (int i = 1; i <= nNum; i++)
                    {
                        String item = xlsWbs[i].Name;                        
                        String itemcompare = item.ToUpper();
                        if (strsearch.Equals(itemcompare))
                        {
                            badname = true;
                            break;
                        }
                    }

                    // On a name clash only a message is shown; _IsOpened stays false, so the
                    // DocObj is closed at the end.
                    if (badname)
                    {
                        Interop.DSUtilityLib.HelperObj objHelper = new Interop.DSUtilityLib.HelperObjClass();
                        String strErrorBadName = objHelper.GetResourceString(
                        "SDK",
                        ExcelDoc.IDS_ADDIN_XCLBADNAME);
                        String strTitle = objHelper.GetResourceString(
                                    "SDK",
                                    OfficeDoc.IDS_OFC2007_DSADDIN);
                        objHelper = null;
                        MessageBox.Show(strErrorBadName, strTitle);
                    }
                    else
                    {
                        // The wrapper is registered under the local DocLocation before
                        // Workbooks.Open runs.
                        this._OfficeApp.AddDoc(this._DocObj.DocLocation, new DSExcelDocument(this._OfficeApp, this));
                        Microsoft.Office.Interop.Excel.Application xlsapp = this._OfficeApp.RealApp as Microsoft.Office.Interop.Excel.Application;
                        object objreadOnly = isReadonly;
                        object objFalse = false;
                        object objDefault = System.Type.Missing;
                        // Positional Open arguments: the third is ReadOnly, taken from the lock
                        // check, and the thirteenth, AddToMru, is false; all others are left
                        // missing.
                        Microsoft.Office.Interop.Excel.Workbook wb = xlsapp.Workbooks.Open(this._DocObj.DocLocation, 
                            objDefault, 
                            objreadOnly,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objFalse,
                            objDefault,
                            objDefault);
                        // Title and author come from the server profile. Setting them dirties the
                        // workbook, so Saved is reset to true and the fresh copy counts as
                        // unchanged in OnBeforeClose.
                        wb.Title = this._DocObj.GetInfo(OfficeDoc.ODM_TITLETEXT);
                        wb.Author = this._DocObj.GetInfo(OfficeDoc.ODM_AUTHOR);
                        wb.Saved = true;
                        this.UpdateRealDoc(wb);
                        this._IsOpened = true;
                        // Stored on the app so that a later SaveAs or CheckOut can reuse the
                        // server access info.
                        this._OfficeApp.LastAccessInfo = this._DocObj.GetInfo(OfficeDoc.DSDOC_SERVER_ACCESSINFO);
                    }
                }
            }
            // Select or Open failure, or a name clash, all land here with _IsOpened false, and the
            // DocObj is released.
            if (!this._IsOpened)
            {
                this._DocObj.Close();
                this._DocObj = null;
            }
            return result;
        }

        /// <summary>
        /// Closes the Microsoft.Office.Interop.Excel.Workbook object.
        /// </summary>
        public override void Close()
        {
            // All three optional Close arguments are left missing, so Excel's defaults apply.
            Object omissing = System.Type.Missing;
            this._RealDoc.Close(omissing, omissing, omissing);
        }
        /// <summary>
        /// Performs check-in operations on a Document Manager document before it closes. Unsaved changes may be saved
        /// after asking the user; a changed document is checked in as a new version, otherwise it is only closed on the server.
        /// </summary>
        /// <param name="cancel"> a "pass by reference" boolean. on return, if true, the calling event will cancel the related
        /// close/quit operation. </param>
        public override void OnBeforeClose(ref bool cancel)
        {
            // logic:
            // if it is already saved and is not dirty, then just check it in, 
            //  if it is dirty, then send it up to server
            // if it is not saved, then ask if they want to save it
            //  if they say yes, then save it, and send up to server
            //  if they say no, then just close it without struggle
            bool didCheckInVersion = false;
            // The save prompt and the version check-in apply only to a writable workbook linked
            // through CheckOut or SaveAs; any other workbook goes straight to the plain close
            // below.
            if (!this._RealDoc.ReadOnly && this._IsOpened)
            {
                if (!this._RealDoc.Saved)
                {
                    Interop.DSUtilityLib.HelperObj objHelper = new Interop.DSUtilityLib.HelperObjClass();
                    String strMessageBox = objHelper.GetResourceString(
                        "SDK",
                        ExcelDoc.IDS_ADDIN_XCLSAVECONFIRM);
                    String strTitle = objHelper.GetResourceString(
                            "SDK",
                            ExcelDoc.IDS_ADDIN_XCLSAVECONFIRMTITLE);
                    objHelper = null;
                    // The workbook name is appended directly to the prompt text.
                    DialogResult result = MessageBox.Show(strMessageBox+this._RealDoc.Name, strTitle,
                        MessageBoxButtons.YesNoCancel);
                    if (result == DialogResult.Cancel)
                    {
                        // Cancel returns before any server or field state changes, so the DocObj
                        // stays open and linked.
                        cancel = true;
                        return;
                    }
                    else if (result == DialogResult.Yes)
                    {
                        this.Save();
                    }
                    else // No
                    {
                        // mark as saved so the changes are discarded
                        this._RealDoc.Saved = true;
                    }
                }
                // For example, two OnBeforeSave calls made while upload-on-save is off leave the
                // count at 2, so CheckInVersion saves and closes the DocObj and the count goes
                // back to 0.
                if (this._ChangeCount != 0) // changed. save and check in will checkin from server
                {
                    this.CheckInVersion();
                    didCheckInVersion = true;
                }
            }
            // This also runs for read-only workbooks, as long as a DocObj is linked.
            if (this._IsOpened)
            {
                // Without a new version the server document is just closed. A writable workbook
                // still dirty here is saved and uploaded first; a read-only one never is.
                if (!didCheckInVersion)
                {
                    if (!this._RealDoc.Saved && !this._RealDoc.ReadOnly)
                    {
                        this.Save();
                        this._DocObj.Save();
                    }
                    this._DocObj.Close();
                }
                // The DocObj reference and the flag are cleared so that a later CheckOut or SaveAs
                // starts from the unlinked state.
                this._DocObj = null;
                this._IsOpened = false;
            }
            // This runs on every path except Cancel, even when no DocObj was linked; it leaves the
            // cached name, path and full name as empty strings and read-only as false.
            this.UpdateRealDoc(null);
        }
        /// <summary>
        /// This function is used by the DSExcelDocument class.
        /// Counts the change and, if uploading on save is allowed, uploads the
        /// Document Manager document to the server.
        /// </summary>
        public override void OnBeforeSave()
        {
            // The count rises before any upload: with CanUploadOnSave false it keeps growing, and
            // with it true a Save status of 0 puts it back to 0.
            this._ChangeCount++;
            if (this._OfficeApp.CanUploadOnSave)
            {
                Interop.DSDOCOBJLib.DocObj objDocObj = this._DocObj;
                // Upload-on-save is switched on only around this DocObj.Save and then set back to
                // deferred upload, whatever Save returned.
                long lStatus = objDocObj.Activate(OfficeDoc.DSODM_ACTION_UPLOADONSAVE);
                lStatus = objDocObj.Save();
                if (lStatus == 0)
                    this._ChangeCount = 0;
                lStatus = objDocObj.Activate(OfficeDoc.DSODM_ACTION_DEFERUPLOAD);
            }            
        }

        /// <summary>
        /// Saves the Excel document.
        /// </summary>
        public override void Save()
        {
            this._RealDoc.Save();
        }

        /// <summary>
        /// Performs the associated the Microsoft.Office.Interop.Excel.Workbook creation as a Document Manager document. 
        /// It creates a new Document Manager document and links this to the active Microsoft.Office.Interop.Excel.Workbook,
        /// which is then saved to the new document's local location and kept open.
        /// </summary>
        /// <returns> Error code. 0 indicates success. A non-0 value is a failure. </returns>
        public override long SaveAs()
        {
            // One helper object supplies the format list, the source content link and the error
            // texts used below.
            Interop.DSUtilityLib.HelperObj objHelper = new Interop.DSUtilityLib.HelperObjClass();
            String strFormats = objHelper.GetResourceString(
                        "SDK",
                        ExcelDoc.IDS_FILEFORMATLIST_EXCEL2007);
            
            // A server copy left open by an earlier CheckOut or SaveAs is closed before a new one
            // is made.
            if (this._IsOpened)
            {
                // A DocObj still linked from an earlier CheckOut or SaveAs is closed before it is
                // replaced.
                this._DocObj.Close();
                this._IsOpened = false;
            }
            this._DocObj = new Interop.DSDOCOBJLib.DocObjClass();
            // Extension of the current workbook name: "Book1.xlsx" gives ".xlsx", while a
            // never-saved "Book1" gives "".
            String ext = Path.GetExtension(_RealDoc.Name);
            // New runs with the file-type selector enabled; a nonzero status from it is returned
            // immediately.
            long result = this._DocObj.New(OfficeDoc.ODM_MODIFYMODE | OfficeDoc.DSODM_SELDOC_DISABLEAPPSEL | OfficeDoc.DSODM_SELDOC_ENABLEFILETYPESELECTOR, EDITOR_ID, "");
            if (result != 0)
                return result;

            // The workbook that is linked and saved is Excel's ActiveWorkbook, while the
            // extension, the fallback title and the author are taken from _RealDoc.
            Microsoft.Office.Interop.Excel.Workbook xlWb = (this._OfficeApp.RealApp as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook;
            OfficeDoc.IHelperObjEx objHlpr = objHelper as OfficeDoc.IHelperObjEx;
            // The content link object comes back untyped, so its SaveAttribs member is called
            // through reflection; the value is converted to int and then to a string for
            // DSDOC_SRCCONTENTLINKID.
            Object objLink = objHlpr.CreateSourceContentLink(xlWb, "Excel.Workbook");
            Object objSaveAttribs = objLink.GetType().InvokeMember(
                "SaveAttribs",
                BindingFlags.InvokeMethod,
                null,
                objLink,
                null
                );
            int saveattribs = Convert.ToInt32(objSaveAttribs);

            // These SetInfo statuses are overwritten in turn; only the SaveAs status at the end
            // decides the outcome.
            result = this._DocObj.SetInfo(OfficeDoc.DSDOC_SERVER_ACCESSINFO, this._OfficeApp.LastAccessInfo);                
            result = this._DocObj.SetInfo(OfficeDoc.DSDOC_SRCCONTENTLINKID, saveattribs.ToString());

            String strTitle = xlWb.Title;
            // An empty workbook title falls back to the workbook name, for example "Book1".
            if (strTitle.Length == 0)
                strTitle = this._RealDoc.Name;
            result = this._DocObj.SetInfo(OfficeDoc.ODM_TITLETEXT, strTitle);

            result = this._DocObj.SetInfo(OfficeDoc.ODM_AUTHOR, this._RealDoc.Author);
            result = this._DocObj.SetInfo(OfficeDoc.ODM_TYPE, EDITOR_FILEEXT);
            result = this._DocObj.SetInfo(OfficeDoc.DSDOC_USERFILETYPES, strFormats);
            result = this._DocObj.SetInfo(OfficeDoc.DSDOC_USERFILEEXT, ext);

            // The entry prompt is disabled here and put back by the RESTORESETTINGS call on both
            // success paths.
            result = this._DocObj.Activate(OfficeDoc.DSODM_ACTION_DISABLEENTRYPROMPTPROCESS);
            result = this._DocObj.SaveAs(EDITOR_ID);
            if (result == 0)
            {
                // Open's status is not checked; the type the user chose is read back next.
                this._DocObj.Open(OfficeDoc.ODM_MODIFYMODE);
                String strSaveAsExt = this._DocObj.GetInfo(OfficeDoc.ODM_TYPE);
                this._OfficeApp.AddDoc(this._DocObj.DocLocation, new DSExcelDocument(this._OfficeApp, this));
                // Paths that differ only in case name the same file, so they take the same-path
                // route below.
                if (!xlWb.FullName.Equals(this._DocObj.DocLocation, StringComparison.OrdinalIgnoreCase))
                {
                    if (strSaveAsExt.Equals(".csv", StringComparison.OrdinalIgnoreCase))
                    {
                        Object objDefaultArg = System.Type.Missing;
                        xlWb.SaveAs(this._DocObj.DocLocation, 
                            XlFileFormat.xlCSV, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg,
                            XlSaveAsAccessMode.xlNoChange, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg);
                        // The DocObj is saved only after Excel has written the file at
                        // DocLocation, and UpdateRealDoc then points this object at the moved
                        // workbook.
                        this._DocObj.Save();
                        this.UpdateRealDoc(xlWb);
                    }
                    else if (strSaveAsExt.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        Object objDefaultArg = System.Type.Missing;
                        xlWb.SaveAs(this._DocObj.DocLocation, 
                            XlFileFormat.xlTextWindows, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg,
                            XlSaveAsAccessMode.xlNoChange, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg);
                        this._DocObj.Save();
                        this.UpdateRealDoc(xlWb);
                    }
                    else if (strSaveAsExt.Equals(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        Object objDefaultArg = System.Type.Missing;
                        xlWb.SaveAs(this._DocObj.DocLocation,
                             XlFileFormat.xlXMLSpreadsheet, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg,
                             XlSaveAsAccessMode.xlNoChange, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg);
                        this._DocObj.Save();
                        this.UpdateRealDoc(xlWb);
                    }
                    else if (strSaveAsExt.Equals(".htm", StringComparison.OrdinalIgnoreCase))
                    {
                        Object objDefaultArg = System.Type.Missing;
                        xlWb.SaveAs(this._DocObj.DocLocation,
                             XlFileFormat.xlHtml, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg,
                             XlSaveAsAccessMode.xlNoChange, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg);
                        this._DocObj.Save();
                        this.UpdateRealDoc(xlWb);
                    }
                    else if (strSaveAsExt.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                    {
                        Object objDefaultArg = System.Type.Missing;
                        xlWb.SaveAs(this._DocObj.DocLocation,
                             XlFileFormat.xlExcel8, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg,
                             XlSaveAsAccessMode.xlNoChange, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg, objDefaultArg);
                        this._DocObj.Save();
                        this.UpdateRealDoc(xlWb);
                    }
                    else
                    {
                        //Some other format
                        xlWb.SaveCopyAs(this._DocObj.DocLocation);
                        // Any other type, including .xlsx, is written as a copy. The original is
                        // marked saved so that closing it with SaveChanges false drops its changes
                        // without a prompt; the copy is saved to the server and then reopened
                        // writable from DocLocation.
                        xlWb.Saved = true;
                        Object objFalse = false;
                        Object objDefault = System.Type.Missing;
                        xlWb.Close(objFalse, objDefault, objDefault);
                        this._DocObj.Save();

                        Object objreadOnly = false;
                        Microsoft.Office.Interop.Excel.Application xlsapp = this._OfficeApp.RealApp as Microsoft.Office.Interop.Excel.Application;
                        Microsoft.Office.Interop.Excel.Workbook wb = xlsapp.Workbooks.Open(this._DocObj.DocLocation,
                            objDefault,
                            objreadOnly,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objDefault,
                            objFalse,
                            objDefault,
                            objDefault);
                        wb.Title = this._DocObj.GetInfo(OfficeDoc.ODM_TITLETEXT);
                        wb.Author = this._DocObj.GetInfo(OfficeDoc.ODM_AUTHOR);
                        wb.Saved = true;
                        this.UpdateRealDoc(wb);
                    }
                    // The linked workbook is marked saved and _IsOpened set, then settings are
                    // restored and the method returns early, so the DocObj stays open.
                    this._RealDoc.Saved = true;
                    this._IsOpened = true;
                    this._OfficeApp.LastAccessInfo = this._DocObj.GetInfo(OfficeDoc.DSDOC_SERVER_ACCESSINFO);
                    this._DocObj.Activate(OfficeDoc.DSODM_ACTION_RESTORESETTINGS);
                    return result;
                }
                else if (this._DocObj.FileHandle != 0)
                {
                    // Same path, which happens only when the DocObj has a nonzero FileHandle. The
                    // copy goes beside the file first, e.g. "C:\d\a.xlsx" gives "C:\d\a.xlsx.tmp".
                    // It is copied over DocLocation (overwrite true) only after the workbook is
                    // closed, and the temporary file is then deleted.
                    String strTmp = this._DocObj.DocLocation + ".tmp";
                    xlWb.SaveCopyAs(strTmp);
                    xlWb.Saved = true;
                    Object objFalse = false;
                    Object objDefault = System.Type.Missing;
                    xlWb.Close(objFalse, objDefault, objDefault);

                    File.Copy(strTmp, this._DocObj.DocLocation, true);
                    File.Delete(strTmp);
                    // Upload-on-save is turned on just for this DocObj.Save and then turned off
                    // again.
                    this._DocObj.UploadOnSave = true;
                    this._DocObj.Save();
                    this._DocObj.UploadOnSave = false;

                    Object objreadOnly = false;
                    Microsoft.Office.Interop.Excel.Application xlsapp = this._OfficeApp.RealApp as Microsoft.Office.Interop.Excel.Application;
                    Microsoft.Office.Interop.Excel.Workbook wb = xlsapp.Workbooks.Open(this._DocObj.DocLocation,
                        objDefault,
                        objreadOnly,
                        objDefault,
                        objDefault,
                        objDefault,
                        objDefault,
                        objDefault,
                        objDefault,
                        objDefault,
                        objDefault,
                        objDefault,
                        objFalse,
                        objDefault,
                        objDefault);
                    wb.Title = this._DocObj.GetInfo(OfficeDoc.ODM_TITLETEXT);
                    wb.Author = this._DocObj.GetInfo(OfficeDoc.ODM_AUTHOR);
                    wb.Saved = true;
                    this.UpdateRealDoc(wb);
                    // This branch has no early return; _IsOpened being true makes the shared tail
                    // keep the DocObj after restoring settings.
                    this._IsOpened = true;
                    this._OfficeApp.LastAccessInfo = this._DocObj.GetInfo(OfficeDoc.DSDOC_SERVER_ACCESSINFO);
                }
                else
                {
                    // With no file handle, only a message is shown; _IsOpened stays false, so the
                    // DocObj is closed below.
                    String strErrorNotCollMode = objHelper.GetResourceString(
                        "SDK",
                        ExcelDoc.IDS_ADDIN_XCLBADCOLL);
                    MessageBox.Show(strErrorNotCollMode);
                }
            }
            else if (result != DSAXES_NOCONNATTEMPT)
            {
                // The failing code is appended, followed by ")"; for example, status 5 adds "5)"
                // to the resource text.
                String strError = objHelper.GetResourceString(
                    "SDK",
                    ExcelDoc.IDS_ADDIN_XCLSAVEASERROR);
                strError += result.ToString()+")";
                MessageBox.Show(strError);
            }

            // Reached by every path except the early returns after New and after a different-path
            // save.
            this._DocObj.Activate(OfficeDoc.DSODM_ACTION_RESTORESETTINGS);
            
            // The DocObj is closed and dropped only when no workbook was linked to it.
            if (!this._IsOpened)
            {
                this._DocObj.Close();
                this._DocObj = null;
            }

            return result;
        }

        /// <summary>
        /// Saves the DocObj, then closes it and returns Close's status; the count is reset
        /// regardless of either status, and the caller clears _DocObj.
        /// </summary>
        private long CheckInVersion()
        {
            this._DocObj.Save();
            long result = this._DocObj.Close();                        
            this._ChangeCount = 0;
            return result;
        }

        /// <summary>
        /// Re-syncs the cached full name, name, path and read-only flag with the given workbook;
        /// null yields empty strings and false.
        /// </summary>
        private void UpdateRealDoc(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            this._RealDoc = wb;
            this._FullName = (this._RealDoc != null) ? this._RealDoc.FullName : "";
            this._Name = (this._RealDoc != null) ? this._RealDoc.Name : "";
            this._Path = (this._RealDoc != null) ? this._RealDoc.Path : "";
            this._ReadOnly = (this._RealDoc != null) ? this._RealDoc.ReadOnly : false;
        }
    }
}
