// Stand-in for the document-management client's item library (Interop.DSITEMENUMLib): server items,
// item enumerations and the gateway that posts the routing XML to the server over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Interop.DSServerMap;

namespace Interop.DSITEMENUMLib
{
    /// <summary>
    /// Server items keep a handle, names, local properties and a server id; EnumObjects with bit 1
    /// returns the parents that the last DSLoadProps call fetched from that item's server. The
    /// gateway posts synchronously through Settings.Call and ignores the options argument of
    /// SetMode, so InitiatePost already reports completion and AwaitCompletion has nothing to wait
    /// for. The reply file is written even after a non-2xx status, unless the fail-on-error mode is
    /// set; in that case it reports failure and writes nothing.
    /// </summary>
    public enum DSGATEWAY_FLAGS
    {
        DSGATEWAY_MODE_USETX_ALWAYS = 0x1,
        DSGATEWAY_MODE_FAILONERR = 0x2,
        DSGATEWAY_OPTION_READBUFFER = 0x1,
        DSGATEWAY_OPTION_WRITEBUFFER = 0x2,
        DSGATEWAY_OPTION_TRANSLATE_XMLHEADER = 0x4,
        DSGATEWAY_OPTION_TRANSLATE_DELETECRLF = 0x8,
        DSGATEWAY_OPTION_TRANSLATE_XMLBODY = 0x10,
        DSGATEWAY_OPTION_TRANSLATE_WRITECRLF = 0x20
    }

    public enum DSMOVERS { DSM_HTTP_UTF8_XMLPOST = 7 }

    public enum DSSTARTSTATUS { DS_START_FAILED = 0, DS_START_INITIATED = 1, DS_START_COMPLETE = 2 }

    public interface IGatewayHandler
    {
        void SetMode(int mode, int options);
        int InitiatePost(int mover, ref object content, ref object frames, string url, object headers, object progress, string replyFile);
        int AwaitCompletion();
    }

    /// <summary>Posts to "&lt;server address&gt;dscgi/ds.py/&lt;url&gt;" and writes the reply to the given file.</summary>
    internal class Gateway : IGatewayHandler
    {
        readonly Server server;
        int mode;

        internal Gateway(Server server)
        {
            this.server = server;
        }

        public void SetMode(int mode, int options)
        {
            this.mode = mode;
        }

        public int InitiatePost(int mover, ref object content, ref object frames, string url, object headers, object progress, string replyFile)
        {
            string answer;
            int status = Settings.Call(server, "POST", "dscgi/ds.py/" + url, Encoding.UTF8.GetBytes((string)content), out answer);
            if (status / 100 != 2 && (mode & (int)DSGATEWAY_FLAGS.DSGATEWAY_MODE_FAILONERR) != 0)
                return (int)DSSTARTSTATUS.DS_START_FAILED;
            File.WriteAllText(replyFile, answer);
            return (int)DSSTARTSTATUS.DS_START_COMPLETE;
        }

        public int AwaitCompletion()
        {
            return (int)DSSTARTSTATUS.DS_START_COMPLETE;
        }
    }

    public interface IItemObj
    {
        string Handle { get; set; }
        string Name { get; }
        string ValidatedFileName { get; }
        int DSServerMapId { get; set; }
        int DSGatewayMode { get; set; }
        object get_LocalProp(string name, ref object group, ref object defaultValue);
        IGatewayHandler OpenGateway();
        void DSLoadProps();
        object EnumObjects(int flags);
    }

    [ComImport, Guid("5D2A6C10-1E53-4C6A-9A40-6B2D7E1C0A03"), CoClass(typeof(ItemObjClass))]
    public interface ItemObj : IItemObj
    {
    }

    /// <summary>An item of a server (or a recorded local copy, as the monitor lists them).</summary>
    public class ItemObjClass : ItemObj
    {
        internal string ItemName = "";
        internal string FileName = "";
        internal readonly Dictionary<string, object> LocalProps = new Dictionary<string, object>();
        List<IItemObj> parents = new List<IItemObj>();

        public string Handle { get; set; }
        public string Name { get { return ItemName; } }
        public string ValidatedFileName { get { return FileName; } }
        public int DSServerMapId { get; set; }
        public int DSGatewayMode { get; set; }

        public object get_LocalProp(string name, ref object group, ref object defaultValue)
        {
            object value;
            return LocalProps.TryGetValue(name, out value) ? value : defaultValue;
        }

        public IGatewayHandler OpenGateway()
        {
            return new Gateway(Settings.Find(DSServerMapId));
        }

        /// <summary>Loads the item's parents from its server.</summary>
        public void DSLoadProps()
        {
            string answer;
            parents = new List<IItemObj>();
            if (Settings.Call(Settings.Find(DSServerMapId), "GET", "client/parents/" + Handle, null, out answer) != 200)
                return;
            foreach (XElement e in XElement.Parse(answer).Elements("item"))
                parents.Add(new ItemObjClass { Handle = (string)e.Attribute("handle"), ItemName = (string)e.Attribute("title"), DSServerMapId = DSServerMapId });
        }

        /// <summary>DSCONTF_PARENT (1) gives the parents that DSLoadProps loaded.</summary>
        public object EnumObjects(int flags)
        {
            ItemEnumClass items = new ItemEnumClass();
            if ((flags & 1) != 0)
                items.Items.AddRange(parents);
            return items;
        }
    }

    [ComImport, Guid("5D2A6C10-1E53-4C6A-9A40-6B2D7E1C0A04"), CoClass(typeof(ItemEnumClass))]
    public interface ItemEnum
    {
        void reset();
        int NextPos { get; }
        IItemObj nextItem { get; }
    }

    /// <summary>NextPos is 0 once every item has been read.</summary>
    public class ItemEnumClass : ItemEnum
    {
        internal readonly List<IItemObj> Items = new List<IItemObj>();
        int pos;

        public void reset()
        {
            pos = 0;
        }

        public int NextPos
        {
            get { return pos < Items.Count ? pos + 1 : 0; }
        }

        public IItemObj nextItem
        {
            get { return Items[pos++]; }
        }
    }
}
