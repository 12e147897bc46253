/*
 * Holds a document's file handle and server and builds that document's routing task collection on
 * the first request, returning the same collection on later calls.
 */
using Interop.DSServerMap;
using Interop.DSDOCOBJLib;

namespace GarneRa
{
    public class DocumentRouting
    {
        Server server;

        string strFileHandle;

        RoutingTaskCollection tasks;

        //////////////////////////////////////////////////////////////
        // public interface


        public DocumentRouting(string handle, Server svr)
        {
            strFileHandle = handle;
            server = svr;

            tasks = null;
        }

        /// <summary>
        /// The collection is created once per instance; GetDocumentRouting makes a new instance on
        /// each call, so each of those fetches again.
        /// </summary>
        public RoutingTaskCollection GetRoutingTasks()
        {
            if (tasks == null)
            {   // lazy evaluation
                tasks = new RoutingTaskCollection(server, strFileHandle);
            }
            return tasks;
        }
    }
}
