// Stand-in for the document-management server: a small test/demo server, not the real product.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace GarneRa.Server
{
    /// <summary>
    /// HTTP stand-in for the document-management server. All state lives in one XML file
    /// (data.xml), which is written back after every change. Requests are served one at a time
    /// on a background thread.
    /// </summary>
    public partial class DocServer
    {
        private readonly string dataFile;
        private readonly XDocument data;
        private readonly object sync = new object();
        private HttpListener listener;
        private Thread worker;

        /// <summary>Loads dataFolder/data.xml.</summary>
        public DocServer(string dataFolder)
        {
            dataFile = Path.Combine(dataFolder, "data.xml");
            data = XDocument.Load(dataFile);
        }

        public void Start(int port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(String.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port));
            listener.Start();
            worker = new Thread(Serve);
            worker.IsBackground = true;
            worker.Name = "DocServer";
            worker.Start(listener);
        }

        public void Stop()
        {
            HttpListener l = listener;
            listener = null;
            if (l == null)
            {
                return;
            }
            try
            {
                l.Stop();
                l.Close();
            }
            catch (Exception)
            {
            }
            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join(5000);
            }
            worker = null;
        }

        private void Serve(object state)
        {
            HttpListener l = (HttpListener)state;
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = l.GetContext();
                }
                catch (Exception)
                {
                    // Stop() makes GetContext throw; anything else is retried while listening.
                    continue;
                }
                Handle(ctx);
            }
        }

        /// <summary>One request: any exception in a handler is answered with 500.</summary>
        private void Handle(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                string body;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, new UTF8Encoding(false)))
                {
                    body = r.ReadToEnd();
                }
                lock (sync)
                {
                    reply = Dispatch(ctx.Request, body);
                }
            }
            catch (Exception e)
            {
                reply = Text(500, "internal error: " + e.Message);
            }
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(reply.Body ?? "");
                ctx.Response.StatusCode = reply.Status;
                if (reply.Status == 207)
                {
                    ctx.Response.StatusDescription = "Multi-Status";
                }
                ctx.Response.ContentType = reply.ContentType + "; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    ctx.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private Reply Dispatch(HttpListenerRequest request, string body)
        {
            string method = request.HttpMethod.ToUpperInvariant();
            string path = request.Url.AbsolutePath;
            NameValueCollection query = request.QueryString;

            if (path.StartsWith("/client/", StringComparison.Ordinal))
            {
                XElement user = Users().FirstOrDefault(u => (string)u.Attribute("token") == request.Headers["X-Token"]);
                if (user == null || String.IsNullOrEmpty(request.Headers["X-Token"]))
                {
                    return Text(401, "unknown or missing token");
                }
                return Client(method, path.Substring("/client/".Length).Split('/'), query, body, user);
            }
            if (method == "GET" && path.StartsWith("/dsweb/Get/", StringComparison.Ordinal))
            {
                return GetContent(path.Substring("/dsweb/Get/".Length).Split('/')[0]);
            }
            if (method == "GET" && path.StartsWith("/dsweb/ViewProps/", StringComparison.Ordinal))
            {
                return ViewProps(path.Substring("/dsweb/ViewProps/".Length).Split('/')[0]);
            }
            if (method == "GET" && path == "/dscgi/ds.py/routing/routing_wizard_link.jsp")
            {
                return RoutingWizard(query["documents"] ?? "", request.Headers["Cookie"]);
            }
            foreach (string verb in new[] { "PROPFIND", "PROPPATCH" })
            {
                string prefix = "/dscgi/ds.py/" + verb + "/";
                if ((method == "POST" || method == verb) && path.StartsWith(prefix, StringComparison.Ordinal))
                {
                    XElement user = Find("user", path.Substring(prefix.Length));
                    if (user == null)
                    {
                        return Text(404, "unknown user");
                    }
                    return verb == "PROPFIND" ? PropFind(path, user, body) : PropPatch(path, user, body);
                }
            }
            return NotFound();
        }

        // ----- data helpers -----

        private IEnumerable<XElement> Users()
        {
            return data.Root.Elements("user");
        }

        private IEnumerable<XElement> Documents()
        {
            return data.Root.Elements("document");
        }

        /// <summary>Element of the given kind (user, document, collection) with that handle, or null.</summary>
        private XElement Find(string kind, string handle)
        {
            return data.Root.Elements(kind).FirstOrDefault(e => (string)e.Attribute("handle") == handle);
        }

        private XElement FindVersion(string handle)
        {
            return Documents().SelectMany(d => d.Elements("version")).FirstOrDefault(v => (string)v.Attribute("handle") == handle);
        }

        private static int Number(XElement version)
        {
            return Int32.Parse((string)version.Attribute("number"), CultureInfo.InvariantCulture);
        }

        private static XElement CurrentVersion(XElement document)
        {
            return document.Elements("version").OrderByDescending(Number).FirstOrDefault();
        }

        private static string FullName(XElement user)
        {
            return (string)user.Attribute("firstname") + " " + (string)user.Attribute("lastname");
        }

        /// <summary>Next free handle "Prefix-n": one more than the highest n in use.</summary>
        private string NextHandle(string prefix)
        {
            int max = 0;
            foreach (XAttribute a in data.Root.Descendants().Attributes("handle"))
            {
                int n;
                if (a.Value.StartsWith(prefix + "-", StringComparison.Ordinal)
                    && Int32.TryParse(a.Value.Substring(prefix.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out n))
                {
                    max = Math.Max(max, n);
                }
            }
            return prefix + "-" + (max + 1).ToString(CultureInfo.InvariantCulture);
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the data back to data.xml; called after every change.</summary>
        private void Save()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);
            // Keeps carriage returns of document content across a reload.
            settings.NewLineHandling = NewLineHandling.Entitize;
            using (XmlWriter w = XmlWriter.Create(dataFile, settings))
            {
                data.Save(w);
            }
        }

        // ----- reply helpers -----

        private sealed class Reply
        {
            public int Status;
            public string ContentType;
            public string Body;
        }

        private static Reply Text(int status, string body)
        {
            return new Reply { Status = status, ContentType = "text/plain", Body = body };
        }

        private static Reply Xml(int status, XElement element)
        {
            return new Reply { Status = status, ContentType = "text/xml", Body = element.ToString(SaveOptions.DisableFormatting) };
        }

        private static Reply Html(string title, string bodyHtml)
        {
            string page = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + Esc(title) + "</title></head>\n<body>\n"
                + bodyHtml + "</body></html>\n";
            return new Reply { Status = 200, ContentType = "text/html", Body = page };
        }

        private static Reply NotFound()
        {
            return Text(404, "not found");
        }

        private static string Esc(string s)
        {
            return WebUtility.HtmlEncode(s ?? "");
        }

        // ----- program -----

        /// <summary>Usage: GarneRa.Server.exe port [dataFolder]; the folder defaults to "data" beside the exe.</summary>
        public static void Main(string[] args)
        {
            int port;
            if (args.Length < 1 || args.Length > 2 || !Int32.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: GarneRa.Server.exe <port> [<dataFolder>]");
                Environment.ExitCode = 1;
                return;
            }
            string folder = args.Length > 1
                ? args[1]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            DocServer server = new DocServer(folder);
            server.Start(port);
            Console.WriteLine("listening on http://127.0.0.1:{0}/", port);
            ManualResetEvent quit = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                quit.Set();
            };
            quit.WaitOne();
            server.Stop();
        }
    }
}
