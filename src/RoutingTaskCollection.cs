/*
 * Builds the routing tasks of the server's current user that involve one document, using three
 * PROPFIND requests through a single GatewayRequest. The first asks for the user's tasks. The
 * second asks for each task's documents, after which tasks that do not contain the filtered handle
 * are dropped. The third fetches actions, comments, descriptions, types, status, owners, due dates
 * and bodies for the remaining ids. Every response is parsed into one dictionary keyed by task id,
 * which enumeration yields. All work runs in the constructor, so a null server or an empty result
 * leaves the collection empty.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Forms;
using Interop.DSServerMap;
using System.Xml;

namespace GarneRa
{
    public class RoutingTaskCollection : IEnumerable<RoutingTask>
    {
        /// <summary>
        /// The same dictionary is passed to every parse pass, so each response adds to or updates
        /// the tasks already held here.
        /// </summary>
        private Dictionary<int, RoutingTask> myTasks;

        public RoutingTaskCollection(Server server, string strHandleFilter)
        {
            myTasks = new Dictionary<int, RoutingTask>();
            Init(server, strHandleFilter);
        }



        private void Init(Server server, string strHandleFilter)
        {
            // A null server gives an empty collection instead of a failed request.
            if (server == null)
                return;

            // If we can't even get the routing tasks, just return empty list
            GatewayRequest gr = new GatewayRequest(server);
            gr.Init();
            int iUser = server.UserHandle;
            // All three requests go to this one user resource; a user handle of 42, for example,
            // gives "PROPFIND/User-42".
            string strRequestURI = String.Format("PROPFIND/User-{0}", iUser);
            string strRequestBody = "<?xml version=\"1.0\" ?><propfind><prop><gettasks/></prop></propfind>";
            XmlReader xmlResp = gr.Submit(strRequestURI, strRequestBody);
            RoutingResponseParser parser = new RoutingResponseParser(xmlResp);
            parser.Parse(myTasks);
            if (myTasks.Count == 0)
                return;

            // The id list for the next request; tasks 3 and 7 give
            // "<attributes><taskids><value>3</value><value>7</value></taskids></attributes>".
            string strTasks = "<attributes><taskids>";
            foreach (var entry in myTasks)
            {
                int iTaskId = entry.Value.TaskId;
                string strRow = String.Format("<value>{0}</value>", iTaskId);
                strTasks += strRow;
            }
            strTasks += "</taskids></attributes>";

            // Now query for the documents associated with these tasks
            {
                strRequestBody = String.Format(
                    "<?xml version=\"1.0\" ?><propfind><prop><gettaskdocuments>{0}</gettaskdocuments></prop></propfind>",
                     strTasks);
                xmlResp = gr.Submit(strRequestURI, strRequestBody);
                parser = new RoutingResponseParser(xmlResp);
                parser.Parse(myTasks);
            }

            // Eliminate tasks that don't contain the current document
            {
                // Keys are gathered first because removing entries from a Dictionary while
                // enumerating it throws.
                List<int> badTasks = new List<int>();
                foreach (var entry in myTasks)
                {
                    RoutingTask task = entry.Value;
                    if (!task.ContainsDocument(strHandleFilter))
                        badTasks.Add(entry.Key);
                }
                foreach (int id in badTasks)
                    myTasks.Remove(id);

                // No tasks window to draw
                if (myTasks.Count == 0)
                    return;

                // Regenerate the task XML snippet with the updated dictionary
                strTasks = "<attributes><taskids>";
                // The id list is rebuilt so the detail request names only the surviving tasks, and
                // each task is given the server address here.
                foreach (var entry in myTasks)
                {
                    int iTaskId = entry.Value.TaskId;
                    string strRow = String.Format("<value>{0}</value>", iTaskId);
                    strTasks += strRow;
                    entry.Value.Url = server.DocuShareAddress;
                }
                strTasks += "</taskids></attributes>";
            }

            // Now query for all of the parameters to each task
            {
                string[] gets = {
                                     "gettaskactions", 
                                     "gettaskcomments", 
                                     "gettaskdescriptions",
                                     "gettasktypes", 
                                     "gettaskstatus", 
                                     "gettaskowners", 
                                     "gettaskduedates", 
                                     "gettaskbodies"
                                 };
                string strEmbed = "";
                foreach (string s in gets)
                {
                    // Each property element wraps the same id list, e.g.
                    // "<gettaskactions><attributes>...</attributes></gettaskactions>", so a single
                    // request asks for all eight properties.
                    string strRow = String.Format("<{0}>{1}</{0}>", s, strTasks);
                    strEmbed += strRow;
                }

                strRequestBody = String.Format("<?xml version=\"1.0\" ?><propfind><prop>{0}</prop></propfind>",
                                                strEmbed);
                xmlResp = gr.Submit(strRequestURI, strRequestBody);
                parser = new RoutingResponseParser(xmlResp);
                parser.Parse(myTasks);
            }

        }

        /// <summary>
        /// Tasks come out in dictionary order, which is not guaranteed to be task id order.
        /// </summary>
        public IEnumerator<RoutingTask> GetEnumerator()
        {
            foreach (KeyValuePair<int, RoutingTask> kvp in myTasks)
                yield return kvp.Value;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


    }

}
