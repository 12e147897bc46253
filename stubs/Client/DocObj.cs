// Stand-in for the document-management client's document object (Interop.DSDOCOBJLib): select, new,
// open (download into the local work folder, with the lock), save (upload a new version), save as
// (create on the server), close, offline copies, and the ODMA provider that the Office stand-in uses
// during a direct session. Its dialogs are plain WinForms dialogs with OK and Cancel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Interop.DSMonLib;
using Interop.DSServerMap;
using Interop.DSUtilityLib;
using Microsoft.Office.Core;

namespace Interop.DSDOCOBJLib
{
    [ComImport, Guid("5D2A6C10-1E53-4C6A-9A40-6B2D7E1C0A06"), CoClass(typeof(DocObjClass))]
    public interface DocObj
    {
        int Activate(short action);
        int SetInfo(short id, string value);
        string GetInfo(short id);
        int Select(int flags);
        int New(int flags, string editorId, string reserved);
        int Open(int flags);
        int Save();
        int SaveAs(string editorId);
        int Close();
        int IsLocked { get; }
        string DocLocation { get; set; }
        string DocId { get; }
        int FileHandle { get; }
        bool UploadOnSave { get; set; }
    }

    public class DocObjClass : DocObj
    {
        const short ODM_AUTHOR = 1, ODM_TYPE = 3, ODM_TITLETEXT = 4, DSDOC_LOCALNAME_REL = 121, DSDOC_SERVER_ACCESSINFO = 210,
            DSDOC_SRCCONTENTLINKID = 318, DSDOC_USERFILETYPES = 320, DSDOC_USERFILEEXT = 321, DSDOC_FILEOPENMODE = 400;
        const int ODM_MODIFYMODE = 0x1, ODM_E_CANCEL = 2, DSODM_OPEN_OFFLINE_DOC = 0x20, DSODM_SELDOC_ENABLEFILETYPESELECTOR = 0x800000,
            DSODM_SELDOC_DISABLEAPPSEL = 0x2000000, DSODM_SELDOC_DISABLEMODESEL = 0x40000000;

        /// <summary>The client's upload-on-save setting (DSODM_ACTION_UPLOADONSAVE / DEFERUPLOAD).</summary>
        internal static bool Uploads;

        readonly Dictionary<short, string> info = new Dictionary<short, string>();
        Server server;
        string handle;
        string fileName;
        string location;
        string chosenExt;
        bool modify;
        int locked;
        bool? savedUploads;
        bool noEntryPrompt;
        LocalCopy copy;

        Server GetServer()
        {
            if (server == null)
            {
                int id;
                int.TryParse(GetInfo(DSDOC_SERVER_ACCESSINFO), out id);
                server = Settings.Find(id);
            }
            return server;
        }

        public int Activate(short action)
        {
            switch (action)
            {
                case -13: // open direct session
                    Odma.Provider = OdmaClient.Instance;
                    break;
                case -14: // close direct session
                    Odma.Provider = null;
                    break;
                case -10: // upload on save
                case -11: // defer upload
                    if (savedUploads == null)
                        savedUploads = Uploads;
                    Uploads = action == -10;
                    break;
                case -16: // no entry prompt on SaveAs
                    noEntryPrompt = true;
                    break;
                case -8: // restore settings
                    noEntryPrompt = false;
                    if (savedUploads != null)
                        Uploads = savedUploads.Value;
                    savedUploads = null;
                    break;
                case -17: // stop offline mode: release the lock and drop the record
                    if (copy == null || (copy.Locked && Call("POST", "client/unlock/" + handle) != 200))
                        return 1;
                    LocalCopy.All.Remove(copy);
                    copy = null;
                    break;
            }
            return 0;
        }

        public int SetInfo(short id, string value)
        {
            info[id] = value;
            return 0;
        }

        public string GetInfo(short id)
        {
            string value;
            if (id == DSDOC_SERVER_ACCESSINFO && server != null)
                return server.InstanceId.ToString();
            if (id == DSDOC_LOCALNAME_REL)
                return fileName;
            if (id == DSDOC_FILEOPENMODE)
                return modify ? "ModifyMode" : "ViewMode";
            return info.TryGetValue(id, out value) ? value ?? "" : "";
        }

        int Call(string method, string path)
        {
            string answer;
            return Settings.Call(GetServer(), method, path, null, out answer);
        }

        /// <summary>The dialog listing the server's documents; Cancel gives ODM_E_CANCEL.</summary>
        public int Select(int flags)
        {
            string answer;
            if (Settings.Call(GetServer(), "GET", "client/documents", null, out answer) != 200)
                return 1;
            string[] exts = Formats(GetInfo(DSDOC_USERFILETYPES)).Select(f => f.Value).ToArray();
            List<XElement> docs = XElement.Parse(answer).Elements("document")
                .Where(d => (flags & DSODM_SELDOC_DISABLEAPPSEL) == 0 || exts.Length == 0
                    || exts.Contains(Path.GetExtension((string)d.Attribute("filename")), StringComparer.OrdinalIgnoreCase)).ToList();
            ListBox list = new ListBox { Dock = DockStyle.Fill };
            foreach (XElement d in docs)
                list.Items.Add(string.Format("{0} ({1}){2}", d.Attribute("title").Value, d.Attribute("filename").Value,
                    d.Attribute("lock").Value.Length > 0 ? ", locked by " + d.Attribute("lock").Value : ""));
            CheckBox edit = new CheckBox { Text = "Open for editing", Dock = DockStyle.Bottom, Checked = (flags & ODM_MODIFYMODE) != 0,
                Enabled = (flags & DSODM_SELDOC_DISABLEMODESEL) == 0 };
            if (!ClientDialog.Ask("Select a document", list, edit) || list.SelectedIndex < 0)
                return ODM_E_CANCEL;
            XElement doc = docs[list.SelectedIndex];
            handle = (string)doc.Attribute("handle");
            fileName = (string)doc.Attribute("filename");
            info[ODM_TITLETEXT] = (string)doc.Attribute("title");
            info[ODM_AUTHOR] = (string)doc.Attribute("author");
            modify = edit.Checked;
            return 0;
        }

        /// <summary>"Word Document (*.docx); Rich Text (*.rtf)" as name and extension pairs.</summary>
        static IEnumerable<KeyValuePair<string, string>> Formats(string list)
        {
            foreach (Match m in Regex.Matches(list ?? "", @"([^;]*?)\s*\(\*(\.[^)]*)\)"))
                yield return new KeyValuePair<string, string>(m.Groups[1].Value.Trim(), m.Groups[2].Value);
        }

        /// <summary>The new-document dialog, shown with the file-type selector only: a format.</summary>
        public int New(int flags, string editorId, string reserved)
        {
            modify = (flags & ODM_MODIFYMODE) != 0;
            if ((flags & DSODM_SELDOC_ENABLEFILETYPESELECTOR) == 0)
                return 0;
            ComboBox format = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            string types = GetInfo(DSDOC_USERFILETYPES);
            List<KeyValuePair<string, string>> formats = Formats(types.Length > 0 ? types : Settings.EditorFileTypes(editorId)).ToList();
            foreach (KeyValuePair<string, string> f in formats)
                format.Items.Add(f.Key + " (*" + f.Value + ")");
            if (formats.Count > 0)
                format.SelectedIndex = 0;
            if (!ClientDialog.Ask("New document", format))
                return ODM_E_CANCEL;
            if (format.SelectedIndex >= 0)
                chosenExt = formats[format.SelectedIndex].Value;
            return 0;
        }

        /// <summary>
        /// Downloads the current version into the work folder (the offline folder with
        /// DSODM_OPEN_OFFLINE_DOC) and takes the lock when the mode allows and it is free. With
        /// DocLocation set beforehand it attaches to that recorded local copy instead.
        /// </summary>
        public int Open(int flags)
        {
            if (handle == null)
            {
                copy = location == null ? null : LocalCopy.Find(location);
                if (copy == null)
                    return 1;
                handle = copy.Handle;
                fileName = copy.FileName;
                server = Settings.Find(copy.ServerId);
                locked = copy.Locked ? 1 : 0;
                return 0;
            }
            string content;
            if (Settings.Call(GetServer(), "GET", "client/content/" + handle, null, out content) != 200)
                return 1;
            bool offline = (flags & DSODM_OPEN_OFFLINE_DOC) != 0;
            string folder = Settings.Root + "\\DocuShare\\Work\\ODM\\" + (offline ? "Offline\\" : "") + handle + "\\";
            Directory.CreateDirectory(folder);
            location = folder + fileName;
            File.WriteAllText(location, content);
            locked = (modify || offline || (flags & ODM_MODIFYMODE) != 0) && Call("POST", "client/lock/" + handle) == 200 ? 1 : 0;
            LocalCopy.All.RemoveAll(c => c.LocalFile == location);
            copy = new LocalCopy { LocalFile = location, FileName = fileName, Handle = handle, ServerId = server.InstanceId, Locked = locked == 1 };
            LocalCopy.All.Add(copy);
            info[ODM_TYPE] = Path.GetExtension(fileName);
            return 0;
        }

        /// <summary>Uploads the local copy as a new version; an offline copy asks first (Cancel gives ODM_E_CANCEL).</summary>
        public int Save()
        {
            if (copy == null)
                return 1;
            if (copy.Offline && !ClientDialog.Ask("Check in", new Label { Text = "Upload " + fileName + " as a new version?", Dock = DockStyle.Fill }))
                return ODM_E_CANCEL;
            return Upload(copy);
        }

        internal static int Upload(LocalCopy c)
        {
            string answer;
            if (Settings.Call(Settings.Find(c.ServerId), "POST", "client/version/" + c.Handle, File.ReadAllBytes(c.LocalFile), out answer) != 200)
                return 1;
            c.Pending = false;
            return 0;
        }

        /// <summary>
        /// With an editor id, creates the document on the server from the info set before (title,
        /// author, extension, source content link), after the entry prompt for the title unless
        /// it was switched off (Cancel gives ODM_E_CANCEL); with null, records the open copy as offline.
        /// </summary>
        public int SaveAs(string editorId)
        {
            if (editorId == null)
            {
                if (copy == null)
                    return 1;
                copy.Offline = true;
                return 0;
            }
            string ext = chosenExt ?? (GetInfo(DSDOC_USERFILEEXT).Length > 0 ? GetInfo(DSDOC_USERFILEEXT) : GetInfo(ODM_TYPE));
            TextBox entry = new TextBox { Text = GetInfo(ODM_TITLETEXT), Dock = DockStyle.Fill };
            if (!noEntryPrompt && !ClientDialog.Ask("Document title", entry))
                return ODM_E_CANCEL;
            string title = entry.Text.Length > 0 ? entry.Text : GetInfo(ODM_TITLETEXT);
            info[ODM_TITLETEXT] = title;
            string name = Path.GetFileNameWithoutExtension(title) + ext;
            string answer;
            string query = string.Format("client/create?title={0}&author={1}&filename={2}&link={3}", Uri.EscapeDataString(title),
                Uri.EscapeDataString(GetInfo(ODM_AUTHOR)), Uri.EscapeDataString(name), Uri.EscapeDataString(GetInfo(DSDOC_SRCCONTENTLINKID)));
            if (Settings.Call(GetServer(), "POST", query, null, out answer) != 200)
                return 1;
            handle = (string)XElement.Parse(answer).Attribute("handle");
            fileName = name;
            info[ODM_TYPE] = ext;
            modify = true;
            return 0;
        }

        /// <summary>Releases the lock and forgets the local copy, except an offline copy, which keeps both.</summary>
        public int Close()
        {
            if (copy != null && !copy.Offline)
            {
                if (copy.Locked)
                    Call("POST", "client/unlock/" + handle);
                LocalCopy.All.Remove(copy);
            }
            copy = null;
            return 0;
        }

        public int IsLocked
        {
            get { return locked; }
        }

        /// <summary>Setting it makes the next Open attach to the recorded local copy at that path.</summary>
        public string DocLocation
        {
            get { return location; }
            set { location = value; handle = null; }
        }

        public string DocId
        {
            get { return handle == null ? "" : "::ODMA\\DsOdma\\" + GetServer().InstanceId + "-" + handle + Path.GetExtension(fileName); }
        }

        public int FileHandle
        {
            get { return handle == null ? 0 : int.Parse(handle.Substring(handle.LastIndexOf('-') + 1)); }
        }

        public bool UploadOnSave
        {
            get { return copy != null && copy.UploadOnSave; }
            set { if (copy != null) copy.UploadOnSave = value; }
        }

        /// <summary>Opens a document named by its ODMA id for the Office stand-in.</summary>
        internal static string OpenOdma(string odmaName, bool readOnly)
        {
            Match m = Regex.Match(odmaName, @"^::ODMA\\DsOdma\\(\d+)-([^.]+)");
            if (!m.Success)
                throw new IOException("Cannot open " + odmaName);
            DocObjClass d = new DocObjClass { server = Settings.Find(int.Parse(m.Groups[1].Value)), handle = m.Groups[2].Value };
            string answer;
            if (Settings.Call(d.server, "GET", "client/document/" + d.handle, null, out answer) != 200)
                throw new IOException("Cannot open " + odmaName);
            d.fileName = (string)XElement.Parse(answer).Attribute("filename");
            if (d.Open(readOnly ? 0 : ODM_MODIFYMODE) != 0)
                throw new IOException("Cannot open " + odmaName);
            return d.location;
        }
    }

    /// <summary>What the Office stand-in asks of the client during a direct session.</summary>
    internal class OdmaClient : IOdmaProvider
    {
        internal static readonly OdmaClient Instance = new OdmaClient();

        /// <summary>Select and open: the local copy of the chosen document.</summary>
        public string SelectDocument(out bool readOnly)
        {
            DocObjClass d = new DocObjClass();
            readOnly = false;
            if (d.Select(0x1) != 0 || d.Open(0) != 0)
                return null;
            readOnly = d.IsLocked == 0;
            return d.DocLocation;
        }

        public string OpenDocument(string odmaName, bool readOnly)
        {
            LocalCopy c = LocalCopy.Find(odmaName);
            return c != null ? c.LocalFile : DocObjClass.OpenOdma(odmaName, readOnly);
        }

        /// <summary>A locked copy is uploaded at once when it has an ODMA name or upload on save is on; otherwise on close.</summary>
        public void DocumentSaved(string name, string localFile)
        {
            LocalCopy c = LocalCopy.Find(name) ?? LocalCopy.Find(localFile);
            if (c == null || !c.Locked)
                return;
            if (Odma.IsOdmaName(name) || DocObjClass.Uploads || c.UploadOnSave)
                DocObjClass.Upload(c);
            else
                c.Pending = true;
        }

        public void DocumentClosed(string name)
        {
            LocalCopy c = LocalCopy.Find(name);
            if (c == null)
                return;
            if (c.Pending)
                DocObjClass.Upload(c);
            if (!c.Offline)
            {
                DocObjClass d = new DocObjClass { DocLocation = c.LocalFile };
                d.Open(0);
                d.Close();
            }
        }
    }
}
