// Stand-in for the document-management server: a small test/demo server, not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GarneRa.Server
{
    /// <summary>
    /// The routing protocol: PROPFIND queries a user's tasks, PROPPATCH removes a task or stores a
    /// comment. Replies are indented multistatus XML with HTTP status 207.
    /// </summary>
    public partial class DocServer
    {
        /// <summary>
        /// Answers routing requests against the task elements of the loaded data. PropFind first
        /// checks every task id in the recognised gettask* commands and sets one status for the
        /// whole reply; it then echoes each command as an element and fills it only if that status
        /// stayed 200 OK. PropPatch checks each removetask or settaskcomment item the same way,
        /// collects the valid ones, and applies and saves them only when nothing failed. A 400
        /// overrides a 404 but never the reverse, and UserTask matches only tasks addressed to the
        /// requesting user, so another user's task id gives 404.
        /// </summary>
        private const string Ok = "200 OK";
        private const string Missing = "404 Not Found";
        private const string BadRequest = "400 Bad Request";

        /// <summary>Writes the per-task fields of each gettask* command, after the taskid.</summary>
        private Dictionary<string, Action<XmlWriter, XElement>> TaskFields()
        {
            return new Dictionary<string, Action<XmlWriter, XElement>>
            {
                { "gettaskdocuments", (w, t) =>
                    {
                        foreach (string handle in Attr(t, "documents").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            XElement doc = Find("document", handle);
                            w.WriteStartElement("dsref");
                            w.WriteAttributeString("handle", handle);
                            Field(w, "displayname", doc == null ? "" : Attr(doc, "title"));
                            w.WriteEndElement();
                        }
                    } },
                { "gettaskactions", (w, t) => Field(w, "action", Attr(t, "action")) },
                { "gettaskcomments", (w, t) =>
                    {
                        Field(w, "comment", Attr(t, "comment"));
                        if (Attr(t, "private") == "true")
                        {
                            w.WriteStartElement("isprivate");
                            w.WriteEndElement();
                        }
                    } },
                { "gettaskdescriptions", (w, t) => Field(w, "description", Attr(t, "description")) },
                { "gettasktypes", (w, t) => Field(w, "tasktype", Attr(t, "tasktype")) },
                { "gettaskstatus", (w, t) => Field(w, "routingstatus", Attr(t, "routingstatus")) },
                { "gettaskowners", (w, t) =>
                    {
                        XElement owner = Find("user", Attr(t, "owner"));
                        w.WriteStartElement("owner");
                        if (owner != null)
                        {
                            w.WriteStartElement("dsref");
                            w.WriteAttributeString("handle", Attr(owner, "handle"));
                            Field(w, "displayname", FullName(owner));
                            Field(w, "username", Attr(owner, "username"));
                            Field(w, "firstname", Attr(owner, "firstname"));
                            Field(w, "lastname", Attr(owner, "lastname"));
                            w.WriteEndElement();
                        }
                        w.WriteEndElement();
                    } },
                { "gettaskduedates", (w, t) => Field(w, "duedate", Attr(t, "duedate")) },
                { "gettaskbodies", (w, t) => Field(w, "body", Attr(t, "body")) },
            };
        }

        private Reply PropFind(string href, XElement user, string body)
        {
            XElement prop = RequestProp(body, "propfind", false);
            List<XElement> commands = prop == null ? new List<XElement>() : prop.Elements().ToList();
            Dictionary<string, Action<XmlWriter, XElement>> fields = TaskFields();
            string status = prop == null ? BadRequest : Ok;
            foreach (XElement command in commands.Where(c => fields.ContainsKey(c.Name.LocalName)))
            {
                foreach (XElement value in command.Elements("attributes").Elements("taskids").Elements("value"))
                {
                    int id;
                    if (!Int32.TryParse(value.Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    {
                        status = BadRequest;
                    }
                    else if (status == Ok && UserTask(user, id) == null)
                    {
                        status = Missing;
                    }
                }
            }
            return MultiStatus(href, status, w =>
            {
                foreach (XElement command in commands)
                {
                    string name = command.Name.LocalName;
                    w.WriteStartElement(name);
                    if (status == Ok && name == "gettasks")
                    {
                        foreach (XElement task in Tasks().Where(t => Attr(t, "recipient") == Attr(user, "handle") && Attr(t, "status").Length == 0))
                        {
                            w.WriteStartElement("task");
                            Field(w, "taskid", Attr(task, "id"));
                            Field(w, "subject", Attr(task, "subject"));
                            Field(w, "requesttype", Attr(task, "requesttype"));
                            w.WriteEndElement();
                        }
                    }
                    else if (status == Ok && fields.ContainsKey(name))
                    {
                        foreach (XElement value in command.Elements("attributes").Elements("taskids").Elements("value"))
                        {
                            XElement task = UserTask(user, Int32.Parse(value.Value.Trim(), CultureInfo.InvariantCulture));
                            w.WriteStartElement("task");
                            Field(w, "taskid", Attr(task, "id"));
                            fields[name](w, task);
                            w.WriteEndElement();
                        }
                    }
                    w.WriteEndElement();
                }
            });
        }

        private Reply PropPatch(string href, XElement user, string body)
        {
            XElement prop = RequestProp(body, "propertyupdate", true);
            List<XElement> commands = prop == null ? new List<XElement>() : prop.Elements().ToList();
            string status = prop == null || commands.Count == 0 ? BadRequest : Ok;
            List<KeyValuePair<string, XElement>> changes = new List<KeyValuePair<string, XElement>>();
            foreach (XElement command in commands)
            {
                string name = command.Name.LocalName;
                List<XElement> items = command.Elements("task").ToList();
                if ((name != "removetask" && name != "settaskcomment") || items.Count == 0)
                {
                    status = BadRequest;
                }
                foreach (XElement item in items)
                {
                    int id;
                    if (item.Element("taskid") == null
                        || !Int32.TryParse(item.Element("taskid").Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    {
                        status = BadRequest;
                    }
                    else if (UserTask(user, id) == null)
                    {
                        status = status == Ok ? Missing : status;
                    }
                    else
                    {
                        changes.Add(new KeyValuePair<string, XElement>(name, item));
                    }
                }
            }
            if (status == Ok)
            {
                // Nothing is applied unless the whole request is valid.
                foreach (KeyValuePair<string, XElement> change in changes)
                {
                    XElement item = change.Value;
                    XElement task = UserTask(user, Int32.Parse(item.Element("taskid").Value.Trim(), CultureInfo.InvariantCulture));
                    if (item.Element("comment") != null)
                    {
                        task.SetAttributeValue("comment", item.Element("comment").Value);
                    }
                    task.SetAttributeValue("private", item.Element("isprivate") != null ? "true" : "false");
                    if (change.Key == "removetask")
                    {
                        string taskStatus = item.Element("status") == null ? "" : item.Element("status").Value.Trim();
                        task.SetAttributeValue("status", taskStatus.Length > 0 ? taskStatus : "Removed");
                    }
                }
                Save();
            }
            return MultiStatus(href, status, w =>
            {
                foreach (XElement command in commands)
                {
                    w.WriteStartElement(command.Name.LocalName);
                    w.WriteEndElement();
                }
            });
        }

        private IEnumerable<XElement> Tasks()
        {
            return data.Root.Elements("task");
        }

        /// <summary>The task with that id whose recipient is the user, or null.</summary>
        private XElement UserTask(XElement user, int id)
        {
            string text = id.ToString(CultureInfo.InvariantCulture);
            return Tasks().FirstOrDefault(t => Attr(t, "id") == text && Attr(t, "recipient") == Attr(user, "handle"));
        }

        private static string Attr(XElement e, string name)
        {
            return (string)e.Attribute(name) ?? "";
        }

        /// <summary>Start tag, text and a full end tag, so an empty value gives &lt;name&gt;&lt;/name&gt;.</summary>
        private static void Field(XmlWriter w, string name, string value)
        {
            w.WriteStartElement(name);
            w.WriteString(value);
            w.WriteFullEndElement();
        }

        /// <summary>The prop element of a request body (under set for propertyupdate), or null when malformed.</summary>
        private static XElement RequestProp(string body, string root, bool underSet)
        {
            XDocument request;
            try
            {
                request = XDocument.Parse(body);
            }
            catch (XmlException)
            {
                return null;
            }
            if (request.Root.Name.LocalName != root)
            {
                return null;
            }
            XElement parent = underSet ? request.Root.Element("set") : request.Root;
            return parent == null ? null : parent.Element("prop");
        }

        private static Reply MultiStatus(string href, string status, Action<XmlWriter> writeProp)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(stream, settings))
                {
                    w.WriteStartDocument();
                    w.WriteStartElement("multistatus");
                    w.WriteStartElement("response");
                    Field(w, "href", href);
                    w.WriteStartElement("propstat");
                    w.WriteStartElement("prop");
                    writeProp(w);
                    w.WriteEndElement();
                    Field(w, "status", "HTTP/1.1 " + status);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndDocument();
                }
                return new Reply { Status = 207, ContentType = "text/xml", Body = Encoding.UTF8.GetString(stream.ToArray()) };
            }
        }
    }
}
