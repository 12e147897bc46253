using System;

namespace GarneRa
{
    // Declare the delegate (if using non-generic pattern).
    public delegate void RoutingResponseEventHandler(object sender, string routingResponseArgs);

    /// <summary>
    /// Implemented by a pane that shows one routing task at a time and reports when the user picks
    /// a task.
    /// </summary>
    public interface DocuSharePaneInterface
    {
        void SetBody(String s);
        void SetComment(String s, bool bPrivate);
        void SetDescription(String s);
        void SetDueDate(DateTime dt);
        void SetOwner(String s);
        void SetRoutingStatus(String s);
        void SetTask(String s);
        void SetTaskId(int id);

        String GetTask();
        int GetTaskId();
        /// <summary>
        /// The flag returns whether the comment is to be kept private.
        /// </summary>
        String GetComment(out bool bPrivate);
        String GetRoutingStatus();

        // Generic user controls may need info about currently opened, etc... DocuShare documents
        void AddDocument(string name, string handle, string url, bool bIsThisDocument);

        /// <summary>
        /// Raised when the user clicks a task; the string carries the routing response.
        /// </summary>
        event RoutingResponseEventHandler TaskClicked;
    }
}
