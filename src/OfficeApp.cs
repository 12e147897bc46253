/*
 * Provides the shared base for the Office host wrappers. It tracks the server documents open in
 * the host by full name, and it runs the document-object sessions that check a document out
 * offline and save it back. Subclasses supply the active document and the host's open and Save As
 * calls, and they set the editor file name and ID fields that the session code sends. The base
 * sessions follow one order: open a direct session, pass in the last access info, act on the
 * document, close the session, then store the editor ID. Saving also reads the access info back
 * into the shared field before closing.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace GarneRa
{
    public abstract class OfficeApp
    {
        /// <summary>
        /// Resource string IDs looked up in the "SDK" set for the message box caption and for the
        /// texts shown after an offline checkout and after saving an offline copy.
        /// </summary>
        private const int IDS_DOCUSHARE_CAPTION = 9010;
		private const int IDS_MSG_CHECKOUTOFFLINE = 9029;
		private const int IDS_MSG_ONSAVE_KEEPLOCK = 9030;
		private const int IDS_MSG_ONSAVEFAIL_KEEPLOCK = 9031;

        /// <summary>
        /// Host executable name, set by each subclass constructor; GetUserFileTypes uses it as the
        /// key for the user file types.
        /// </summary>
        protected string _EDITOR_FILENAME;
        /// <summary>
        /// Editor ID, written to the server as the last step after each direct session closes.
        /// </summary>
        protected string _EDITOR_ID;
        protected bool _CanUploadOnSave;
        /// <summary>
        /// Access info passed into each document-object session; both save routes overwrite it with
        /// the value the session reports, so later sessions start from that value.
        /// </summary>
        protected string _LastAccessInfo;
        /// <summary>
        /// Set true only around OnOpenOffline's call to Open and reset right after; it is read
        /// through OpenedOfflineFromMenu.
        /// </summary>
        protected bool _bOpenedOfflineFromMenu;
        /// <summary>
        /// Server documents keyed by full name. AddDoc keeps the first entry for a name, and the
        /// indexer lookups return null for names not tracked.
        /// </summary>
        protected Hashtable m_htDSDocs;

        /// <summary>
        /// Info keys passed to the document object's SetInfo and GetInfo.
        /// </summary>
        protected static readonly short DSDOC_LOCALNAME_REL = 121;
        protected static readonly short DSDOC_SERVER_ACCESSINFO = 210;
        protected static readonly short DSDOC_EDITORID = 317;
        protected static readonly short DSDOC_USERFILETYPES = 320;
        protected static readonly short DSDOC_FILEOPENMODE = 400;

        /// <summary>
        /// Action codes for the document object's Activate. The open and close direct-session codes
        /// bracket every exchange in this class.
        /// </summary>
        protected static readonly short DSODM_ACTION_UPLOADONSAVE = -10;
        protected static readonly short DSODM_ACTION_DEFERUPLOAD = -11;
        protected static readonly short DSODM_ACTION_OPENDIRECTSESSION = -13;
        protected static readonly short DSODM_ACTION_CLOSEDIRECTSESSION = -14;
        protected static readonly short DSODM_ACTION_DISABLEENTRYPROMPTPROCESS = -16;
        protected static readonly short DSODM_ACTION_STOP_OFFLINE_MODE = -17;

        /// <summary>
        /// Bit flags, combined with OR into the Select and Open arguments.
        /// </summary>
        protected static readonly int DSODM_EDITORFLAG_UPLDONSAVE = 0x0100;
        private static readonly int DSODM_OPEN_OFFLINE_DOC = 0x0020;
        private static readonly int DSODM_SELDOC_DISABLEMODESEL = 0x40000000;
        protected static readonly int DSODM_SELDOC_DISABLEAPPSEL = 0x02000000;

        private static readonly int ODM_MODIFYMODE = 0x00000001;
        /// <summary>
        /// Save's result is compared with this code so that a cancelled save shows no message.
        /// </summary>
        private static readonly int ODM_E_CANCEL = 0x00000002;

        public OfficeApp()
        {
            _CanUploadOnSave = false;

            m_htDSDocs = new Hashtable();

            _bOpenedOfflineFromMenu = false;
        }

        public abstract void OnOpenOnline();
        public abstract System.Object Open(string docLocation, bool isReadOnly, out string strFullName);

		/// <summary>
		/// Returns null here. Each shown subclass returns a new wrapper instead, even when the host
		/// has no active document.
		/// </summary>
		public virtual OfficeDoc ActiveDoc
		{
			get
			{
				return null;
			}
		}

        /// <summary>
        /// Looks up the active document's entry by its full name. It returns null when there is no
        /// active document or when that name is not tracked.
        /// </summary>
        public DSDocument ActiveDSDocument
        {
            get
            {
                OfficeDoc doc = this.ActiveDoc;
                if (doc == null)
                    return null;

                return (DSDocument)m_htDSDocs[doc.FullName];
            }
        }

        public bool CanUploadOnSave
        {
            get
            {
                return _CanUploadOnSave;
            }
        }

        public virtual string Caption
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Same lookup as ActiveDSDocument, for a given document; an untracked name gives null.
        /// </summary>
        public DSDocument FindDoc(OfficeDoc doc)
        {
            string strFullName = doc.FullName;

            return (DSDocument)m_htDSDocs[strFullName];
        }

        public string LastAccessInfo
        {
            get
            {
                return _LastAccessInfo;
            }

            set
            {
                _LastAccessInfo = value;
            }
        }

        public virtual int LaunchFileSaveAsDialog()
        {
            return 0;
        }

        public virtual DSDocument NewDoc(System.Object doc, string strFullName)
        {
            return null;
        }

        public bool OpenedOfflineFromMenu
        {
            get
            {
                return _bOpenedOfflineFromMenu;
            }
        }

        /// <summary>
        /// Lets the user pick a server document in a direct session, takes an offline copy of it
        /// and opens that copy in the host. Select is called with the mode and application choices
        /// disabled. Select, Open and SaveAs must each return 0 before the next step runs.
        /// </summary>
        public void OnOpenOffline()
        {
            Interop.DSDOCOBJLib.DocObj docObj = new Interop.DSDOCOBJLib.DocObjClass();
            long hr = docObj.Activate(DSODM_ACTION_OPENDIRECTSESSION);

            hr = docObj.SetInfo(DSDOC_SERVER_ACCESSINFO, _LastAccessInfo);

            hr = docObj.SetInfo(DSDOC_USERFILETYPES, GetUserFileTypes(_EDITOR_FILENAME));

            hr = docObj.Select(
                ODM_MODIFYMODE |
                DSODM_SELDOC_DISABLEMODESEL |
                DSODM_SELDOC_DISABLEAPPSEL
                );
            // Any non-zero Select result skips straight to closing the session.
            if (hr == 0)
            {
                bool bModifyMode = false;

                hr = docObj.Open(DSODM_OPEN_OFFLINE_DOC);
                if (hr == 0)
                {
                    // An IsLocked value of 0 sets the flag that is later passed as Open's second
                    // argument.
                    if (docObj.IsLocked == 0)
                    {
                        bModifyMode = true;
                    }

                    // After this block, hr holds Open's failure code or SaveAs's result. The check
                    // after Close opens the file in the host only when both steps returned 0.
                    hr = docObj.SaveAs(null);
                }

                // Runs whether or not Open succeeded, and it comes before the host opens the file.
                docObj.Close();

                if (hr == 0)
                {
                    Interop.DSUtilityLib.HelperObj objHelper = new Interop.DSUtilityLib.HelperObjClass();
                    string strCaption =
						objHelper.GetResourceString("SDK", IDS_DOCUSHARE_CAPTION);
					string strMessage =
						objHelper.GetResourceString("SDK", IDS_MSG_CHECKOUTOFFLINE);

					System.Windows.Forms.MessageBox.Show(
						strMessage
						,
						strCaption
						);

					//Opening document in offline mode from the DocuShare menu
					//or context menu
                    _bOpenedOfflineFromMenu = true;
                    // The flag is raised only for the duration of this one call to the subclass's
                    // Open.
                    string strFullName;
					this.Open(docObj.DocLocation, bModifyMode, out strFullName);
                    _bOpenedOfflineFromMenu = false;
                }
            }

            // Closing the session and storing the editor ID run even when the selection or the
            // checkout failed.
            hr = docObj.Activate(DSODM_ACTION_CLOSEDIRECTSESSION);

            hr = docObj.SetInfo(DSDOC_EDITORID, _EDITOR_ID);
        }

        public virtual System.Object RealApp
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Removing a name that isn't tracked does nothing.
        /// </summary>
        public void RemoveDoc(string strFullName)
        {
            m_htDSDocs.Remove(strFullName);
        }

        public void RemoveDoc(DSDocument dsDoc)
        {
            this.RemoveDoc(dsDoc.FullName);
        }

        /// <summary>
        /// Saves the active document, and for files under the server work folders it also sends the
        /// save through the document object. An untitled document goes straight to the host's Save
        /// As. A titled one is saved locally first, and its path then picks the route: the offline
        /// folder, the plain work folder, or any other path, which also gets Save As.
        /// </summary>
        public void SaveAsNewVersion()
        {
            OfficeDoc doc = this.ActiveDoc;
			if (System.String.IsNullOrEmpty(doc.FilePath))
			{
				// New untitled doc
				doc.SaveAs();
			}
			else
			{
                doc.Save();

                long hr;

                // Tested before the broader work-folder check below, because an offline path also
                // contains that folder.
                if (doc.FilePath.Contains ("\\DocuShare\\Work\\ODM\\Offline\\"))
                {
                    Interop.DSDOCOBJLib.DocObj docObj = new Interop.DSDOCOBJLib.DocObjClass();

                    hr = docObj.Activate(DSODM_ACTION_OPENDIRECTSESSION);

                    hr = docObj.SetInfo(DSDOC_SERVER_ACCESSINFO, _LastAccessInfo);

                    // The document object is pointed at the local file by its full name instead of
                    // through Select.
                    docObj.DocLocation = doc.FullName;
                    hr = docObj.Open(DSODM_OPEN_OFFLINE_DOC);
                    if (hr == 0)
                    {
                        hr = docObj.Save();

                        // A cancelled save shows no message and leaves the document open. Every
                        // other result shows a message.
                        if (hr != ODM_E_CANCEL)
                        {
                            Interop.DSUtilityLib.HelperObj objHelper =
                                new Interop.DSUtilityLib.HelperObjClass();
                            string strCaption =
						        objHelper.GetResourceString("SDK", IDS_DOCUSHARE_CAPTION);
                            // On success the user chooses whether to keep the lock. Answering No
                            // stops offline mode for the document and closes it in the host.
                            if (hr == 0)
                            {
                                string strMessage =
						            objHelper.GetResourceString("SDK", IDS_MSG_ONSAVE_KEEPLOCK);

						        DialogResult dResult = MessageBox.Show(
                            			strMessage
                            			,
                            			strCaption
                            			,
						                MessageBoxButtons.YesNo);
						        if (DialogResult.No == dResult )
						        {
							        hr = docObj.Activate(DSODM_ACTION_STOP_OFFLINE_MODE);

                                    doc.Close();
						        }
                            }
                            else
                            {
						        // A failed save only reports the failure; the document stays open.
						        string strMessage =
							        objHelper.GetResourceString("SDK", IDS_MSG_ONSAVEFAIL_KEEPLOCK);

						        MessageBox.Show(
							        strMessage
							        ,
							        strCaption
							        );
                            }
                        }

                        docObj.Close();
                    }

                    // Read back even when Open failed, so the next session uses whatever access
                    // info this one reports.
                    _LastAccessInfo = docObj.GetInfo(DSDOC_SERVER_ACCESSINFO);
		
                    hr = docObj.Activate(DSODM_ACTION_CLOSEDIRECTSESSION);

                    //
                    // Update the editor id stored on the server
                    //
                    hr = docObj.SetInfo(DSDOC_EDITORID, _EDITOR_ID);
                }
                else if (doc.FilePath.Contains ("\\DocuShare\\Work\\ODM\\"))
                {
                    Interop.DSDOCOBJLib.DocObj docObj = new Interop.DSDOCOBJLib.DocObjClass();

                    hr = docObj.Activate(DSODM_ACTION_OPENDIRECTSESSION);

                    hr = docObj.SetInfo(DSDOC_SERVER_ACCESSINFO, _LastAccessInfo);

                    // Upload-on-save is switched on only around the second local Save below. It is
                    // deferred again before the session closes.
                    hr = docObj.Activate(DSODM_ACTION_UPLOADONSAVE);

                    doc.Save();

                    _LastAccessInfo = docObj.GetInfo(DSDOC_SERVER_ACCESSINFO);

                    hr = docObj.Activate(DSODM_ACTION_DEFERUPLOAD);

                    hr = docObj.Activate(DSODM_ACTION_CLOSEDIRECTSESSION);

                    //
                    // Update the editor id stored on the server
                    //
                    hr = docObj.SetInfo(DSDOC_EDITORID, _EDITOR_ID);
                }
                else
                    doc.SaveAs();
			}
        }

        /// <summary>
        /// Returns false here; only the Word wrapper overrides it to return true.
        /// </summary>
        public virtual bool SupportsOffline()
        {
            return false;
        }

		/// <summary>
		/// Returns false when the name is already tracked; the existing entry is kept.
		/// </summary>
		public bool AddDoc(string strFullName, DSDocument dsDoc)
		{
			// A duplicate name throws ArgumentException, which is caught to give false. A null
			// name throws ArgumentNullException, which derives from it, so that also gives false.
			bool bAdded = true;

			try
			{
				m_htDSDocs.Add(strFullName, dsDoc);
			}
			catch (ArgumentException)
			{
				bAdded = false;
			}

			return bAdded;
		}

        /// <summary>
        /// Reads the DefaultFileTypes profile value under a path built from the host executable
        /// name. For example, "EXCEL.EXE" gives DsNsx\MSOfficeDlgApps\Files\EXCEL.EXE. The string
        /// is handed to the document object as the user file types.
        /// </summary>
        protected static string GetUserFileTypes(string appFileName)
        {
            Interop.DSUtilityLib.HelperObj objHelper =
                new Interop.DSUtilityLib.HelperObjClass();

			string strRegFile =
				@"DsNsx\MSOfficeDlgApps\Files\" + appFileName;

			//
			// Expect the value to be stored as  REG_SZ DefaultFileTypes
			//
			string strUserFileTypes =
				objHelper.get_ProfileString(strRegFile, "DefaultFileTypes");

            return strUserFileTypes;
        }
    }
}
