using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Interop.DSServerMap;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace GarneRa.Tests
{
    /// <summary>The rules J2 and J10 rest on: the server-document test, the routing parser, the due text.</summary>
    public class RoutingRuleTests
    {
        [Fact]
        public void ParserReadsTwoTasksWithOwnersAndEveryField()
        {
            using (World w = new World())
            {
                Store store = new StoreClass();
                store.Load();
                object id = 1;
                RoutingTaskCollection tasks = new RoutingTaskCollection(store.Find(ref id, 0x20), "File-2");

                RoutingTask[] t = tasks.OrderBy(x => x.TaskId).ToArray();
                Assert.Equal(new[] { 1, 2 }, t.Select(x => x.TaskId));
                Assert.Equal(new[] { "Bob Brown", "Bob Brown" }, t.Select(x => x.Owner));
                Assert.Equal(new[] { "Approval", "Review" }, t.Select(x => x.TaskType));
                Assert.Equal(new DateTime(2026, 12, 20, 17, 0, 0), t[0].DueDate);
                Assert.Equal(DateTime.MaxValue, t[1].DueDate);
                Assert.Equal("Please check the figures.", t[1].Body);
                Assert.Equal(new[] { "File-1", "File-2" }, t[0].Documents.Select(d => d.Handle));
                Assert.Equal(w.Address, t[0].Documents.Url);
            }
        }

        [Fact]
        public void ServerDocumentTestByWorkFolderAndByOdmaId()
        {
            using (World w = new World())
            {
                OfficeApp app = new OfficeWordApp(new Word.Application());
                string handle;
                int server;
                string copy = w.CheckOutOffline("Quarterly report");
                Assert.True(new WordDoc(app, copy).IsDocuShare(out handle, out server));
                Assert.Equal("File-1", handle);
                Assert.Equal(1, server);

                Assert.True(new WordDoc(app, @"::ODMA\DsOdma\1-File-1.docx").IsDocuShare(out handle, out server));
                Assert.Equal("File-1", handle);

                Assert.True(new WordDoc(app, Path.Combine(w.Folder, @"x\DocuShare\Work\ODM\File-9\gone.docx")).IsDocuShare(out handle, out server));
                Assert.Equal("", handle);
                Assert.Equal(0, server);

                Assert.False(new WordDoc(app, Path.Combine(w.Folder, "elsewhere.docx")).IsDocuShare(out handle, out server));
            }
        }

        [Fact]
        public void DueTextForNoneTodayOverdueAndFuture()
        {
            using (new World())
            {
                RoutingControl c = new RoutingControl();
                Func<DateTime, string> due = d => { c.SetDueDate(d); return c.Controls["lblTaskDue"].Text; };
                Assert.Equal("No due date", due(DateTime.MaxValue));
                Assert.Equal("Due today", due(DateTime.Now));
                Assert.Equal("Due in 2 days", due(DateTime.Now.AddDays(2)));
                Assert.Equal("Overdue by 3 days", due(DateTime.Now.AddDays(-3)));
                Assert.Equal(System.Drawing.Color.Red, c.Controls["lblTaskDue"].ForeColor);
            }
        }
    }
}
