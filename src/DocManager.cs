/*
 * Routes Excel, PowerPoint and Word application events to shared open, save and close handlers,
 * and turns a document's routing tasks into task panes. One of the three application setters must
 * run before any handler, because each handler wraps the event's document around the current
 * OfficeApp and looks it up there. TaskPanes must be set before open events, because
 * RenderTaskPanes hands that collection to each document. On open, a server document is registered
 * and its panes are rendered, either directly or through a worker thread that marshals back to a
 * UI control. A click on a pane sends the chosen response as an XML property update and reports
 * the outcome in a message box.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using Interop.DSUtilityLib;
using Interop.DSITEMENUMLib;
using Interop.DSServerMap;
using Interop.DSDOCOBJLib;
using Microsoft.Office.Tools;

namespace GarneRa
{
    public class DocManager
    {

        /////////////////////////////////////////////////////////////////////////
        // ids

        // SDK rc file
        private const int IDS_OFC2007_DSWORKFLOW      = 9052;
        private const int IDS_OFC2007_KEEP_CHKDOUT    = 9065;
        private const int IDS_OFC2007_DSADDIN         = 9066;
        private const int IDS_OFC2007_CHKDOUT_TO      = 9067;
        private const int IDS_OFC2007_CHECKIN_ASK     = 9068;
        private const int IDS_OFC2007_ROUTE_OK        = 9069;
        private const int IDS_OFC2007_ROUTE_NOK       = 9070;

        /// <summary>
        /// Command id written onto the monitor program's command line by OpenWIPFolder.
        /// </summary>
        private const int IDM_DSMON_OPEN_WINDOW       = 32776;

        /////////////////////////////////////////////////////////////////////////

        OfficeApp _OfficeApp;
        /// <summary>
        /// Shared pane collection handed to each document when its panes are rendered.
        /// </summary>
        CustomTaskPaneCollection _TaskPanes;

        public DocManager()
        {
        }

        public OfficeApp App
        {
            get { return _OfficeApp; }
        }

        /// <summary>
        /// Each application setter replaces the current wrapper, so the last one set decides which
        /// application the handlers serve.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Application ExcelApp
        {
            set
            {
                _OfficeApp = new OfficeExcelApp(value);
            }
        }

        public Microsoft.Office.Interop.PowerPoint.Application PowerPointApp
        {
            set
            {
                _OfficeApp = new OfficePowerPointApp(value);
            }
        }

        public CustomTaskPaneCollection TaskPanes
        {
            set
            {
                _TaskPanes = value;
            }
        }

        public Microsoft.Office.Interop.Word.Application WordApp
        {
            set
            {
                _OfficeApp = new OfficeWordApp(value);
            }
        }

        //////////////////////////////////////////////////////////////////

        public bool Excel_WorkbookClose(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // A fresh wrapper is built only to find the tracked document; an untracked workbook
            // returns false.
            OfficeDoc doc = new ExcelDoc(_OfficeApp, wb);
            DSDocument dsDoc = _OfficeApp.FindDoc(doc);
            if (dsDoc != null)
                return Application_CommonClose(dsDoc);
            return false;
        }

        public void Excel_WorkbookOpen(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            OfficeDoc doc = new ExcelDoc(_OfficeApp, wb);
            Application_CommonOpen(doc);
        }

        public bool Excel_WorkbookSave(Microsoft.Office.Interop.Excel.Workbook wb, bool bSaveAsUI)
        {
            OfficeDoc doc = new ExcelDoc(_OfficeApp, wb);
            DSDocument dsDoc = _OfficeApp.FindDoc(doc);
            // Excel saves call the document's OnBeforeSave directly, while PowerPoint and Word
            // saves go through Application_CommonSave; the result is false in every case.
            if (dsDoc != null)
                dsDoc.OnBeforeSave();
            return false;
        }

        public bool PowerPoint_PresentationSave(Microsoft.Office.Interop.PowerPoint.Presentation pres)
        {
            OfficeDoc doc = new PowerPointDoc(_OfficeApp, pres);
            DSDocument dsDoc = _OfficeApp.FindDoc(doc);
            if (dsDoc != null)
                Application_CommonSave(dsDoc);
            return false;
        }

        public void PowerPoint_PresentationClose(Microsoft.Office.Interop.PowerPoint.Presentation pres)
        {
            OfficeDoc doc = new PowerPointDoc(_OfficeApp, pres);
            DSDocument dsDoc = _OfficeApp.FindDoc(doc);
            if (dsDoc != null)
                Application_CommonClose(dsDoc);
        }

        public void PowerPoint_PresentationOpen(Microsoft.Office.Interop.PowerPoint.Presentation pres)
        {
            OfficeDoc doc = new PowerPointDoc(_OfficeApp, pres);
            Application_CommonOpen(doc);
        }

        /// <summary>
        /// The cancel result of Application_CommonClose is dropped, so this returns false even when
        /// the close was cancelled.
        /// </summary>
        public bool Word_DocumentBeforeClose(Microsoft.Office.Interop.Word.Document doc)
        {
            OfficeDoc wdoc = new WordDoc(_OfficeApp, doc);
            DSDocument dsDoc = _OfficeApp.FindDoc(wdoc);
            if (dsDoc != null)
                Application_CommonClose(dsDoc);
            return false;
        }


        public bool Word_DocumentBeforeSave(Microsoft.Office.Interop.Word.Document doc, ref bool saveAsUI)
        {
            OfficeDoc wdoc = new WordDoc(_OfficeApp, doc);
            DSDocument dsDoc = _OfficeApp.FindDoc(wdoc);
            if (dsDoc != null)
            {
                Application_CommonSave(dsDoc);
                // For a tracked document, the Save As dialog is switched off through the ref
                // parameter.
                saveAsUI = false;
            }
            return false;
        }

        public void Word_DocumentOpen(Microsoft.Office.Interop.Word.Document doc)
        {
            OfficeDoc wdoc = new WordDoc(_OfficeApp, doc);
            Application_CommonOpen(wdoc);
        }

        private bool Application_CommonClose(DSDocument dsDoc)
        {
            // When "false", DocuShare handling (e.g., message ...) doesn't occur.
            bool bCancel = false;
            // Kept before OnBeforeClose, which can detach the document and clear its name.
            string strFullName = dsDoc.FullName;
            dsDoc.OnBeforeClose(ref bCancel);
            // A cancelled close keeps the document registered and its panes in place.
            if (bCancel)
                return bCancel;

            // Panes are removed before the document is dropped from the application's list.
            dsDoc.RemoveTaskPanes();

            _OfficeApp.RemoveDoc(strFullName);
            // If the closed document was offline, the monitor's work folder window is opened.
            if (dsDoc.OfflineMode)
                OpenWIPFolder();

            return bCancel;
        }


        private void Application_CommonOpen(OfficeDoc doc)
        {
            // A document that is already tracked skips registration and goes straight to pane
            // handling.
            DSDocument dsDoc = _OfficeApp.FindDoc(doc);

            if (dsDoc == null)
            {
                // first embed document object

                string strFileHandle;
                int nInstID;
                // Documents the server check does not recognise are ignored entirely.
                if (!doc.IsDocuShare(out strFileHandle, out nInstID))
                    return;

                // The new document receives the handle and map id from this check, so QueryDocInfo
                // later returns at once when that id is nonzero.
                dsDoc = _OfficeApp.NewDoc(doc.RealDoc, doc.FullName);
                dsDoc.FileHandle = strFileHandle;
                dsDoc.DSServerMapId = nInstID;
            }

            if (dsDoc == null)
                return;

            if (dsDoc.OfflineMode && !_OfficeApp.OpenedOfflineFromMenu)
            {   // for convenience,
                // When DocuShare document is opened by "Shift" double-click or "DocuShare / Open Offline" menu
                // ignore "task pane" handling, it will be handled later, when it is saved after "discard changes"
                return;
            }

            // Without a handle, rendering is deferred: CreateControl forces the control's window
            // handle on this thread, which BeginInvoke needs, and a worker thread posts the render
            // back through it.
            if (string.IsNullOrEmpty(dsDoc.FileHandle))
            {
                System.Windows.Forms.Control ctl = new System.Windows.Forms.Control();
                ctl.CreateControl();
                DelegateData data = new DelegateData(dsDoc, ctl);
                System.Threading.Thread thr = new System.Threading.Thread(RenderTaskPanesAsync);
                thr.Start(data);
            }
            else
                RenderTaskPanes(dsDoc);
        }

        /// <summary>
        /// Signature used to marshal RenderTaskPanes onto the control's thread.
        /// </summary>
        private delegate void RenderTaskPanesDelegate(DSDocument dsDoc);

        /// <summary>
        /// Bundles the document and the marshalling control into the single object that
        /// Thread.Start passes to the worker.
        /// </summary>
        private class DelegateData
        {
            private DSDocument _dsDoc;
            private System.Windows.Forms.Control _control;
            public DelegateData(DSDocument dsDoc, System.Windows.Forms.Control control)
            {
                _dsDoc = dsDoc;
                _control = control;
            }
            public DSDocument DSDoc
            {
                get { return _dsDoc; }
            }
            public System.Windows.Forms.Control delegateControl
            {
                get { return _control; }
            }
        }

        /// <summary>
        /// Runs on a worker thread. It only posts RenderTaskPanes back to the control's thread,
        /// because the panes must be built on the thread that owns the control, and then the
        /// control's disposal, which runs after the rendering.
        /// </summary>
        private void RenderTaskPanesAsync(object obj)
        {
            DelegateData data = (DelegateData) obj;
            data.delegateControl.BeginInvoke(new RenderTaskPanesDelegate(RenderTaskPanes), data.DSDoc);
            data.delegateControl.BeginInvoke(new System.Windows.Forms.MethodInvoker(data.delegateControl.Dispose));
        }

        /// <summary>
        /// Adds one top-docked pane per routing task, keyed by task id. If the same document is
        /// rendered twice, the repeated id makes AddTaskPane throw. GetDocumentRouting returns null
        /// when the document cannot be identified on the server, and no pane is added.
        /// </summary>
        private void RenderTaskPanes(DSDocument dsDoc)
        {
            // The shared collection must be attached before AddTaskPane is called below.
            dsDoc.TaskPanes = _TaskPanes;
            DocumentRouting docRouting = dsDoc.GetDocumentRouting();
            if (docRouting == null)
                return;

            RoutingTaskCollection tasks = docRouting.GetRoutingTasks();
            foreach (RoutingTask task in tasks)
            {
                // 1) caption
                HelperObj obj = new HelperObjClass();
                string strCaption = obj.GetResourceString("SDK", IDS_OFC2007_DSWORKFLOW);
                string subject = task.Subject;
                // Example: a subject of "Budget" gives the resource caption followed by ":
                // Budget"; an empty subject leaves the caption as it is.
                if (subject.Length > 0)
                {
                    strCaption += ": ";
                    strCaption += subject;
                }

                // 2) body
                RoutingControl control = new RoutingControl();
                control.SetBody(task.Body);
                control.SetComment(task.Comment, task.IsPrivateComment);
                control.SetDescription(task.Description);
                control.SetRoutingStatus(task.RoutingStatus);
                control.SetTaskId(task.TaskId);
                control.SetOwner(task.Owner);
                control.SetTask(task.TaskType);
                control.SetDueDate(task.DueDate);

                CustomTaskPane panel;

                // The task id doubles as the pane key, which RoutingControl_TaskClicked later uses
                // to remove the pane.
                panel = dsDoc.AddTaskPane(task.TaskId, control, strCaption);

                DsrefCollection dsrefs = task.Documents;
                string strServerURL = dsrefs.Url;
                // Each referenced document is listed with the collection's server URL; the flag
                // marks the entry whose handle matches this document, compared ignoring case.
                foreach (Dsref d in dsrefs)
                    control.AddDocument(d.DisplayName, d.Handle, strServerURL, dsDoc.FileHandle.Equals(d.Handle, StringComparison.OrdinalIgnoreCase));

                control.TaskClicked += RoutingControl_TaskClicked;

                // Panes dock at the top with a fixed height of 130 and are shown at once.
                panel.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionTop;
                panel.Height = 130;
                panel.Visible = true;
            }
        }

        /// <summary>
        /// Response picked on a pane, parsed from the string the control raises.
        /// </summary>
        private enum RoutingActionType
        {
            None,
            Affirm,
            Defer,
            Negate
        }

        /// <summary>
        /// Returns false and does nothing else; the PowerPoint and Word save handlers call it for
        /// tracked documents.
        /// </summary>
        private bool Application_CommonSave(DSDocument dsDoc)
        {
            return false;
        }

        private void OpenWIPFolder()
        {
            // The monitor's COM class is found by ProgID; if it is not registered, t is null and
            // the exception from reading t.GUID is swallowed by the catch below.
            Type t = Type.GetTypeFromProgID("DSMon.Handler");
            try 
            {
                // The executable path comes from the class's LocalServer32 default registry value,
                // with the CLSID in braced form.
                string key = String.Format("HKEY_CLASSES_ROOT\\CLSID\\{0}\\LocalServer32", t.GUID.ToString("B"));
                // A missing value yields the "" default, so nothing starts; a missing key yields
                // null, and ToString throws into the catch.
                string pgm = Microsoft.Win32.Registry.GetValue(key, "", "").ToString();
                if (pgm.Length > 0)
                {
                    // The d format writes the command id as plain decimal.
                    string arg = String.Format("-InvokeMonCmd:{0:d}", IDM_DSMON_OPEN_WINDOW);
                    System.Diagnostics.Process.Start(pgm, arg);
                }
            }
            catch (Exception)
            {
            }
        }

        private void RoutingControl_TaskClicked(object sender, string routingResponseArgs)
        {
            // The sender must be a RoutingControl and the active document must resolve to a
            // server; otherwise the click is dropped.
            RoutingControl control = sender as RoutingControl;

            Server svr = null;
            DSDocument doc = null;
            if (_OfficeApp != null)
                doc = _OfficeApp.ActiveDSDocument;
            if (doc != null)
                svr = doc.GetServer();

            if (control == null || svr == null)
                return; // doc not tracked by DSMon;

            int nUserHandle = svr.UserHandle;
            int nTaskId = control.GetTaskId();
            string strTask = control.GetTask();
            bool bIsPrivate;
            string strComment = control.GetComment(out bIsPrivate);

            GatewayRequest request = new GatewayRequest(svr);
            request.Init();

            RoutingActionType actionType = RoutingActionType.None;
            // Any other response string, compared case-sensitively, stays None.
            if (routingResponseArgs.Equals("affirm"))
                actionType = RoutingActionType.Affirm;
            else if (routingResponseArgs.Equals("defer"))
                actionType = RoutingActionType.Defer;
            else if (routingResponseArgs.Equals("negate"))
                actionType = RoutingActionType.Negate;

            string strStatus = "";
            bool bRemoveTask = false;
            // Task types are compared ignoring case. Approval maps affirm and negate to Approved
            // and Disapproved; Review, Acknowledge and Information accept only affirm. Defer,
            // other responses and unknown types leave the status empty and the task in place.
            if (strTask.Equals("Approval", StringComparison.OrdinalIgnoreCase))
            {
                switch (actionType)
                {
                    case RoutingActionType.Affirm:
                        strStatus = "Approved";
                        bRemoveTask = true;
                        break;
                    case RoutingActionType.Negate:
                        strStatus = "Disapproved";
                        bRemoveTask = true;
                        break;
                }
            }
            else if (strTask.Equals("Review", StringComparison.OrdinalIgnoreCase))
            {
                if (actionType == RoutingActionType.Affirm)
                {
                    strStatus = "Reviewed";
                    bRemoveTask = true;
                }
            }
            else if (strTask.Equals("Acknowledge", StringComparison.OrdinalIgnoreCase))
            {
                if (actionType == RoutingActionType.Affirm)
                {
                    strStatus = "Acknowledged";
                    bRemoveTask = true;
                }
            }
            else if (strTask.Equals("Information", StringComparison.OrdinalIgnoreCase))
            {
                if (actionType == RoutingActionType.Affirm)
                {
                    strStatus = "Acknowledged";
                    bRemoveTask = true;
                }
            }


            // The update is addressed to the current user's object on the server.
            string strRelUrl = String.Format("PROPPATCH/User-{0}", nUserHandle);
            string strStatusElement = "";
            // An empty status leaves out the status element, which is the comment-only case.
            if (strStatus.Length > 0)
                strStatusElement = String.Format("<status>{0}</status>", strStatus);
            string strPrivateElement = (bIsPrivate) ? "<isprivate/>" : "";

            // Only the comment is XML-escaped. Example: task 42, status Approved and comment a<b
            // give
            // <task><taskid>42</taskid><status>Approved</status><comment>a&lt;b</comment></task>.
            string strAction =  String.Format("<task><taskid>{0}</taskid>{1}<comment>{2}</comment>{3}</task>",
                nTaskId, strStatusElement, System.Security.SecurityElement.Escape(strComment), strPrivateElement);

            // A chosen status wraps the task in removetask; otherwise it is wrapped in
            // settaskcomment.
            strAction = (bRemoveTask)
                ? String.Format("<removetask>{0}</removetask>", strAction)
                : String.Format("<settaskcomment>{0}</settaskcomment>", strAction);

            string strContent = String.Format("<?xml version=\"1.0\" ?><propertyupdate><set><prop>{0}</prop></set></propertyupdate>",
                strAction);

            // The reply is parsed by RoutingResponseParser, whose result picks the success or
            // failure message.
            XmlReader reader = request.Submit(strRelUrl, strContent);

            RoutingResponseParser parser = new RoutingResponseParser(reader);
            bool bSuccess = parser.Parse(null);

            HelperObj obj = new HelperObjClass();
            string strCaption = obj.GetResourceString("SDK", IDS_OFC2007_DSADDIN);
            if (bSuccess)
            {
                string strInfoOk = obj.GetResourceString("SDK", IDS_OFC2007_ROUTE_OK);
                System.Windows.Forms.MessageBox.Show(strInfoOk, strCaption);
                // The pane is removed only with its task; after a comment-only update it stays.
                if (bRemoveTask)
                    doc.RemoveTaskPane(nTaskId);
            }
            else
            {
                string strInfoNok = obj.GetResourceString("SDK", IDS_OFC2007_ROUTE_NOK);
                System.Windows.Forms.MessageBox.Show(strInfoNok, strCaption);
            }
        }
    }
}
