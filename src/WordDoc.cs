/*
 * Wraps a Word document for the OfficeDoc base class and stores it as a new document on the
 * server. CheckInNew creates a DocObj, fills in link, type, title and access attributes, has the
 * user save it, then writes the Word document to the DocObj's local location in a format chosen
 * from the stored extension and registers a DSWordDocument with the OfficeApp. On success the
 * DocObj stays open and _IsOpened is set; OnBeforeClose later pushes unsaved changes through it
 * and closes it. SaveAs is simply CheckInNew, and the server access info is passed in and out
 * through _OfficeApp.LastAccessInfo so successive check-ins share it.
 */
using System;
using System.IO;
using System.Reflection;
using Word = Microsoft.Office.Interop.Word;
using Interop.DSDOCOBJLib;
using Interop.DSUtilityLib;

namespace GarneRa
{
    public class WordDoc : OfficeDoc
    {
        // Constants
        private const int IDS_FILEFORMATLIST_WORD2007 = 9097;

        // Document being managed
        Word.Document _RealDoc;
        /// <summary>
        /// True only after CheckInNew finished its save path; it decides whether CheckInNew and
        /// OnBeforeClose close the DocObj.
        /// </summary>
        bool _IsOpened;
 
        private DocObj _DocObj;

        /// <summary>
        /// Product name as listed in Add/Remove programs...
        /// </summary>
        static readonly string EDITOR_ID = "MS Word 2007";
        
        /// <summary>
        /// File extension for editor file type
        /// </summary>
        static readonly string EDITOR_FILEEXT = ".docx";
        /// <summary>
        /// Filename for Microsoft's Word program (standard path will be used if it is not in the path)
        /// </summary>
        static readonly string EDITOR_FILENAME = "WINWORD.EXE";
        /// <summary>
        /// Bit flag ORed with ODM_MODIFYMODE when the created document is reopened in CheckInNew.
        /// </summary>
        private static readonly Int32 DSODM_SELDOC_TITLEASDOCLOC = 0x00400000;

        /// <summary>
        /// Copies the name, path and read-only state from the live Word document; with a null
        /// document these fields keep whatever the base constructor set.
        /// </summary>
        public WordDoc(OfficeApp app, Word.Document doc) : base(app)
        {
            if (null != doc)
            {
                _RealDoc = doc;
                _FullName = _RealDoc.FullName;
                _Name = _RealDoc.Name;
                _Path = _RealDoc.Path;
                _ReadOnly = _RealDoc.ReadOnly;
            }

            _IsOpened = false;
            _DocObj = null;

            _EDITOR_ID = EDITOR_ID;
            _EDITOR_FILENAME = EDITOR_FILENAME;
        }

        /// <summary>
        /// Leaves _RealDoc unset; the name fields come from the base constructor's handling of
        /// strFullName.
        /// </summary>
        public WordDoc(OfficeApp app, string strFullName) : base(app, strFullName)
        {
            _IsOpened = false;
            _DocObj = null;

            _EDITOR_ID = EDITOR_ID;
            _EDITOR_FILENAME = EDITOR_FILENAME;
        }

        public override object RealDoc { get { return _RealDoc; } }

        public override bool Saved { get { return _RealDoc.Saved; } set { _RealDoc.Saved = value; } }

        /// <summary>
        /// Returns the last status assigned: the New result if creation fails, otherwise the DocObj
        /// SaveAs result, which is 0 on the full success path because later calls don't assign
        /// lRetVal.
        /// </summary>
        public override long CheckInNew()
        {
            long lRetVal = 0;

            // Load the DocuShare User file types as a string for usage in .NET code.
            // Need to load the list of Word supported formats.
            HelperObj dsHelper = new HelperObjClass();
            // Loaded before the DocObj is created and passed to it later as DSDOC_USERFILETYPES.
            string strUserFileTypes = dsHelper.GetResourceString("SDK", IDS_FILEFORMATLIST_WORD2007);

            // A server copy left open by an earlier CheckInNew is closed before a new one is made.
            if (_IsOpened)
            {
                _DocObj.Close();
                _IsOpened = false;
            }
            // A fresh DocObj is made for every call, replacing any earlier one.
            _DocObj = new DocObjClass();

            // Create a New document
            lRetVal = _DocObj.New((ODM_MODIFYMODE | DSODM_SELDOC_DISABLEAPPSEL | DSODM_SELDOC_ENABLEFILETYPESELECTOR), EDITOR_ID, "");
            if (0 == lRetVal)
            {
                // This special type is used for both Word and Powerpoint.
                IHelperObjEx dsHelperEx = dsHelper as IHelperObjEx;
                object objSourceContentLink = dsHelperEx.CreateSourceContentLink(_RealDoc, "Word.Document");

                // Get the link id that will represent our document.
                object objSaveAttribs = objSourceContentLink.GetType().InvokeMember("SaveAttribs", BindingFlags.InvokeMethod, null, objSourceContentLink, null);
                var conId = Convert.ToInt32(objSaveAttribs);
                // Taken from the current Word file name, e.g. "Report.docx" gives ".docx", while
                // ODM_TYPE below is always set to ".docx".
                var extension = Path.GetExtension(_RealDoc.Name);
                
                // Set attributes...
                lRetVal = _DocObj.SetInfo(DSDOC_SERVER_ACCESSINFO, _OfficeApp.LastAccessInfo);
                lRetVal = _DocObj.SetInfo(DSDOC_SRCCONTENTLINKID, conId.ToString());
                lRetVal = _DocObj.SetInfo(ODM_TYPE, EDITOR_FILEEXT);
                lRetVal = _DocObj.SetInfo(ODM_TITLETEXT, _RealDoc.Name);
                lRetVal = _DocObj.SetInfo(DSDOC_USERFILETYPES, strUserFileTypes);
                lRetVal = _DocObj.SetInfo(DSDOC_USERFILEEXT, extension);

                // The DocObj allows us to disable the prompt by modifying the current action.
                lRetVal = _DocObj.Activate(DSODM_ACTION_DISABLEENTRYPROMPTPROCESS);

                lRetVal = _DocObj.SaveAs(EDITOR_ID);
                if (0 == lRetVal)
                {
                    _DocObj.Open(ODM_MODIFYMODE | DSODM_SELDOC_TITLEASDOCLOC);

                    // Read back after Open, so the save format below follows the type the DocObj
                    // now holds.
                    string strDocExt = _DocObj.GetInfo(ODM_TYPE);

                    // Now track the document we created.
                    _OfficeApp.AddDoc(_DocObj.DocLocation, new DSWordDocument(_OfficeApp, this));
                    
                    // Missing fills every optional COM parameter of Word's SaveAs except the file
                    // name and format.
                    object missing = System.Type.Missing;
                    object objFileName = _DocObj.DocLocation;
                    object objFileFormat;
                    // Comparison is case-sensitive and exact, so ".DOCX" or any unlisted extension
                    // falls through to Missing and no format is passed to Word.
                    if (strDocExt.Equals(".rtf"))
                    {
                        objFileFormat = Word.WdSaveFormat.wdFormatRTF;
                    }
                    else if (strDocExt.Equals(".txt"))
                    {
                        objFileFormat = Word.WdSaveFormat.wdFormatText;
                    }
                    else if (strDocExt.Equals(".xml"))
                    {
                        objFileFormat = Word.WdSaveFormat.wdFormatXML;
                    }
                    else if (strDocExt.Equals(".htm"))
                    {
                        objFileFormat = Word.WdSaveFormat.wdFormatHTML;
                    }
                    else if (strDocExt.Equals(".dot"))
                    {
                        objFileFormat = Word.WdSaveFormat.wdFormatTemplate;
                    }
                    else if (strDocExt.Equals(".dotx"))
                    {
                        objFileFormat = Word.WdSaveFormat.wdFormatXMLTemplate;
                    }
                    else if (strDocExt.Equals(".doc"))
                    {
                        objFileFormat = Word.WdSaveFormat.wdFormatDocument;
                    }
                    else if (strDocExt.Equals(".docx"))
                    {
                        objFileFormat = Word.WdSaveFormat.wdFormatXMLDocument;
                    }
                    else
                    {
                        objFileFormat = System.Type.Missing;
                    }

                    // Set the title/author...
                    ((Microsoft.Office.Core.DocumentProperties)_RealDoc.BuiltInDocumentProperties)[Word.WdBuiltInProperty.wdPropertyTitle].Value = _DocObj.GetInfo(ODM_TITLETEXT);
                    ((Microsoft.Office.Core.DocumentProperties)_RealDoc.BuiltInDocumentProperties)[Word.WdBuiltInProperty.wdPropertyAuthor].Value = _DocObj.GetInfo(ODM_AUTHOR);

                    // Writes the Word document to the DocObj's local location, so the document now
                    // lives at that path.
                    _RealDoc.SaveAs(ref objFileName, ref objFileFormat, ref missing,
                      ref missing, ref missing, ref missing, ref missing,
                      ref missing, ref missing, ref missing, ref missing,
                      ref missing, ref missing, ref missing, ref missing, ref missing);

                    // Save changes to document.
                    _DocObj.Save();

                    // Stored back on the app so the next CheckInNew passes the updated access info
                    // to its DocObj.
                    _OfficeApp.LastAccessInfo = _DocObj.GetInfo(DSDOC_SERVER_ACCESSINFO);

                    // Set members to the new document.
                    UpdateRealDoc(_RealDoc);
                    
                    _IsOpened = true;
                }

                // Restore the original settings in case the user is modifing the DocuShare Office options.
                _DocObj.Activate(DSODM_ACTION_RESTORESETTINGS);
            }

            // Covers both a failed New and a failed SaveAs: the DocObj is closed and dropped so no
            // half-created document is tracked.
            if (false == _IsOpened)
            {
                _DocObj.Close();
                
                _DocObj = null;
            }

            return lRetVal;
        }

        public override void Close()
        {
            object missing = System.Type.Missing;
            _RealDoc.Close(ref missing, ref missing, ref missing);
        }

        /// <summary>
        /// Does nothing for documents not created by CheckInNew; cancel is never set, so closing
        /// always proceeds.
        /// </summary>
        public override void OnBeforeClose(ref bool cancel)
        {
            // Only check-in/update the offline version...
            if (null != _DocObj && _IsOpened)
            {
                // Unsaved edits are first written to the local file by Save, then sent through the
                // DocObj before it is closed.
                if (false == _RealDoc.Saved)
                {
                    Save();

                    _DocObj.Save();
                }

                _DocObj.Close();

                _DocObj = null;
            }
        }

        public override void Save()
        {
            _RealDoc.Save();
        }

        public override long SaveAs()
        {
            return CheckInNew();
        }

        /// <summary>
        /// A null document clears the names to empty strings and sets read-only to false.
        /// </summary>
        private void UpdateRealDoc(Word.Document doc)
        {
            _RealDoc = doc;

            _FullName = (null != _RealDoc) ? _RealDoc.FullName : "";
            _Name = (null != _RealDoc) ? _RealDoc.Name : "";
            _Path = (null != _RealDoc) ? _RealDoc.Path : "";
            _ReadOnly = (null != _RealDoc) ? _RealDoc.ReadOnly : false;

        }
    }
}
