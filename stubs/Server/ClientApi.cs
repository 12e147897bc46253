// Stand-in for the document-management server: a small test/demo server, not the real product.
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GarneRa.Server
{
    /// <summary>The /client/ API (token users) and the /dsweb/ and routing wizard pages.</summary>
    public partial class DocServer
    {
        private Reply Client(string method, string[] parts, NameValueCollection query, string body, XElement user)
        {
            string command = parts[0];
            string handle = parts.Length > 1 ? parts[1] : "";
            if (method == "GET" && command == "documents" && parts.Length == 1)
            {
                return Xml(200, new XElement("documents", Documents().Select(DocumentInfo)));
            }
            if (method == "POST" && command == "create" && parts.Length == 1)
            {
                return Create(query, user);
            }
            if (parts.Length != 2)
            {
                return NotFound();
            }
            if (method == "GET" && command == "parents")
            {
                return Parents(handle);
            }

            XElement doc = Find("document", handle);
            if (doc == null)
            {
                return NotFound();
            }
            string self = (string)user.Attribute("handle");
            string holder = (string)doc.Attribute("lock") ?? "";
            bool foreignLock = holder.Length > 0 && holder != self;
            if (method == "GET" && command == "document")
            {
                return Xml(200, DocumentInfo(doc));
            }
            if (method == "GET" && command == "content")
            {
                return GetContent(handle);
            }
            if (method == "GET" && command == "versions")
            {
                return Xml(200, new XElement("versions", doc.Elements("version").OrderBy(Number).Select(v =>
                    new XElement("version", v.Attribute("handle"), v.Attribute("number"), v.Attribute("author"), v.Attribute("date")))));
            }
            if (method == "POST" && command == "version")
            {
                if (foreignLock)
                {
                    return Xml(409, new XElement("lock", new XAttribute("holder", holder)));
                }
                XElement version = AddVersion(doc, user, body);
                Save();
                return Xml(200, new XElement("version", version.Attribute("handle"), version.Attribute("number")));
            }
            if (method == "POST" && (command == "lock" || command == "unlock"))
            {
                if (foreignLock)
                {
                    return Xml(409, new XElement("lock", new XAttribute("holder", holder)));
                }
                doc.SetAttributeValue("lock", command == "lock" ? self : "");
                Save();
                return Xml(200, new XElement("lock", new XAttribute("holder", (string)doc.Attribute("lock"))));
            }
            return NotFound();
        }

        private static XElement DocumentInfo(XElement doc)
        {
            XElement info = new XElement("document");
            foreach (string name in new[] { "handle", "title", "author", "filename", "parent", "lock" })
            {
                info.SetAttributeValue(name, (string)doc.Attribute(name) ?? "");
            }
            XElement current = CurrentVersion(doc);
            info.SetAttributeValue("version", current == null ? "0" : (string)current.Attribute("number"));
            if (doc.Attribute("link") != null)
            {
                info.SetAttributeValue("link", (string)doc.Attribute("link"));
            }
            return info;
        }

        private XElement AddVersion(XElement doc, XElement user, string content)
        {
            XElement current = CurrentVersion(doc);
            int number = current == null ? 1 : Number(current) + 1;
            XElement version = new XElement("version",
                new XAttribute("handle", NextHandle("Version")),
                new XAttribute("number", number.ToString(CultureInfo.InvariantCulture)),
                new XAttribute("author", FullName(user)),
                new XAttribute("date", Now()),
                content ?? "");
            doc.Add(version);
            return version;
        }

        /// <summary>A created document has no version until its first upload.</summary>
        private Reply Create(NameValueCollection query, XElement user)
        {
            Func<string, string> arg = name => query[name] ?? "";
            string author = arg("author").Length > 0 ? arg("author") : FullName(user);
            XElement doc = new XElement("document",
                new XAttribute("handle", NextHandle("File")),
                new XAttribute("title", arg("title")),
                new XAttribute("author", author),
                new XAttribute("filename", arg("filename")),
                new XAttribute("parent", "Collection-1"),
                new XAttribute("lock", (string)user.Attribute("handle")),
                new XAttribute("link", arg("link")));
            // New documents go after the last existing one, so the file keeps its grouping.
            XElement last = Documents().LastOrDefault();
            if (last != null)
            {
                last.AddAfterSelf(doc);
            }
            else
            {
                data.Root.Add(doc);
            }
            Save();
            return Xml(200, DocumentInfo(doc));
        }

        private Reply Parents(string handle)
        {
            XElement parent = null;
            XElement doc = Find("document", handle);
            if (doc != null)
            {
                parent = Find("collection", (string)doc.Attribute("parent"));
            }
            else
            {
                XElement version = FindVersion(handle);
                parent = version == null ? null : version.Parent;
            }
            if (doc == null && parent == null)
            {
                return NotFound();
            }
            XElement parents = new XElement("parents");
            if (parent != null)
            {
                parents.Add(new XElement("item", parent.Attribute("handle"), new XAttribute("title", (string)parent.Attribute("title") ?? "")));
            }
            return Xml(200, parents);
        }

        /// <summary>/dsweb/Get/{handle}/...: current content of a File, or the content of one Version.</summary>
        private Reply GetContent(string handle)
        {
            XElement doc = Find("document", handle);
            XElement version = doc != null ? CurrentVersion(doc) : FindVersion(handle);
            return doc == null && version == null ? NotFound() : Text(200, version?.Value ?? "");
        }

        private Reply ViewProps(string handle)
        {
            XElement doc = Find("document", handle);
            if (doc == null)
            {
                return NotFound();
            }
            StringBuilder html = new StringBuilder();
            html.Append("<h1>").Append(Esc((string)doc.Attribute("title"))).Append("</h1>\n<table>\n");
            string holder = (string)doc.Attribute("lock") ?? "";
            XElement holderUser = Find("user", holder);
            string[][] rows =
            {
                new[] { "Title", (string)doc.Attribute("title") },
                new[] { "Author", (string)doc.Attribute("author") },
                new[] { "File name", (string)doc.Attribute("filename") },
                new[] { "Locked by", holderUser != null ? FullName(holderUser) + " (" + holder + ")" : holder.Length > 0 ? holder : "nobody" },
            };
            foreach (string[] row in rows)
            {
                html.Append("<tr><th>").Append(Esc(row[0])).Append("</th><td>").Append(Esc(row[1])).Append("</td></tr>\n");
            }
            html.Append("</table>\n<h2>Versions</h2>\n<ul>\n");
            foreach (XElement v in doc.Elements("version").OrderBy(Number))
            {
                html.Append("<li>").Append(Esc(String.Format("Version {0} ({1}) by {2}, {3}",
                    (string)v.Attribute("number"), (string)v.Attribute("handle"), (string)v.Attribute("author"), (string)v.Attribute("date"))))
                    .Append("</li>\n");
            }
            html.Append("</ul>\n");
            return Html("Properties of " + (string)doc.Attribute("title"), html.ToString());
        }

        /// <summary>The routing wizard page: a signed-in check on the Cookie header and the possible recipients.</summary>
        private Reply RoutingWizard(string documents, string cookie)
        {
            List<string> titles = new List<string>();
            foreach (string handle in documents.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XElement doc = Find("document", handle);
                titles.Add(doc != null ? (string)doc.Attribute("title") : handle);
            }
            // The whole header or the value of any name=value part may carry the token.
            List<string> candidates = new List<string>();
            if (!String.IsNullOrEmpty(cookie))
            {
                candidates.Add(cookie.Trim());
                foreach (string part in cookie.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    candidates.Add((eq < 0 ? part : part.Substring(eq + 1)).Trim());
                }
                candidates.RemoveAll(c => c.Length == 0);
            }
            XElement signedIn = Users().FirstOrDefault(u => candidates.Contains((string)u.Attribute("token")));
            string title = "Route " + String.Join(", ", titles);
            StringBuilder html = new StringBuilder();
            html.Append("<h1>").Append(Esc(title)).Append("</h1>\n<p>")
                .Append(signedIn != null ? "signed in as " + Esc(FullName(signedIn)) : "not signed in").Append("</p>\n");
            html.Append("<p>Possible recipients:</p>\n<ul>\n");
            foreach (XElement u in Users())
            {
                html.Append("<li>").Append(Esc(FullName(u) + " (" + (string)u.Attribute("username") + ")")).Append("</li>\n");
            }
            html.Append("</ul>\n");
            return Html(title, html.ToString());
        }
    }
}
