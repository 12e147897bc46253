// Stand-in for the document-management client's file monitor (Interop.DSMonLib): it keeps the
// record of the local copies that the client downloaded, and lists them for EditNotify.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Interop.DSITEMENUMLib;
using Interop.DSServerMap;

namespace Interop.DSMonLib
{
    public interface IFileMonitor
    {
        int EditNotify(ItemEnum items, Server server, string name, int flags, int reserved);
    }

    [ComImport, Guid("5D2A6C10-1E53-4C6A-9A40-6B2D7E1C0A05"), CoClass(typeof(DSFileMonitorClass))]
    public interface DSFileMonitor : IFileMonitor
    {
    }

    public class DSFileMonitorClass : DSFileMonitor
    {
        /// <summary>Fills the enumeration with every recorded local copy.</summary>
        public int EditNotify(ItemEnum items, Server server, string name, int flags, int reserved)
        {
            ItemEnumClass list = (ItemEnumClass)items;
            foreach (LocalCopy copy in LocalCopy.All)
            {
                ItemObjClass item = new ItemObjClass { Handle = copy.Handle, DSServerMapId = copy.ServerId, ItemName = copy.LocalFile, FileName = copy.FileName };
                item.LocalProps["OdmaDocId"] = copy.OdmaDocId;
                list.Items.Add(item);
            }
            return 0;
        }
    }

    /// <summary>One local copy of a server document, as the client recorded it.</summary>
    internal class LocalCopy
    {
        internal static readonly List<LocalCopy> All = new List<LocalCopy>();

        internal string LocalFile;
        internal string FileName;
        internal string Handle;
        internal int ServerId;
        internal bool Locked;
        internal bool Offline;
        /// <summary>Saved since the last upload.</summary>
        internal bool Pending;
        /// <summary>Each save of this copy is uploaded at once.</summary>
        internal bool UploadOnSave;

        internal string OdmaDocId
        {
            get { return ServerId + "-" + Handle; }
        }

        internal static LocalCopy Find(string name)
        {
            return All.FirstOrDefault(c => string.Equals(c.LocalFile, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(OdmaName(c), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>"::ODMA\DsOdma\&lt;server id&gt;-&lt;handle&gt;&lt;extension&gt;".</summary>
        internal static string OdmaName(LocalCopy c)
        {
            return "::ODMA\\DsOdma\\" + c.OdmaDocId + System.IO.Path.GetExtension(c.FileName);
        }
    }
}
