/*
 * Reads an XML response through a single forward-only XmlReader and fills a dictionary of
 * RoutingTask objects keyed by task id. Parse skips ahead to the first propstat and walks its
 * children. Inside prop, a gettasks element creates tasks through ParseGetTasks, and each field
 * command such as gettaskowners or gettaskduedates updates them through ParseAndUpdateTask, which
 * calls ParseDsrefs for document and owner references. All methods move the same reader, and each
 * helper leaves it on a known node so its caller's loop can go on. Updates for ids not yet in the
 * dictionary are dropped, so gettasks has to come before the field commands.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace GarneRa
{
    class RoutingResponseParser
    {
        /// <summary>
        /// Shared cursor that every method advances; because it only moves forward, an instance
        /// serves a single Parse call.
        /// </summary>
        private XmlReader reader;

        public RoutingResponseParser(XmlReader r)
        {
            reader = r;
        }

        /// <summary>
        /// Returns true only when the first propstat holds a prop and a status whose text contains
        /// "200 OK". Tasks can be added even when the result is false. The loop ends once both prop
        /// and status are seen or the reader runs out, so later propstat elements are never read.
        /// </summary>
        public bool Parse(Dictionary<int, RoutingTask> tasks)
        {
            bool bResult = false;
            // The first Read moves onto the opening node; a null reader or an empty stream gives
            // false.
            if (null == reader || (false == reader.Read()))
            {
                return bResult;
            }

            // Ignore header
            if (false == reader.ReadToFollowing("propstat"))
            {
                return bResult;
            }

            bool bFoundProp = false;
            bool bFoundStatus = false;
            // Runs until both children have been handled, in either order; an element that is
            // neither is skipped whole.
            while (false == bFoundProp || false == bFoundStatus)
            {
                if (false == reader.Read())
                {
                    break;
                }
                // Consumes end tags reached between children so the loop keeps moving forward.
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    reader.ReadEndElement();
                } 
                else if (reader.Name == "prop")
                {
                    // Walks the children of prop. Each branch must leave the reader just past the
                    // child it handled, so that the next Read reaches a sibling or </prop>.
                    while (true)
                    {
                        reader.Read();
                        if (reader.NodeType == XmlNodeType.EndElement)
                        {
                            // Read next end element - it should be </prop>
                            break;
                        }

                        // XmlReader returns true for IsStartElement of an empty element, so check it first.
                        if (reader.NodeType == XmlNodeType.Element && false == reader.IsEmptyElement)
                        {
                            // In document order gettasks must come before the field commands,
                            // because ParseAndUpdateTask only updates ids already added here.
                            if (reader.Name == "gettasks")
                            {
                                ParseGetTasks(tasks);
                                reader.ReadEndElement();
                            }
                            else if (IsGetTaskCommand(reader.Name))
                            {
                                ParseAndUpdateTask(tasks);
                                reader.ReadEndElement();
                            }
                            else
                            {
                                reader.Skip();
                            }
                        }                        
                    }
                    // Consumes </prop>, where the break above leaves the reader.
                    reader.ReadEndElement();
                    bFoundProp = true;
                }
                else if (reader.Name == "status")
                {
                    reader.Read();
                    // Text such as "HTTP/1.1 200 OK" sets the result; any other text leaves it
                    // false, but status still counts as found.
                    string strStatus = reader.ReadContentAsString();
                    if (strStatus.Contains("200 OK"))
                    {
                        bResult = true;
                    }
                    reader.ReadEndElement();
                    bFoundStatus = true;
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    reader.Skip();
                }
            }

            // A response with a 200 status but no prop still fails.
            if (false == bFoundProp)
            {
                return false;
            }
            return bResult;
        }

        /// <summary>
        /// Exact, case-sensitive match against the field commands that ParseAndUpdateTask handles;
        /// gettasks is handled separately by Parse.
        /// </summary>
        private bool IsGetTaskCommand(string strCommand)
        {
            string[] commands = { "gettaskdocuments", "gettaskactions", "gettaskcomments", "gettaskdescriptions", "gettasktypes",
                                  "gettaskstatus", "gettaskowners", "gettaskduedates", "gettaskbodies"};
            foreach (string command in commands)
            {
                if (strCommand.Equals(command))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fields kept as plain strings in the update dictionary; ParseAndUpdateTask skips any
        /// other name except isprivate, dsref and owner.
        /// </summary>
        private bool IsStringValuedField(string fieldName)
        {
            string[] fieldNames = { "action", "comment", "description", "taskrequesttype", "tasktype", "routingstatus",
                                    "recipientstatus", "recipientstatustime", "duedate", "body"};
            foreach (string field in fieldNames)
            {
                if (fieldName.Equals(field))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies one field command's values to tasks already created by ParseGetTasks. A task id
        /// not in the dictionary is passed over.
        /// </summary>
        private bool ParseAndUpdateTask(Dictionary<int, RoutingTask> tasks)
        {
            // Read to first task; a command without one leaves the reader on its end tag.
            if (false == reader.ReadToDescendant("task"))
                return true;
            
            do
            {
                int nTaskId = -1;
                // Gathers this task's fields for RoutingTask.Update. Keys are element names and
                // values are strings or a DsrefCollection. A field repeated within one task makes
                // Add throw.
                Dictionary<string, object> dict = new Dictionary<string,object>();
                // Steps into the task. Each branch below leaves the reader on the next child, so
                // the loop stops on the task's end tag.
                reader.Read();
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.Name == "taskid")
                    {
                        reader.Read();
                        nTaskId = reader.ReadContentAsInt();
                        reader.ReadEndElement();
                        reader.Read();
                    }
                    else if (IsStringValuedField(reader.Name))
                    {
                        string strFieldName = reader.Name;
                        string strFieldValue = "";
                        // An empty element such as <duedate/> stores "", and for duedate that
                        // keeps the task's current due date.
                        if (false == reader.IsEmptyElement)
                        {
                            reader.Read();
                            strFieldValue = reader.ReadContentAsString();
                            reader.ReadEndElement();
                        }
                        reader.Read();
                        dict.Add(strFieldName, strFieldValue);
                    }
                    else if (reader.Name == "isprivate")
                    {
                        reader.Read();
                        // This is used in conjunction with a comment, thus the value always is Yes.
                        dict.Add("isprivate", "1");
                    }
                    else if (reader.Name == "dsref")
                    {
                        // ParseDsrefs starts on this dsref, reads it and its dsref siblings, and
                        // stops on the parent's end tag, which ends the loop.
                        DsrefCollection documents = new DsrefCollection();
                        ParseDsrefs(documents);
                        dict.Add("dsref", documents);
                    }
                    else if (reader.Name == "owner")
                    {
                        // Searches forward for the owner's first dsref child.
                        if (false == reader.ReadToFollowing("dsref"))
                        {
                            continue;
                        }
                        DsrefCollection owners = new DsrefCollection();
                        ParseDsrefs(owners);
                        // ParseDsrefs stops on </owner>; step past it so the task's end tag comes next.
                        reader.ReadEndElement();
                        dict.Add("owner", owners);
                    }
                    else
                    {
                        reader.Skip();
                    }
                }

                // Consumes </task> before the id check, so a missing or unknown id only drops the
                // collected fields.
                reader.ReadEndElement();
                // -1 means the task carried no taskid element.
                if (-1 != nTaskId && tasks.ContainsKey(nTaskId))
                {
                    tasks[nTaskId].Update(dict);
                }

            } while (reader.ReadToNextSibling("task"));

            return true;
        }

        /// <summary>
        /// Expects the reader on a dsref start element. Reads that dsref and every following dsref
        /// sibling into dsrefs, keyed by handle, and leaves the reader on the parent's end tag.
        /// Child elements other than the four name fields are skipped.
        /// </summary>
        private bool ParseDsrefs(DsrefCollection dsrefs)
        {
            do
            {
                // The handle attribute must be read now, because attributes are only available
                // while the reader is on the start tag.
                string handle = reader.GetAttribute("handle");
                string displayName = "";
                string firstName = "";
                string lastName = "";
                string username = "";
                
                reader.Read();
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.Name == "displayname")
                    {
                        reader.Read();
                        displayName = reader.ReadContentAsString();
                        reader.ReadEndElement();
                        reader.Read();
                    }
                    else if (reader.Name == "username")
                    {
                        reader.Read();
                        username = reader.ReadContentAsString();
                        reader.ReadEndElement();
                        reader.Read();
                    }
                    else if (reader.Name == "firstname")
                    {
                        reader.Read();
                        firstName = reader.ReadContentAsString();
                        reader.ReadEndElement();
                        reader.Read();
                    }
                    else if (reader.Name == "lastname")
                    {
                        reader.Read();
                        lastName = reader.ReadContentAsString();
                        reader.ReadEndElement();
                        reader.Read();
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
                reader.ReadEndElement();
                // A dsref whose handle is empty is not added.
                if (handle.Length > 0)
                {
                    dsrefs.Add(handle, new Dsref(handle, displayName, username, lastName, firstName));
                }                
            } while (reader.ReadToNextSibling("dsref"));
            
            return true;
        }

        /// <summary>
        /// Creates one RoutingTask for each task whose requesttype equals "request", ignoring case.
        /// Tasks of other types, or without a taskid, are left out, and ParseAndUpdateTask then
        /// drops later field values for them.
        /// </summary>
        private bool ParseGetTasks(Dictionary<int, RoutingTask> tasks)
        {
            // Read to first task; a command without one leaves the reader on its end tag.
            if (false == reader.ReadToDescendant("task"))
                return true;

            do
            {
                int nTaskId = -1;
                string strSubject = "";
                string strCategory = "";
                reader.Read();
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    if (reader.Name == "taskid")
                    {
                        reader.Read();
                        nTaskId = reader.ReadContentAsInt();
                        reader.ReadEndElement();
                        reader.Read();
                    }
                    else if (reader.Name == "subject")
                    {
                        reader.Read();
                        strSubject = reader.ReadContentAsString();
                        reader.ReadEndElement();
                        reader.Read();
                    }
                    else if (reader.Name == "requesttype")
                    {
                        reader.Read();
                        strCategory = reader.ReadContentAsString();
                        reader.ReadEndElement();
                        reader.Read();
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
                reader.ReadEndElement();
                // Example: taskid 7 with requesttype "Request" adds key 7, and a second task 7
                // makes Add throw; with requesttype "review" nothing is added.
                if (-1 != nTaskId 
                    && string.Equals(strCategory, "request", StringComparison.OrdinalIgnoreCase))
                {
                    tasks.Add(nTaskId, new RoutingTask(nTaskId, strSubject, strCategory));
                }
            } while (reader.ReadToNextSibling("task"));
            return true;
        }
    }
}
