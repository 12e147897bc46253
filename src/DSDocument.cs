/*
 * Wraps one open Office document that lives on a document server and keeps the per-document state
 * the add-in needs. Subclasses assign the protected officeDoc, which most members read through, so
 * it must be set before any of them runs; the constructor only resets flags and creates the pane
 * dictionary. The server identity, made of the map id and the file handle, is either pushed in
 * through setters or fetched lazily by QueryDocInfo. GetServer, ServerURL, GetDocumentRouting and
 * the On* handlers all depend on it. Task panes go into a shared collection and are tracked here
 * by id, so they can be removed one at a time or all together.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Tools;
using Interop.DSDOCOBJLib;
using Interop.DSITEMENUMLib;
using Interop.DSUtilityLib;
using Interop.DSServerMap;

namespace GarneRa
{

    public class DSDocument
    {

        /// <summary>
        /// Action codes passed to DocObj.Activate; UnCheckOut uses the open-session, stop-offline
        /// and close-session codes.
        /// </summary>
        protected static readonly short DSODM_ACTION_UPLOADONSAVE       = -10;
        protected static readonly short DSODM_ACTION_DEFERUPLOAD        = -11;
        protected static readonly short DSODM_ACTION_OPENDIRECTSESSION  = -13;
        protected static readonly short DSODM_ACTION_CLOSEDIRECTSESSION = -14;
        protected static readonly short DSODM_ACTION_STOP_OFFLINE_MODE  = -17;

        /// <summary>
        /// Property ids for DocObj.SetInfo; UnCheckOut sets the access-info id before opening.
        /// </summary>
        protected static readonly short DSDOC_SERVERURL         = 105;
        protected static readonly short DSDOC_FILEHANDLE        = 200;
        protected static readonly short DSDOC_SERVER_ACCESSINFO = 210;
        protected static readonly short DSDOC_EDITORID          = 317;
        protected static readonly short DSDOC_USERFILETYPES     = 320;
        protected static readonly short DSDOC_USERFILEEXT       = 321;

        /// <summary>
        /// Open flag that UnCheckOut passes to DocObj.Open.
        /// </summary>
        protected static readonly int DSODM_OPEN_OFFLINE_DOC        = 0x20;
        protected static readonly int DSODM_SELDOC_DISABLEAPPSEL    = 0x02000000;

        protected static readonly int ODM_MODIFYMODE                = 1;

        protected static readonly long ODM_E_CANCEL = 2;


        /// <summary>
        /// Resource ids read through HelperObj.GetResourceString from the "SDK" table; UnCheckOut
        /// reads the add-in caption and the success or failure message.
        /// </summary>
        protected static readonly int IDS_ADDIN_CAPTION                 = 9010;
        protected static readonly int IDS_MSG_ONSAVE_KEEPLOCK           = 9030;
        protected static readonly int IDS_MSG_ONSAVEFAIL_KEEPLOCK       = 9031;
        protected static readonly int IDS_OFC2007_DSADDIN               = 9066;

        protected static readonly int IDS_OFC2007_UNCHKOUT_OK           = 9072;
        protected static readonly int IDS_OFC2007_UNCHKOUT_NOK          = 9073;

        /// <summary>
        /// Find flags ORed together and narrowed to int when GetServer and GetCookie pass them to
        /// Store.Find.
        /// </summary>
        protected static readonly long SVRMAP_COMPARE_INSTANCEID        = 0x00000020;
        protected static readonly long SVRMAP_FIND_NOBLANKSVR           = 0x80000000;

        //////////////////////////////////////////////////////////////////
        // data

        bool _CheckedOut;

        bool _CheckingIn;

        bool _Closed;

        /// <summary>
        /// Server-map instance id of the document's server; 0 means unknown or not a server
        /// document, and GetServer and ServerURL then report no server.
        /// </summary>
        int _DSServerMapId;

        /// <summary>
        /// Server handle of the document, set when DocManager registers it or filled by
        /// QueryDocInfo; it keys the property page, routing and version-history requests.
        /// </summary>
        string _FileHandle;

        /// <summary>
        /// Set by a successful UnCheckOut; once true, OfflineMode reports false whatever the path.
        /// </summary>
        bool _Discarded;

        bool _Saving;

        /// <summary>
        /// Records that QueryDocInfo has made its attempts, so a failed lookup is not repeated.
        /// </summary>
        bool _Queried;

        /// <summary>
        /// Cached base URL, filled on the first ServerURL read that finds a server, or through the
        /// setter.
        /// </summary>
        string _ServerURL;

        /**
         * The TaskPanes collection to which tasks panes will be added.
         */
        CustomTaskPaneCollection _TaskPanes;

        /// <summary>
        /// Owning application wrapper; UnCheckOut reads its last access info.
        /// </summary>
        protected OfficeApp officeApp;

        /// <summary>
        /// Office-specific wrapper assigned by the subclass constructor; null until then.
        /// </summary>
        protected OfficeDoc officeDoc;

        /// <summary>
        /// Panes created by AddTaskPane, keyed by id, so they can later be taken back out of the
        /// shared collection.
        /// </summary>
        Dictionary<int, CustomTaskPane> panes;

        //////////////////////////////////////////////////////////////////
        
        public DSDocument(OfficeApp app)
        {
            officeApp = app;

            _CheckedOut = false;
            _CheckingIn = false;
            _Closed = false;

            _DSServerMapId = 0;


            _Saving = false;
            _Discarded = false;

            _Queried = false;

            panes = new Dictionary<int, CustomTaskPane>();
        }

        //////////////////////////////////////////////////////////////////
        public bool CheckedOut
        {
            // Reported from the live document: an editable document counts as checked out.
            get { return !officeDoc.ReadOnly; }
            set { _CheckedOut = value; }
        }

        public bool CheckingIn
        {
            get { return _CheckingIn; }
        }

        public bool Closed
        {
            get { return _Closed; }
            set { _Closed = value; }
        }

        public int DSServerMapId
        {
            set { _DSServerMapId = value; }
        }

        public bool OfflineMode
        {
            get
            {
                // A discarded document no longer counts as offline, even if it still sits in the
                // offline folder.
                if (_Discarded)
                    return false;
                // Otherwise the path alone decides: the full name must contain the offline work
                // folder segment, matched ordinally and case-sensitively.
                if (officeDoc.FullName.Contains(@"\DocuShare\Work\ODM\Offline\"))
                    return true;
                return false;
            }
        }
     
        public string FileHandle
        {
            get { return _FileHandle; }
            set { _FileHandle = value; }
        }

        public string FullName
        {
            get { return officeDoc.FullName; }
        }

        public bool Saved
        {
            get { return officeDoc.Saved; }
        }

        public bool Saving
        {
            get { return _Saving; }
            set { _Saving = value; }
        }

        /// <summary>
        /// Built once from the server address. It stays null while the map id is 0 or its server is
        /// not registered.
        /// </summary>
        public string ServerURL
        {
            get
            {
                // A lookup that finds no server leaves the cache null, so the next read tries
                // again.
                if (_ServerURL == null && _DSServerMapId != 0)
                {
                    Server svr = GetServer();
                    if (svr != null)
                        _ServerURL = svr.DocuShareAddress + "dscgi/ds.py/";
                }
                return _ServerURL;
            }
            set { _ServerURL = value; }
        }

        /**
         * The task panes collection to hold the task panes created for this document.
         */
        public CustomTaskPaneCollection TaskPanes
        {
            get { return _TaskPanes; }
            set { _TaskPanes = value; }
        }

        //////////////////////////////////////////////////////////////////
 
        /**
         * Add a CustomTaskPane to the DSDocument.
         */
        public CustomTaskPane AddTaskPane(int id, UserControl userControl, string strCaption)
        {
            // The pane is added to the shared collection before the dictionary, so an id that is
            // already tracked makes Dictionary.Add throw after the pane is already in the
            // collection.
            CustomTaskPane panel = _TaskPanes.Add(userControl, strCaption);
            panes.Add(id, panel);
            return panel;
        }

        public void OnBeforeClose(ref bool cancel)
        {
            // Delegates to the Office wrapper, which may set cancel; Application_CommonClose stops
            // its cleanup when it does.
            officeDoc.OnBeforeClose(ref cancel);
        }

        public void OnBeforeSave()
        {
            officeDoc.OnBeforeSave();
        }

        /**
         * Remove the given CustomTaskPane from the DSDocument.
         */
        public void RemoveTaskPane(int id)
        {
            CustomTaskPane panel;
            // Only a tracked id reaches the shared collection; unknown ids are ignored.
            if (panes.TryGetValue(id, out panel))
            {
                if (panes.Remove(id))
                    _TaskPanes.Remove(panel);
            }
        }

        /**
         * Remove all CustomTaskPanes from the DSDocument.
         */
        public void RemoveTaskPanes()
        {
            // Each tracked pane leaves the shared collection first, and the dictionary is cleared
            // only after the loop, because changing it inside the foreach would invalidate the
            // enumerator.
            foreach (KeyValuePair<int, CustomTaskPane> paneEntry in panes)
            {
                CustomTaskPane panel = paneEntry.Value;
                _TaskPanes.Remove(panel);
            }
            panes.Clear();
        }

        /// <summary>
        /// Stops offline mode inside a direct session, which is always closed afterwards. Discarded
        /// is set only on success, so OfflineMode stays true after a failure.
        /// </summary>
        public void UnCheckOut()
        {
            DocObj docObj = new DocObj();
            
            // This return code is overwritten by Open, so only the Open and stop-offline results
            // choose the message.
            long nRet = docObj.Activate(DSODM_ACTION_OPENDIRECTSESSION);

            // Access info and location must be set before Open, which opens the local copy found
            // by the document's full name.
            docObj.SetInfo(DSDOC_SERVER_ACCESSINFO, officeApp.LastAccessInfo);
            docObj.DocLocation = officeDoc.FullName;
            nRet = docObj.Open(DSODM_OPEN_OFFLINE_DOC);
            // The stop-offline action and Close run only when Open returned 0; nRet then holds the
            // stop result.
            if (nRet == 0)
            {
                nRet = docObj.Activate(DSODM_ACTION_STOP_OFFLINE_MODE);
                docObj.Close();
            }

            // The session is closed on both paths, and its result is not kept.
            docObj.Activate(DSODM_ACTION_CLOSEDIRECTSESSION);

            HelperObj obj = new HelperObjClass();
            string strCaption = obj.GetResourceString("SDK", IDS_OFC2007_DSADDIN);
            // An nRet of 0 selects the success message; any other value selects the failure
            // message.
            string strMsg = obj.GetResourceString("SDK", (nRet == 0) ? IDS_OFC2007_UNCHKOUT_OK : IDS_OFC2007_UNCHKOUT_NOK);
            MessageBox.Show(strMsg, strCaption);
             
            _Discarded = (nRet == 0);
        }

        public void Save()
        {
            officeDoc.Save();
        }

        /**
         * Look up a task pane of this document by its id.
         */
        public CustomTaskPane FindTaskPane(int id)
        {
            CustomTaskPane panel;
            try
            {
                // Indexing throws KeyNotFoundException for an unknown id, which is turned into a
                // null result.
                panel = panes[id];
                return panel;
            }
            catch (KeyNotFoundException)
            {
                return null;
            }
        }

        /**
         * Create and return a DocumentRouting instance to manage the routing info for this document.
         */
        public DocumentRouting GetDocumentRouting()
        {
            // Returns null without any server lookup when the document cannot be identified.
            if (!QueryDocInfo())
                return null;
            // GetServer can still return null here, and that null is passed into DocumentRouting.
            DocumentRouting docRouting = new DocumentRouting(_FileHandle, GetServer());
            return docRouting;
        }

        public Server GetServer()
        {
            if (_DSServerMapId == 0)
                return null;  // not our document

            // A fresh store is created and loaded on every call, so the server map is read again
            // each time and no Server is cached.
            StoreClass store = new StoreClass();
            store.Load();
            object objServerMapId = _DSServerMapId;
            // The map id is boxed into an object because Find takes it by reference; matching is
            // by instance id.
            Server svr = store.Find(ref objServerMapId, (int) (SVRMAP_COMPARE_INSTANCEID | SVRMAP_FIND_NOBLANKSVR));
            return svr;
        }

        public void OnDocMgmtInfo()
        {
            if (!QueryDocInfo())
                return;
            Server svr = GetServer();
            if (svr == null)
                return;
            // Opens the document's property page with the default handler, built from the server
            // address followed by the file handle.
            System.Diagnostics.Process.Start(String.Format("{0}dsweb/ViewProps/{1}", svr.DocuShareAddress, _FileHandle));
        }

        public void OnRoute()
        {
            // Needs both an identified document and a resolvable base URL.
            if (!QueryDocInfo() || ServerURL == null)
                return;
            // The server's auth token is handed to the form as the cookie for the routing page.
            string strCookie = GetCookie();


            // The wizard path and the file handle, as the documents parameter, are appended to the
            // cached base URL.
            string strURL = String.Format("{0}routing/routing_wizard_link.jsp?documents={1}", ServerURL, _FileHandle);
            RoutingForm form = new RoutingForm();
            form.Cookie = strCookie;
            form.NavigateTo(strURL);
            form.Show();
        }

        public void OnUnCheckOut()
        {
            UnCheckOut();
        }

        public void OnViewVersionHistory()
        {
            if (!QueryDocInfo())
                return;

            ItemObj item = new ItemObjClass();  // ItemObj COM object, not DSItem! VerHistory Item parameter requires an ItemObj.
            // Map id and handle are both known once QueryDocInfo has succeeded.
            item.DSServerMapId = _DSServerMapId;
            item.Handle = _FileHandle;

            VersionHistoryUI dlg = new VersionHistoryUIClass();
            dlg.AddItemObject(item);
            dlg.RunDialog();
        }

        /// <summary>
        /// Repeats GetServer's store lookup and returns an empty string when no server matches; it
        /// is called only from OnRoute, after QueryDocInfo has confirmed a nonzero map id.
        /// </summary>
        private string GetCookie()
        {
            StoreClass store = new StoreClass();
            store.Load();
            object objServerMapId = _DSServerMapId;
            Server svr = store.Find(ref objServerMapId, (int) (SVRMAP_COMPARE_INSTANCEID | SVRMAP_FIND_NOBLANKSVR));
            if (svr == null)
                return "";

            return svr.AuthToken;
        }


        /// <summary>
        /// Succeeds at once when the id is already known. Otherwise it queries up to three times,
        /// 100 ms apart, until one finds the document. A failed query is never repeated.
        /// </summary>
        private bool QueryDocInfo()
        {
            // making HTTP request to server is expensive. Save a flag to check for *subsequent* invocations
            if (_DSServerMapId != 0)
                return true;
            // Reached only when an earlier call used up all its attempts, so false is returned
            // without a new query.
            if (_Queried)
                return false;
            // The loop stops early once IsDocuShare sets a nonzero id; a sleep comes before only
            // the second and third attempts, so the longest wait is 200 ms.
            for (int ii = 0; ii < 3 && _DSServerMapId == 0; ii++)
            {
                if (ii > 0)
                    System.Threading.Thread.Sleep(100);
                // Both out values are assigned on every attempt, including the handle when the id
                // comes back 0.
                officeDoc.IsDocuShare(out _FileHandle, out _DSServerMapId);
            }
            _Queried = true;
            return (_DSServerMapId != 0);
        }
  
    }
}
