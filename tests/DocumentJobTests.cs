/*
 * Drives the add-in's ribbon actions against Word, Excel and PowerPoint automation objects inside
 * a World fixture, then checks both the Office objects and the server data: documents, their
 * versions, the lock attribute and the latest content. Each test first scripts its dialog answers
 * (Pick, Click, Format, Type, Then) and only then calls the ribbon handler whose dialogs those
 * answers are for. w.Seen collects the texts reported during a test, exceptions included, so
 * assertions that index it also fix how many messages come first and in what order.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Word = Microsoft.Office.Interop.Word;

namespace GarneRa.Tests
{
    /// <summary>Open Offline, Save As, Save As New Version, Undo Checkout, Version History, Info.</summary>
    public class DocumentJobTests
    {
        /// <summary>
        /// Picks the document by title and opens it through the ribbon, then returns Word's active
        /// document, which the open is expected to have made current.
        /// </summary>
        static Word.Document OpenOnline(World w, string title)
        {
            w.Pick(title);
            w.Ribbon.OnOpen(null);
            return ((Word.Application)w.App).ActiveDocument;
        }

        /// <summary>
        /// Like OpenOnline, but also answers OK to one more dialog shown during the offline open.
        /// </summary>
        static Word.Document OpenOffline(World w, string title)
        {
            w.Pick(title).Click("OK");
            w.Ribbon.OnOpenOffline(null);
            return ((Word.Application)w.App).ActiveDocument;
        }

        /// <summary>
        /// Runs once for each listed extension, each run with a new World, and every run expects
        /// the new workbook to get the handle File-5.
        /// </summary>
        [Theory]
        [InlineData(".csv")]
        [InlineData(".txt")]
        [InlineData(".xml")]
        [InlineData(".htm")]
        [InlineData(".xls")]
        [InlineData(".xlsx")]
        public void ExcelSaveAsCreatesTheDocumentInTheChosenFormatAndTracksItsLocalCopy(string extension)
        {
            using (World w = new World().Start(new Excel.Application()))
            {
                w.App.NewDocument().Text = "a,b";
                w.Format(extension);
                w.Ribbon.OnSaveAs(null);

                Excel.Workbook wb = ((Excel.Application)w.App).ActiveWorkbook;
                // The local copy goes under the work folder in a subfolder named after the new
                // handle, keeping Excel's default name Book1 and adding the chosen extension.
                Assert.EndsWith(@"\DocuShare\Work\ODM\File-5\Book1" + extension, wb.FullName);
                Assert.Equal("Book1" + extension, (string)w.Document("File-5").Attribute("filename"));
                Assert.Equal("a,b", w.LatestContent("File-5"));
                // A lock of User-1 means the new document stays checked out to the test user after
                // Save As.
                Assert.Equal("User-1", (string)w.Document("File-5").Attribute("lock"));
                Assert.NotNull(w.Manager.App.FindDoc(new ExcelDoc(null, wb.FullName)));
                // The condition never holds, so this waits out the full 0.5 timeout and lets
                // pending work finish before errors are checked.
                World.PumpUntil(() => false, 0.5);
                w.AssertNoErrors();
            }
        }

        [Fact]
        public void ExcelSaveAsOverTheWorkbooksOwnPathReplacesTheFileAndUploadsIt()
        {
            using (World w = new World().Start(new Excel.Application()))
            {
                // The file is created at the exact path Save As would pick for File-5, so the save
                // targets the workbook's own path.
                string path = Path.Combine(w.Folder, "work") + @"\DocuShare\Work\ODM\File-5\Book1.xlsx";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "old");
                w.App.OpenFile(path, false).Text = "new";
                w.Format(".xlsx");
                w.Ribbon.OnSaveAs(null);

                Assert.Equal("new", w.LatestContent("File-5"));
                Assert.Equal("new", File.ReadAllText(path));
                // The workbook stays open at the same path instead of being reopened somewhere
                // else.
                Assert.Equal(path, ((Excel.Application)w.App).ActiveWorkbook.FullName);
                Assert.NotNull(w.Manager.App.ActiveDSDocument);
            }
        }

        [Fact]
        public void WordSaveAsChecksInANewDocumentInTheChosenFormat()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                w.App.NewDocument().Text = "Minutes";
                w.Format(".rtf");
                w.Ribbon.OnSaveAs(null);

                Word.Document doc = ((Word.Application)w.App).ActiveDocument;
                Assert.EndsWith(@"\DocuShare\Work\ODM\File-5\Document1.rtf", doc.FullName);
                Assert.Equal("Minutes", w.LatestContent("File-5"));
                Assert.Single(w.Document("File-5").Elements("version"));
                Assert.Equal("Document1", (string)w.Document("File-5").Attribute("title"));
                Assert.Equal("Document1", ((Microsoft.Office.Core.DocumentProperties)doc.BuiltInDocumentProperties)[Word.WdBuiltInProperty.wdPropertyTitle].Value);
                // The whole Save As reports exactly one message.
                Assert.Single(w.Seen);
                Assert.NotNull(w.Manager.App.ActiveDSDocument);

                // Closing the changed document uploads the edit as the latest content and then
                // clears the lock.
                doc.Text = "Minutes, amended";
                object missing = Type.Missing;
                doc.Close(ref missing, ref missing, ref missing);
                Assert.Equal("Minutes, amended", w.LatestContent("File-5"));
                Assert.Equal("", (string)w.Document("File-5").Attribute("lock"));
            }
        }

        [Fact]
        public void PowerPointSaveAsSavesToTheNewDocumentsOdmaId()
        {
            using (World w = new World().Start(new PowerPoint.Application()))
            {
                w.App.NewDocument().Text = "Slide 1";
                // The typed title replaces the default name and also becomes the stem of the
                // stored filename, giving Team plan.pptx.
                w.Format(".pptx").Type("Team plan");
                w.Ribbon.OnSaveAs(null);

                // Unlike the Word and Excel cases, the presentation is named by an ODMA path built
                // from the handle rather than by a local file path.
                Assert.Equal(@"::ODMA\DsOdma\1-File-5.pptx", ((PowerPoint.Application)w.App).ActivePresentation.FullName);
                Assert.Equal("Team plan", (string)w.Document("File-5").Attribute("title"));
                Assert.Equal("Team plan.pptx", (string)w.Document("File-5").Attribute("filename"));
                Assert.Equal("Slide 1", w.LatestContent("File-5"));
                Assert.Single(w.Document("File-5").Elements("version"));
            }
        }

        [Fact]
        public void CancelInTheNewDocumentDialogCreatesNothing()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                w.App.NewDocument();
                w.Click("Cancel");
                w.Ribbon.OnSaveAsNewVersion(null);

                // Four is the number of documents in the starting data, so nothing was created.
                Assert.Equal(4, w.Data.Elements("document").Count());
                Assert.Null(w.Manager.App.ActiveDSDocument);
            }
        }

        [Fact]
        public void SaveAsNewVersionOfAnOnlineCopyUploadsItAndKeepsTheLock()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                // File-1 starts with two versions, so a successful upload leaves three while the
                // open copy keeps its lock.
                OpenOnline(w, "Quarterly report").Text = "Report, version 3";
                w.Ribbon.OnSaveAsNewVersion(null);

                Assert.Equal(3, w.Document("File-1").Elements("version").Count());
                Assert.Equal("Report, version 3", w.LatestContent("File-1"));
                Assert.Equal("User-1", (string)w.Document("File-1").Attribute("lock"));
            }
        }

        [Fact]
        public void OpenOfflineDownloadsIntoTheOfflineFolderWithTheLock()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                Word.Document doc = OpenOffline(w, "Quarterly report");

                Assert.StartsWith("Document Management: The document was checked out for offline use.", w.Seen[1]);
                Assert.EndsWith(@"\DocuShare\Work\ODM\Offline\File-1\report.docx", doc.FullName);
                Assert.False(doc.ReadOnly);
                Assert.Equal("User-1", (string)w.Document("File-1").Attribute("lock"));
                Assert.Equal(2, w.Panes.Count);
            }
        }

        [Fact]
        public void OpenOfflineOfADocumentLockedByAnotherUserIsReadOnly()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                // The document is locked by another user before it is opened, so the offline copy
                // must be read-only.
                w.LockAsBob("File-1");
                Assert.True(OpenOffline(w, "Quarterly report").ReadOnly);
            }
        }

        [Fact]
        public void SaveAsNewVersionOfAnOfflineCopyUploadsItAndNoEndsOfflineMode()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                OpenOffline(w, "Quarterly report").Text = "Offline edit";
                // The first answer is OK and the second No; the test expects this to end offline
                // mode, with the lock cleared and no document left open.
                w.Click("OK").Click("No");
                w.Ribbon.OnSaveAsNewVersion(null);

                Assert.Equal("Offline edit", w.LatestContent("File-1"));
                // Seen[3] is the fourth reported message, after the messages from the open and the
                // two prompts.
                Assert.StartsWith("Document Management: The new version was checked in.", w.Seen[3]);
                Assert.Equal("", (string)w.Document("File-1").Attribute("lock"));
                Assert.Empty(w.App.OpenDocuments);
                // The monitor window is asked for through COM, which Mono lacks.
                Assert.Contains(w.Seen, s => s.StartsWith("exception: System.NotImplementedException"));
            }
        }

        [Fact]
        public void CancelInTheOfflineCheckInUploadsNothingAndAsksNothingMore()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                OpenOffline(w, "Quarterly report").Text = "Offline edit";
                // Cancel at the first check-in prompt stops the job: the version count stays at
                // two, only three messages are reported, and the document stays open.
                w.Click("Cancel");
                w.Ribbon.OnSaveAsNewVersion(null);

                Assert.Equal(2, w.Document("File-1").Elements("version").Count());
                Assert.Equal(3, w.Seen.Count);
                Assert.Single(w.App.OpenDocuments);
            }
        }

        [Fact]
        public void UndoCheckoutReleasesTheOfflineLockAndHidesTheButton()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                OpenOffline(w, "Quarterly report");
                // This second OK answers the prompt shown by OnUnCheckOut, after which Seen[2]
                // holds the confirmation.
                w.Click("OK");
                w.Ribbon.OnUnCheckOut(null);

                Assert.Equal("Document Management Add-in: The check out was undone.", w.Seen[2]);
                Assert.Equal("", (string)w.Document("File-1").Attribute("lock"));
                Assert.False(w.Manager.App.ActiveDSDocument.OfflineMode);
            }
        }

        [Fact]
        public void VersionHistoryListsTheVersionsOfTheActiveDocument()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                OpenOnline(w, "Quarterly report");
                string[] rows = null;
                // Then is given a callback for the next form shown; it reads the only ListView's
                // rows as the item text plus the second column, then closes the form.
                w.Then(f =>
                {
                    rows = World.All<ListView>(f).Single().Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text).ToArray();
                    f.Close();
                });
                w.Ribbon.OnViewVersionHistory(null);

                // Both existing versions appear in ascending order, each with its author's display
                // name.
                Assert.Equal(new[] { "1 Bob Brown", "2 Bob Brown" }, rows);
            }
        }

        [Fact]
        public void DocumentManagementInfoOpensThePropertiesPageOfTheActiveDocument()
        {
            using (World w = new World().Start(new Word.Application()))
            {
                OpenOnline(w, "Quarterly report");
                // Mono finds no program for an address here, so Process.Start throws (the host reports it).
                Assert.Throws<Win32Exception>(() => w.Ribbon.OnDocMgmtInfo(null));
                // The properties page is fetched straight from the server's ViewProps address, and
                // it must contain the document title.
                using (System.Net.WebClient web = new System.Net.WebClient())
                    Assert.Contains("Quarterly report", web.DownloadString(w.Address + "dsweb/ViewProps/File-1"));
            }
        }
    }
}
