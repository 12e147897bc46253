// Stand-in for the document-management client's server map library (Interop.DSServerMap) and for
// the client's local state. One settings file, named by the environment variable
// GARNERA_CLIENT_SETTINGS, holds the server map, the profile strings and the local work root:
//   <client root="/tmp/work">
//     <server id="1" address="http://127.0.0.1:8780/" user="1" token="..."/>
//     <profile key="DsNsx\MSOfficeDlgApps\Files\WINWORD.EXE" name="DefaultFileTypes" editor="MS Word 2007" value="..."/>
//   </client>
// Requests go over HTTP to the stand-in server (stubs/Server).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace Interop.DSServerMap
{
    [ComImport, Guid("5D2A6C10-1E53-4C6A-9A40-6B2D7E1C0A01"), CoClass(typeof(ServerClass))]
    public interface Server
    {
        int InstanceId { get; set; }
        string DocuShareAddress { get; }
        string AuthToken { get; }
        int UserHandle { get; }
        object CreateObject(string className);
    }

    public class ServerClass : Server
    {
        internal string Address = "";
        internal string Token = "";
        internal int User;

        public int InstanceId { get; set; }
        public string DocuShareAddress { get { return Address; } }
        public string AuthToken { get { return Token; } }
        public int UserHandle { get { return User; } }

        public object CreateObject(string className)
        {
            Interop.DSITEMENUMLib.ItemObjClass item = new Interop.DSITEMENUMLib.ItemObjClass();
            item.DSServerMapId = InstanceId;
            return item;
        }
    }

    [ComImport, Guid("5D2A6C10-1E53-4C6A-9A40-6B2D7E1C0A02"), CoClass(typeof(StoreClass))]
    public interface Store
    {
        void Load();
        Server Find(ref object key, int flags);
    }

    /// <summary>The server map, read from the settings file.</summary>
    public class StoreClass : Store
    {
        const int SVRMAP_COMPARE_DSADDR = 0x2;
        const int SVRMAP_COMPARE_INSTANCEID = 0x20;
        List<Server> servers = new List<Server>();

        public void Load()
        {
            servers = Settings.Servers();
        }

        /// <summary>Finds a server by instance id or by address (trailing slash and case aside); null when none.</summary>
        public Server Find(ref object key, int flags)
        {
            foreach (Server s in servers)
            {
                if ((flags & SVRMAP_COMPARE_INSTANCEID) != 0 && Convert.ToInt32(key) == s.InstanceId)
                    return s;
                if ((flags & SVRMAP_COMPARE_DSADDR) != 0 && key is string
                    && string.Equals(((string)key).TrimEnd('/'), s.DocuShareAddress.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            return null;
        }
    }

    /// <summary>The settings file and the HTTP calls to the server.</summary>
    internal static class Settings
    {
        static XElement Load()
        {
            string file = Environment.GetEnvironmentVariable("GARNERA_CLIENT_SETTINGS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return new XElement("client");
            return XElement.Load(file);
        }

        internal static List<Server> Servers()
        {
            return Load().Elements("server").Select(e => (Server)new ServerClass
            {
                InstanceId = (int)e.Attribute("id"),
                Address = (string)e.Attribute("address"),
                Token = (string)e.Attribute("token"),
                User = (int)e.Attribute("user")
            }).ToList();
        }

        internal static Server Find(int id)
        {
            List<Server> servers = Servers();
            return servers.FirstOrDefault(s => s.InstanceId == id) ?? servers.FirstOrDefault();
        }

        internal static string Profile(string key, string name)
        {
            return Load().Elements("profile").Where(e => (string)e.Attribute("key") == key && (string)e.Attribute("name") == name)
                .Select(e => (string)e.Attribute("value")).FirstOrDefault() ?? "";
        }

        internal static string EditorFileTypes(string editor)
        {
            return Load().Elements("profile").Where(e => (string)e.Attribute("editor") == editor)
                .Select(e => (string)e.Attribute("value")).FirstOrDefault() ?? "";
        }

        /// <summary>The local work root; paths below it use backslashes, as the add-in tests them.</summary>
        internal static string Root
        {
            get { return (string)Load().Attribute("root") ?? Path.GetTempPath(); }
        }

        /// <summary>Sends a request; gives the HTTP status and the answer's text.</summary>
        internal static int Call(Server server, string method, string path, byte[] body, out string answer)
        {
            using (WebClient web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                web.Headers["X-Token"] = server.AuthToken;
                string url = server.DocuShareAddress + path;
                try
                {
                    answer = method == "GET" ? web.DownloadString(url) : Encoding.UTF8.GetString(web.UploadData(url, method, body ?? new byte[0]));
                    return 200;
                }
                catch (WebException e)
                {
                    HttpWebResponse resp = e.Response as HttpWebResponse;
                    if (resp == null)
                    {
                        answer = e.Message;
                        return 0;
                    }
                    using (StreamReader r = new StreamReader(resp.GetResponseStream()))
                        answer = r.ReadToEnd();
                    return (int)resp.StatusCode;
                }
            }
        }
    }
}
