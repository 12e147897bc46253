/*
 * Tests the rules that opening and the task panes rest on, without the ribbon. These are the
 * routing task collection built from a server entry in the client store, the add-in's internal
 * reply parser reached by reflection, the check that tells whether a file is a server document,
 * and a RoutingControl's due-date text. Most tests still create a World so that the server and the
 * client settings exist. The parser-only tests build the reply text by hand and need no server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Interop.DSServerMap;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace GarneRa.Tests
{
    /// <summary>The rules open and the task panes rest on: the server-document test, the routing parser, the due text.</summary>
    public class RoutingRuleTests
    {
        [Fact]
        public void ParserReadsTwoTasksWithOwnersAndEveryField()
        {
            using (World w = new World())
            {
                // The store loads the settings the World wrote. Server id 1 is the one registered
                // there, and the collection is filled with the tasks for handle File-2.
                Store store = new StoreClass();
                store.Load();
                object id = 1;
                RoutingTaskCollection tasks = new RoutingTaskCollection(store.Find(ref id, 0x20), "File-2");

                // Sorted by TaskId so the checks do not depend on the collection's own order.
                RoutingTask[] t = tasks.OrderBy(x => x.TaskId).ToArray();
                Assert.Equal(new[] { 1, 2 }, t.Select(x => x.TaskId));
                Assert.Equal(new[] { "Bob Brown", "Bob Brown" }, t.Select(x => x.Owner));
                Assert.Equal(new[] { "Approval", "Review" }, t.Select(x => x.TaskType));
                // The due time arrives in UTC and is returned as local time. A task with no due
                // date gets DateTime.MaxValue, the value RoutingControl shows as "No due date".
                Assert.Equal(new DateTime(2026, 12, 20, 17, 0, 0, DateTimeKind.Utc).ToLocalTime(), t[0].DueDate);
                Assert.Equal(DateTime.MaxValue, t[1].DueDate);
                Assert.Equal("Please check the figures.", t[1].Body);
                // Documents lists each task document by handle, and its Url is the server address
                // from the settings.
                Assert.Equal(new[] { "File-1", "File-2" }, t[0].Documents.Select(d => d.Handle));
                Assert.Equal(w.Address, t[0].Documents.Url);
            }
        }

        /// <summary>Parses a reply with the add-in's parser on a worker, which must end within five seconds.</summary>
        static Dictionary<int, RoutingTask> Parse(string prop)
        {
            // Wraps the given properties in a multistatus reply with one response and a 200
            // status.
            string reply = "<?xml version=\"1.0\" ?>\n<multistatus>\n <response>\n  <propstat>\n   <prop>\n" + prop
                + "\n   </prop>\n   <status>HTTP/1.1 200 OK</status>\n  </propstat>\n </response>\n</multistatus>";
            // The parser is not public, so it is found by name in the add-in's assembly and built
            // over an XmlReader on the reply.
            Type parser = typeof(RoutingTask).Assembly.GetType("GarneRa.RoutingResponseParser");
            object p = Activator.CreateInstance(parser, XmlReader.Create(new StringReader(reply)));
            Dictionary<int, RoutingTask> tasks = new Dictionary<int, RoutingTask>();
            // Parsing runs on a worker, so a parser that never finishes fails the test after five
            // seconds instead of hanging it. Parse must also return true.
            Task<object> parse = Task.Run(() => parser.GetMethod("Parse").Invoke(p, new object[] { tasks }));
            Assert.True(parse.Wait(5000));
            Assert.True((bool)parse.Result);
            return tasks;
        }

        [Fact]
        public void ParserPassesOverCommandsWithoutTasksAndFieldsOfTasksItDidNotList()
        {
            // A command that holds no task elements adds nothing to the result.
            Assert.Empty(Parse("    <gettasks>\n    </gettasks>"));

            // Both tasks are listed in gettasks, task 7 as notice and task 8 as request. Only task
            // 8 ends up in the result, the type given for task 7 is passed over, and the empty
            // gettaskowners adds nothing.
            Dictionary<int, RoutingTask> tasks = Parse(
                "    <gettasks>\n     <task>\n      <taskid>7</taskid>\n      <requesttype>notice</requesttype>\n     </task>\n"
                + "     <task>\n      <taskid>8</taskid>\n      <requesttype>request</requesttype>\n     </task>\n    </gettasks>\n"
                + "    <gettasktypes>\n     <task>\n      <taskid>7</taskid>\n      <tasktype>Information</tasktype>\n     </task>\n"
                + "     <task>\n      <taskid>8</taskid>\n      <tasktype>Approval</tasktype>\n     </task>\n    </gettasktypes>\n"
                + "    <gettaskowners>\n    </gettaskowners>");
            Assert.Equal(new[] { 8 }, tasks.Keys);
            Assert.Equal("Approval", tasks[8].TaskType);
        }

        [Fact]
        public void ServerDocumentTestByWorkFolderAndByOdmaId()
        {
            using (World w = new World())
            {
                // A WordDoc is built over a Word application for each path. IsDocuShare returns
                // whether the path is a server document and sets the handle and server id.
                OfficeApp app = new OfficeWordApp(new Word.Application());
                string handle;
                int server;
                // The checked-out copy lies in the client's work folder, and the check finds
                // handle File-1 on server 1.
                string copy = w.CheckOutOffline("Quarterly report");
                Assert.True(new WordDoc(app, copy).IsDocuShare(out handle, out server));
                Assert.Equal("File-1", handle);
                Assert.Equal(1, server);

                // An id of the form server-handle.extension is read straight from the path, with
                // no file behind it.
                Assert.True(new WordDoc(app, @"::ODMA\DsOdma\1-File-1.docx").IsDocuShare(out handle, out server));
                Assert.Equal("File-1", handle);

                // A path with the work-folder shape still counts as a server document, but it
                // gives an empty handle and server 0.
                Assert.True(new WordDoc(app, Path.Combine(w.Folder, @"x\DocuShare\Work\ODM\File-9\gone.docx")).IsDocuShare(out handle, out server));
                Assert.Equal("", handle);
                Assert.Equal(0, server);

                // A path outside that layout is not a server document.
                Assert.False(new WordDoc(app, Path.Combine(w.Folder, "elsewhere.docx")).IsDocuShare(out handle, out server));
            }
        }

        [Fact]
        public void DueTextForNoneTodayOverdueAndFuture()
        {
            using (new World())
            {
                RoutingControl c = new RoutingControl();
                // Sets the due date, then reads the text of the label named lblTaskDue.
                Func<DateTime, string> due = d => { c.SetDueDate(d); return c.Controls["lblTaskDue"].Text; };
                Assert.Equal("No due date", due(DateTime.MaxValue));
                // The current moment counts as due today. A date two days ahead reads "Due in 2
                // days".
                Assert.Equal("Due today", due(DateTime.Now));
                Assert.Equal("Due in 2 days", due(DateTime.Now.AddDays(2)));
                Assert.Equal("Overdue by 3 days", due(DateTime.Now.AddDays(-3)));
                // After the overdue case the label's colour is red.
                Assert.Equal(System.Drawing.Color.Red, c.Controls["lblTaskDue"].ForeColor);
            }
        }
    }
}
