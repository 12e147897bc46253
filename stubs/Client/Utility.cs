// Stand-in for the document-management client's utility library (Interop.DSUtilityLib): the
// resource strings, the profile strings of the settings file, source content links and the
// version history dialog.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Interop.DSITEMENUMLib;
using Interop.DSServerMap;

namespace Interop.DSUtilityLib
{
    public interface IHelperObj
    {
        string get_ProfileString(string key, string name);
    }

    [ComImport, Guid("5D2A6C10-1E53-4C6A-9A40-6B2D7E1C0A07"), CoClass(typeof(HelperObjClass))]
    public interface HelperObj : IHelperObj
    {
        string GetResourceString(string table, int id);
    }

    public class HelperObjClass : HelperObj, GarneRa.OfficeDoc.IHelperObjEx
    {
        static int lastLinkId;
        internal static readonly Dictionary<int, object> Links = new Dictionary<int, object>();

        /// <summary>The string of the "SDK" table; an unknown id gives an empty string.</summary>
        public string GetResourceString(string table, int id)
        {
            string s;
            return Strings.SDK.TryGetValue(id, out s) ? s : "";
        }

        public string get_ProfileString(string key, string name)
        {
            return Settings.Profile(key, name);
        }

        /// <summary>Records a link to the open document; SaveAttribs on the result gives its id.</summary>
        public object CreateSourceContentLink(object source, string progId)
        {
            int id = ++lastLinkId;
            Links[id] = source;
            return new SourceContentLink(id);
        }
    }

    public class SourceContentLink
    {
        readonly int id;

        internal SourceContentLink(int id)
        {
            this.id = id;
        }

        public int SaveAttribs()
        {
            return id;
        }
    }

    [ComImport, Guid("5D2A6C10-1E53-4C6A-9A40-6B2D7E1C0A08"), CoClass(typeof(VersionHistoryUIClass))]
    public interface VersionHistoryUI
    {
        void AddItemObject(ItemObj item);
        void RunDialog();
    }

    /// <summary>Lists the versions of the added item from its server: number, author, date.</summary>
    public class VersionHistoryUIClass : VersionHistoryUI
    {
        ItemObj item;

        public void AddItemObject(ItemObj item)
        {
            this.item = item;
        }

        public void RunDialog()
        {
            string answer;
            if (Settings.Call(Settings.Find(item.DSServerMapId), "GET", "client/versions/" + item.Handle, null, out answer) != 200)
                return;
            ListView list = new ListView { View = View.Details, Dock = DockStyle.Fill };
            list.Columns.Add("Version", 60);
            list.Columns.Add("Author", 120);
            list.Columns.Add("Date", 150);
            foreach (XElement v in XElement.Parse(answer).Elements("version"))
                list.Items.Add(new ListViewItem(new[] { (string)v.Attribute("number"), (string)v.Attribute("author"), (string)v.Attribute("date") }));
            ClientDialog.Ask("Version history of " + item.Handle, list);
        }
    }

    /// <summary>A modal dialog with the given controls and OK / Cancel buttons.</summary>
    internal static class ClientDialog
    {
        internal static bool Ask(string caption, params Control[] body)
        {
            using (Form form = new Form { Text = caption, Width = 460, Height = 300, StartPosition = FormStartPosition.CenterScreen })
            {
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                for (int i = body.Length - 1; i >= 0; i--)
                    form.Controls.Add(body[i]);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK;
            }
        }
    }
}
