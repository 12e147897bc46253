/*
 * Drives the routing task panes the way a user would. Each test opens a server document in a Word
 * HostForm through the Open button and finds the pane whose title carries the task subject. It
 * queues dialog answers on the World, presses a pane button, and reads the server's data file to
 * see what status, comment and flags arrived. Answers must be queued before the action that shows
 * the dialog, because the fixture's timer answers each modal form that appears with the next
 * answer in the queue. Other tests follow the link to a task's other documents and open the Route
 * wizard with its session cookie. The last test checks that Route and Info do nothing once the
 * settings no longer register the document's server.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using GarneRa.Host;
using Xunit;

namespace GarneRa.Tests
{
    /// <summary>Answer a task from its pane, the other documents of a task, Route.</summary>
    public class RoutingJobTests
    {
        /// <summary>
        /// Shows a Word host and points the World at that host's ribbon, so w.Manager reads this
        /// add-in's DocManager. The title is picked before Open is clicked, so the open dialog is
        /// answered with it.
        /// </summary>
        static HostForm OpenInWord(World w, string title)
        {
            HostForm host = new HostForm("word");
            host.Show();
            w.Ribbon = (RibbonHelper)host.Ribbon;
            w.Pick(title);
            host.RibbonButton("Open").PerformClick();
            return host;
        }

        /// <summary>
        /// Panes are matched by "Workflow: " plus the task subject. Single throws if there is no
        /// such pane or if there are two.
        /// </summary>
        static RoutingControl Pane(HostForm host, string subject)
        {
            return (RoutingControl)host.Panes.Single(p => p.Title == "Workflow: " + subject).Control;
        }

        /// <summary>
        /// Only visible buttons are matched, so a hidden button with the same caption does not make
        /// Single throw.
        /// </summary>
        static void Press(Control pane, string caption)
        {
            World.All<Button>(pane).Single(b => b.Text == caption && b.Visible).PerformClick();
        }

        /// <summary>
        /// Reloads the data file on every call, so each assertion sees what the server wrote after
        /// the answer was sent.
        /// </summary>
        static XElement Task(World w, int id)
        {
            return w.Data.Elements("task").Single(t => (int)t.Attribute("id") == id);
        }

        /// <summary>
        /// OnLinkClicked is protected, so it is called by reflection to raise LinkClicked the way a
        /// click would. Invoke wraps any exception from the handler in TargetInvocationException.
        /// </summary>
        static void ClickLink(LinkLabel label)
        {
            try
            {
                typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(label, new object[] { new LinkLabelLinkClickedEventArgs(label.Links[0]) });
            }
            catch (TargetInvocationException e)
            {
                // Rethrowing the inner exception lets Assert.Throws see the handler's own
                // exception type.
                throw e.InnerException;
            }
        }

        [Fact]
        public void ApprovingATaskRemovesItFromTheListAndItsPane()
        {
            using (World w = new World())
            using (HostForm host = OpenInWord(w, "Quarterly report"))
            {
                RoutingControl pane = Pane(host, "Approve the quarterly report");
                // The pane also holds read-only text boxes. The one editable box is the comment
                // sent with the answer.
                World.All<TextBox>(pane).Single(t => !t.ReadOnly).Text = "Fine by me";
                // This answers the message shown after the response is sent. Seen[0] is the open
                // dialog, so that message lands in Seen[1].
                w.Click("OK");
                Press(pane, "Approve");

                Assert.Equal("Document Management Add-in: Your response was sent.", w.Seen[1]);
                Assert.Equal("Approved", (string)Task(w, 1).Attribute("status"));
                Assert.Equal("Fine by me", (string)Task(w, 1).Attribute("comment"));
                // The approved task's pane is gone. Only the information task's pane is left for
                // this document.
                Assert.Equal(new[] { "Workflow: For your information: quarterly report" }, host.Panes.Select(p => p.Title));

                // The document is closed without saving and opened again. The pane list still
                // shows only the information task, so the approved task does not come back.
                object missing = Type.Missing, no = false;
                ((Microsoft.Office.Interop.Word.Application)host.App).ActiveDocument.Close(ref no, ref missing, ref missing);
                w.Pick("Quarterly report");
                host.RibbonButton("Open").PerformClick();
                Assert.Equal(new[] { "Workflow: For your information: quarterly report" }, host.Panes.Select(p => p.Title));
            }
        }

        [Fact]
        public void DeferringAReviewStoresAPrivateCommentAndKeepsTheTask()
        {
            using (World w = new World())
            using (HostForm host = OpenInWord(w, "Budget"))
            {
                RoutingControl pane = Pane(host, "Review the budget");
                World.All<TextBox>(pane).Single(t => !t.ReadOnly).Text = "Next week";
                // Ticking the box marks the comment private. The server stores the flag as "true".
                World.All<CheckBox>(pane).Single().Checked = true;
                w.Click("OK");
                Press(pane, "Review Later");

                // An empty status means the task is still unanswered, so deferring keeps it open
                // while the comment is stored.
                Assert.Equal("", (string)Task(w, 2).Attribute("status"));
                Assert.Equal("Next week", (string)Task(w, 2).Attribute("comment"));
                Assert.Equal("true", (string)Task(w, 2).Attribute("private"));
                Assert.Contains(host.Panes, p => p.Title == "Workflow: Review the budget");
            }
        }

        /// <summary>
        /// Each row gives the document title, the task subject, the button caption and the status
        /// the server should record. "Respond Later" leaves the status empty, while "Remove" on an
        /// information task records Acknowledged.
        /// </summary>
        [Theory]
        [InlineData("Quarterly report", "Approve the quarterly report", "Disapprove", "Disapproved")]
        [InlineData("Quarterly report", "Approve the quarterly report", "Respond Later", "")]
        [InlineData("Budget", "Review the budget", "Reviewed", "Reviewed")]
        [InlineData("Team slides", "Acknowledge the team slides", "Acknowledged", "Acknowledged")]
        [InlineData("Quarterly report", "For your information: quarterly report", "Remove", "Acknowledged")]
        public void EachTaskTypeAndAnswerSendsItsStatus(string title, string subject, string button, string status)
        {
            using (World w = new World())
            using (HostForm host = OpenInWord(w, title))
            {
                // Answers the message that follows sending the response.
                w.Click("OK");
                Press(Pane(host, subject), button);

                // Rows name their task by subject, not by id, so the task is found by its subject
                // attribute.
                XElement task = w.Data.Elements("task").Single(t => (string)t.Attribute("subject") == subject);
                Assert.Equal(status, (string)task.Attribute("status"));
            }
        }

        [Fact]
        public void AFailedAnswerShowsTheFailureAndKeepsThePane()
        {
            using (World w = new World())
            using (HostForm host = OpenInWord(w, "Quarterly report"))
            {
                RoutingControl pane = Pane(host, "Approve the quarterly report");
                // Pointing the pane at id 99 makes the answer fail. The failure message shows,
                // both panes stay, and task 1 keeps its empty status.
                pane.SetTaskId(99);
                w.Click("OK");
                Press(pane, "Approve");

                Assert.Equal("Document Management Add-in: Your response could not be sent.", w.Seen[1]);
                Assert.Equal(2, host.Panes.Count);
                Assert.Equal("", (string)Task(w, 1).Attribute("status"));

                // A second failure, this time with the server stopped. The same message appears as
                // Seen[2] and the panes are still kept.
                w.Server.Stop();
                w.Click("OK");
                Press(pane, "Approve");
                Assert.Equal("Document Management Add-in: Your response could not be sent.", w.Seen[2]);
                Assert.Equal(2, host.Panes.Count);
            }
        }

        [Fact]
        public void TheOtherDocumentsLinkListsTheTasksOtherDocuments()
        {
            using (World w = new World())
            using (HostForm host = OpenInWord(w, "Quarterly report"))
            {
                // The narrative's link stands for the other documents of the task. Clicking it
                // opens a DSDocsForm with one link per other document.
                LinkLabel narrative = World.All<LinkLabel>(Pane(host, "Approve the quarterly report")).Single();
                Assert.Equal("Bob Brown asks you to approve this document and the other documents.", narrative.Text);
                ClickLink(narrative);

                DSDocsForm docs = Application.OpenForms.OfType<DSDocsForm>().Single();
                LinkLabel link = World.All<LinkLabel>(docs).Single();
                Assert.Equal("Budget", link.Text);
                // The link data is the document's properties page on the server, built from the
                // server address and the document handle.
                Assert.Equal(w.Address + "dsweb/ViewProps/File-2", link.Links[0].LinkData);
                // Mono finds no program for an address here, so Process.Start throws (the host reports it).
                Assert.Throws<Win32Exception>(() => ClickLink(link));
                docs.Close();
            }
        }

        [Fact]
        public void RouteOpensTheWizardOnTheServerWithTheSessionCookie()
        {
            using (World w = new World())
            using (HostForm host = OpenInWord(w, "Quarterly report"))
            {
                // Route opens a RoutingForm that holds one WebBrowser and carries the session
                // cookie.
                host.RibbonButton("Route").PerformClick();

                RoutingForm form = Application.OpenForms.OfType<RoutingForm>().Single();
                Assert.Equal("Route Document", form.Text);
                // The cookie is the token written for server 1 in the client settings.
                Assert.Equal("alice-token", form.Cookie);
                Assert.Single(World.All<WebBrowser>(form));
                form.Close();
                // Mono's WebBrowser shows no page and keeps no address; the wizard's address is built
                // on the document's server URL, where the server answers it for the cookie's user.
                string wizard = w.Manager.App.ActiveDSDocument.ServerURL + "routing/routing_wizard_link.jsp?documents=File-1";
                // The wizard page is fetched with the form's cookie, and the server names the
                // signed-in user in its reply, which shows that the cookie identifies the session.
                using (System.Net.WebClient web = new System.Net.WebClient())
                {
                    web.Headers[System.Net.HttpRequestHeader.Cookie] = form.Cookie;
                    Assert.Contains("signed in as Alice Adams", web.DownloadString(wizard));
                }
            }
        }

        [Fact]
        public void RouteAndInfoDoNothingOnceTheDocumentsServerIsNoLongerRegistered()
        {
            using (World w = new World())
            using (HostForm host = OpenInWord(w, "Quarterly report"))
            {
                // Renumbering the only registered server to 2 leaves the open document's server 1
                // unknown. Route then opens no form and Info shows nothing, so Seen holds only the
                // open dialog's entry.
                string settings = Environment.GetEnvironmentVariable("GARNERA_CLIENT_SETTINGS");
                XElement client = XElement.Load(settings);
                client.Element("server").SetAttributeValue("id", 2);
                client.Save(settings);
                host.RibbonButton("Route").PerformClick();
                host.RibbonButton("DocMgmtInfo").PerformClick();

                Assert.Empty(Application.OpenForms.OfType<RoutingForm>());
                Assert.Single(w.Seen);
            }
        }
    }
}
