using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Interop.DSDOCOBJLib;
using Interop.DSITEMENUMLib;
using Interop.DSServerMap;
using Interop.DSMonLib;
using Interop.DSUtilityLib;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Resources;
using System.Xml.XPath;

namespace GarneRa
{
    /// <summary>
    /// OfficeDoc - base class for Office document objects such as Excel or Word.
    /// </summary>
    [ComVisible(false)]
    public abstract class OfficeDoc
    {
        protected string _EDITOR_FILENAME;
        protected string _EDITOR_ID;
        protected string _FullName;
        protected string _Name;
        protected OfficeApp _OfficeApp;
        protected string _Path;
        protected bool _ReadOnly = false;
        protected bool _UploadOnClose = false;

        /// <summary>
        /// Leaves _Name and _Path null until a derived class sets them; FullName starts as an empty
        /// string so that IsDocuShare can test it.
        /// </summary>
        public OfficeDoc(OfficeApp app)
        {
            _OfficeApp = app;
            _FullName = "";
            _UploadOnClose = false;
        }

        /// <summary>
        /// strFullName must not be null, because IsDocuShare calls StartsWith on it without
        /// checking.
        /// </summary>
        public OfficeDoc(OfficeApp app, string strFullName)
        {
            _OfficeApp = app;
            _FullName = strFullName;
            _UploadOnClose = false;
        }

        /// <summary>
        /// FullName - the file name (including, when applicable, the path) for 
        /// a document loaded by an Office application.
        /// </summary>
        public string FullName
        {
            get { return _FullName; }
            set { _FullName = value; }
        }
        /// <summary>
        /// Name - the file name (not including the path) for a document loaded by an
        /// Office application.
        /// </summary>
        public string Name
        {
            get { return _Name; }
        }

        /// <summary>
        /// FilePath - the path at which a document loaded by an Office app is located.
        /// </summary>
        public string FilePath
        {
            get { return _Path; }
            set { _Path = value; }
        }

        /// <summary>
        /// ReadOnly - flag indicating whether the document is read-only
        /// </summary>
        public bool ReadOnly
        {
            get { return _ReadOnly; }
            set { _ReadOnly = value; }
        }

        /// <summary>
        /// RealDoc - Get the native object corresponding the file loaded in the Office application
        /// </summary>
        public virtual object RealDoc
        {
            // Returns null here; a derived class overrides this to expose the application's own
            // document object.
            get { return null; }
        }

        /// <summary>
        /// Saved - flag indicating whether the document is saved.  This only applies to
        /// PowerPoint; other applications do not use this property.
        /// </summary>
        public virtual bool Saved
        {
            // The base class always reports false and ignores any value set.
            get { return false; }
            set { ; }
        }

        /// <summary>
        /// Close - close a document
        /// </summary>
        public abstract void Close();

        /// <summary>
        /// Save - save an opened document
        /// </summary>
        public abstract void Save();

        /// <summary>
        /// SaveAs - save an open document under a new name
        /// </summary>
        public abstract long SaveAs();

        /// <summary>
        /// CheckInNew - create a new server document from the open document
        /// </summary>
        public virtual long CheckInNew() { return SaveAs(); }

        protected static readonly short DSDOC_SERVER_ACCESSINFO = 210;
        protected static readonly short DSDOC_EDITORID = 317;
        protected static readonly short DSDOC_SRCCONTENTLINKID = 318;
        protected static readonly short DSDOC_USERFILETYPES = 320;
        protected static readonly short DSDOC_USERFILEEXT = 321;

        protected static readonly short DSODM_ACTION_RESTORESETTINGS = -8;
        protected static readonly short DSODM_ACTION_UPLOADONSAVE = -10;
        protected static readonly short DSODM_ACTION_DEFERUPLOAD = -11;
        protected static readonly short DSODM_ACTION_OPENDIRECTSESSION = -13;
        protected static readonly short DSODM_ACTION_CLOSEDIRECTSESSION = -14;
        protected static readonly short DSODM_ACTION_DISABLEENTRYPROMPTPROCESS = -16;

        protected static readonly int DSODM_SELDOC_DISABLEAPPSEL = 0x2000000;       // demand that this file be opened with the current app
        protected static readonly int DSODM_SELDOC_ENABLEFILETYPESELECTOR = 0x800000;       // show file type selector pane with open dialog
        
        protected static readonly int ODM_MODIFYMODE = 1;
        protected static readonly short ODM_AUTHOR = 1;
        protected static readonly short ODM_TYPE = 3;
        protected static readonly short ODM_TITLETEXT = 4;

        [ComVisible(true),
        GuidAttribute("B1501311-7D57-4760-9E3A-1A60CC6A1566"),
        InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
        public interface IHelperObjEx
        {
            /// <summary>
            /// CreateSourceContentLink - creates a Source Content Link and returns the object passed
            /// in as the first argument, after updating the metadata.  On failure, it returns NULL.
            /// </summary>
            /// <param name="source">the Object, from Active X to Word, representing the opened document</param>
            /// <param name="progId">the Active X ProgId for use in creating the correct gateway for the link</param>
            /// <returns></returns>
            [DispId(65548)]
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object CreateSourceContentLink(object source, string progId);
        }

        /// <summary>
        /// Reads the "DefaultFileTypes" value for this application from the profile key
        /// "DsNsx\MSOfficeDlgApps\Files\&lt;appFileName&gt;".
        /// </summary>
        protected static string GetUserFileTypes(string appFileName)
        {
            IHelperObj objHelper = new HelperObj();

            string fileTypeString = objHelper.get_ProfileString(
                "DsNsx\\MSOfficeDlgApps\\Files\\" + appFileName, "DefaultFileTypes");

            return fileTypeString;
        }

        private static readonly long SVRMAP_COMPARE_DSADDR = 2;
        private static readonly long SVRMAP_FIND_NOBLANKSVR = 2147483648;

        protected static readonly int IDS_OFC2007_DSADDIN = 9066;

        /// <summary>
        /// IsDocuShare - check to see if the specified document is a DocuShare document
        /// and return the DocuShare file handle if found to be one.
        /// </summary>
        /// <param name="strFileHandle">receives the handle of the item found</param>
        /// <param name="nDSServerMapId">receives the server map ID of the DocuShare installation</param>
        /// <returns>true if the document is a DocuShare document, false otherwise</returns>
        public bool IsDocuShare(out string strFileHandle, out int nDSServerMapId)
        {
            strFileHandle = "";
            nDSServerMapId = 0;

            // Web addresses are matched against a server map and never against local working
            // folders, so the local-path checks below only apply to file system names.
            if (_FullName.StartsWith("http://") || _FullName.StartsWith("https://"))
            {
                return IsDocuShareUrl(_FullName, out strFileHandle, out nDSServerMapId);
            }

            ItemComparisonMethod comparisonMethod;
            string strNativeFileName;
            if (_FullName.StartsWith("::ODMA\\DsOdma\\"))
            {
                comparisonMethod = ItemComparisonMethod.DocID;
                int iend;
                if (-1 == (iend = _FullName.LastIndexOf('.')))
                    iend = _FullName.Length;
                // Skips the 14-character "::ODMA\DsOdma\" prefix and drops the extension, so
                // "::ODMA\DsOdma\ABC.doc" compares as "ABC". With no dot the rest of the name is
                // used whole.
                strNativeFileName = _FullName.Substring(14, iend - 14);
            }
            else if (_FullName.Contains("\\DocuShare\\Work\\TMP\\"))            // i.e. c:\\Program Files\\Common Files\\DocuShare\\Work\\TMP\\...
            {
                comparisonMethod = ItemComparisonMethod.FileName;
                strNativeFileName = System.IO.Path.GetFileName(_FullName);
            }
            else if (_FullName.Contains("\\DocuShare\\Work\\MON\\"))         // i.e. c:\\Program Files\\Common Files\\DocuShare\\Work\\MON\\...
            {
                comparisonMethod = ItemComparisonMethod.FileName;
                strNativeFileName = System.IO.Path.GetFileName(_FullName);
            }
            else if (_FullName.Contains("\\DocuShare\\Work\\WIP\\"))       // i.e. c:\\Program Files\\Common Files\\DocuShare\\Work\\WIP\\...
            {
                comparisonMethod = ItemComparisonMethod.FileName;
                strNativeFileName = System.IO.Path.GetFileName(_FullName);
            }
            else if (_FullName.Contains("\\DocuShare\\Work\\ODM\\Offline\\"))       // i.e. c:\\Program Files\\Common Files\\DocuShare\\Work\\ODM\\Offline\\...
            {
                comparisonMethod = ItemComparisonMethod.FullPath;
                strNativeFileName = _FullName;
            }
            else if (_FullName.Contains("\\DocuShare\\Work\\ODM\\"))       // i.e. c:\\Program Files\\Common Files\\DocuShare\\Work\\ODM\\...
            {
                comparisonMethod = ItemComparisonMethod.FullPath;
                strNativeFileName = _FullName;
            }
            else
                return false;

            // Create an instance of IFileMonitor - we don't care what's in it
            IFileMonitor monitor = new DSFileMonitor();
            ItemEnum items = new ItemEnum();
            Server server = new Server();  // we don't care about dsaddress etc.
            server.InstanceId = 0;  // local installation of DocuShare - don't care about syncronizing with the server
            // 128 is passed to EditNotify as an unnamed flag value.
            int flags = 128;
            int nRet = monitor.EditNotify(items, server, "",
                flags, 0);

            // A nonzero return leaves the handle empty and the server id at 0, yet the method
            // still reports true.
            if (nRet == 0)
            {
                items.reset();
                // A NextPos of 0 ends the enumeration; the first matching item wins and later
                // duplicates are ignored.
                while (0 != items.NextPos)
                {
                    IItemObj item = items.nextItem;

                    // Check to see if the document matches either the docuShare file name, the ODMA Doc Id or the DsWeb Element path,
                    // depending on which collection we are working with.
                    bool matches = false;
                    if (comparisonMethod == ItemComparisonMethod.DocID)
                    {
                        object objGroup = "DSWIP";
                        object missing = System.Type.Missing;
                        // The item's "OdmaDocId" property is read with "DSWIP" as the second
                        // argument. If that call yields null, the ToString call below throws.
                        object oDocId = item.get_LocalProp("OdmaDocId", ref objGroup, ref missing);
                        matches = strNativeFileName.Equals(oDocId.ToString(), StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                      // FullPath folders compare the whole local path against item.Name, while the
                      // TMP, MON and WIP folders compare only the file name against
                      // ValidatedFileName.
                      string strDSName = ((comparisonMethod == ItemComparisonMethod.FullPath) ? item.Name : item.ValidatedFileName);
                      matches = strNativeFileName.Equals(strDSName, StringComparison.OrdinalIgnoreCase);
                    }

                    if (matches)
                    {
                        // Save the handle.
                        strFileHandle = item.Handle;
                        nDSServerMapId = item.DSServerMapId;
                        break;
                    }
                }
            }

            // Returns true whenever the path lies in a known working folder, even when no
            // enumerated item matched; callers must then expect an empty handle and a server id of
            // 0.
            return true;
        }

        /// <summary>
        /// IsDocuShareUrl - determine if the specified URL is a URL to an element in the server
        /// we are currently connected to
        /// </summary>
        /// <param name="strUrl">the URL to the page that was found</param>
        /// <param name="strFileHandle">the corresponding DocuShare file handle corresponding to the URL</param>
        /// <returns>true when the URL is determined to point to the currently open DocuShare server, false otherwise</returns>
        private bool IsDocuShareUrl(string strUrl, out string strFileHandle, out int nDSServerMapId)
        {
            strFileHandle = "";
            nDSServerMapId = 0;
            bool result = false;

            // Check to see if the URL is to the page that displays the document as HTML, and
            // convert it the URL that Word *believes* it's getting (the actual file).
            Match m = Regex.Match(strUrl, @"(http[s]?://.*/)dsweb/Get/([^/]*)/");
            if (!m.Success || m.Groups.Count != 3)
                return false;

            string strMachineAndPath = m.Groups[1].Value;
            string strFileName = m.Groups[2].Value;

            // We need to find the server map to do the comparison, since the DocuShare file
            // handle depends on the server.
            Store store = new StoreClass();
            store.Load();
            object objAddress = strMachineAndPath;
            // The lookup compares by server address and passes the no-blank-server flag. The
            // combined value 0x80000002 is above int.MaxValue, so the unchecked cast gives a
            // negative int that keeps the same bit pattern.
            Server server = store.Find(ref objAddress,
                (int)(SVRMAP_COMPARE_DSADDR | SVRMAP_FIND_NOBLANKSVR));
            // An InstanceId of 0 is treated as having no usable server map, and the method then
            // returns false.
            if (server != null && server.InstanceId != 0)
            {
                nDSServerMapId = server.InstanceId;

                // In order to do our comparison, we create an empty DocuShare item within the server
                // and run a DsLoad operation to make sure it downloads the file handle from the server.
                ItemObj item = server.CreateObject("File") as ItemObj;
                if (item == null)
                    return false;

                // We set the handle, then set the save/restore settings in the item before
                // trying to download the properties from the server.  We don't want this
                // transaction interfering with any settings of the current search page.
                item.Handle = strFileName;
                int dwGatewayMode = item.DSGatewayMode;
                // Clearing the save and load settings bits keeps this lookup from reading or
                // overwriting the gateway's stored settings. The bits added next keep it silent,
                // with no error dialogs and no server status query.
                dwGatewayMode &= ~(DSAXES_MODE_SAVESETTINGS | DSAXES_MODE_LOADSETTINGS);
                dwGatewayMode |= DSAXES_MODE_SILENT | DSAXES_MODE_NOERRORDLG |
                    DSAXES_MODE_ADDDSCGI | DSAXES_MODE_NOSERVERSTATUSQUERY;
                item.DSGatewayMode = dwGatewayMode;
                item.DSLoadProps();

                // Once we've loaded the file, we look for a single parent - if the URL corresponds
                // to the DocuShare Authoring Admin Page, there will be a single DocuShare document.
                ItemEnum parents = item.EnumObjects(DSCONTF_PARENT) as ItemEnum;
                if (parents == null)
                    return false;

                parents.reset();
                if (0 != parents.NextPos)
                {
                    IItemObj parent = parents.nextItem;
                    strFileHandle = parent.Handle;
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// OnBeforeClose - the Office Add-in should call this method before
        /// an expected close event to give the OfficeDoc class a chance to
        /// prepare (if necessary).
        /// </summary>
        /// <param name="cancel">true if the event should be cancelled</param>
        public virtual void OnBeforeClose(ref bool cancel) { }

        /// <summary>
        /// OnBeforeSave - the Office Add-in should call this method before
        /// an expected save event to give the OfficeDoc class a chance to
        /// prepare (if necessary).
        /// </summary>
        public virtual void OnBeforeSave() { }

        /// <summary>
        /// Chooses which item property is compared with the open file: the ODMA document id, the
        /// item name against the full path, or the validated file name against the bare file name.
        /// </summary>
        private enum ItemComparisonMethod
        {
            DocID = 0,
            FullPath = 1,
            FileName = 2
        }

        private static readonly int DSCONTF_PARENT = 0x00000001;
        private static readonly int DSAXES_MODE_ADDDSCGI = 0x00000008;
        private static readonly int DSAXES_MODE_LOADSETTINGS = 0x00004000;
        private static readonly int DSAXES_MODE_NOERRORDLG = 0x00010000;
        private static readonly int DSAXES_MODE_NOSERVERSTATUSQUERY = 0x01000000;
        private static readonly int DSAXES_MODE_SAVESETTINGS = 0x00002000;
        private static readonly int DSAXES_MODE_SILENT = 0x00000001;
    }
}
