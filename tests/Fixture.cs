using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using GarneRa.Server;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarneRa.Tests
{
    /// <summary>
    /// One test's world: the stand-in server on a free loopback port over a copy of the sample
    /// data, the client settings pointing at it, and the add-in started in a stand-in host.
    /// Modal dialogs and message boxes are answered in turn by the queued answers, as a user would.
    /// </summary>
    public class World : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "garnera-" + Guid.NewGuid().ToString("N"));
        public readonly DocServer Server;
        public readonly string Address;
        public readonly CustomTaskPaneCollection Panes = new CustomTaskPaneCollection();
        public StandInApplication App;
        public RibbonHelper Ribbon;
        public readonly List<string> Seen = new List<string>();
        readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
        readonly Timer timer = new Timer { Interval = 50 };

        public World()
        {
            string data = Path.Combine(Folder, "data");
            Directory.CreateDirectory(data);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "data.xml"), Path.Combine(data, "data.xml"));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new DocServer(data);
            Server.Start(port);
            Address = "http://127.0.0.1:" + port + "/";
            string settings = Path.Combine(Folder, "client.xml");
            new XElement("client", new XAttribute("root", Path.Combine(Folder, "work")),
                new XElement("server", new XAttribute("id", 1), new XAttribute("address", Address), new XAttribute("user", 1), new XAttribute("token", "alice-token")),
                new XElement("profile", new XAttribute("key", @"DsNsx\MSOfficeDlgApps\Files\WINWORD.EXE"), new XAttribute("name", "DefaultFileTypes"),
                    new XAttribute("editor", "MS Word 2007"), new XAttribute("value", "Word Document (*.docx); Rich Text Format (*.rtf); Plain Text (*.txt)")),
                new XElement("profile", new XAttribute("key", @"DsNsx\MSOfficeDlgApps\Files\EXCEL.EXE"), new XAttribute("name", "DefaultFileTypes"),
                    new XAttribute("editor", "MS Excel 2007"), new XAttribute("value", "Excel Workbook (*.xlsx); Excel 97-2003 Workbook (*.xls); CSV (*.csv); Text (*.txt); XML Spreadsheet (*.xml); Web Page (*.htm)")),
                new XElement("profile", new XAttribute("key", @"DsNsx\MSOfficeDlgApps\Files\POWERPNT.EXE"), new XAttribute("name", "DefaultFileTypes"),
                    new XAttribute("editor", "MS PowerPoint 2007"), new XAttribute("value", "PowerPoint Presentation (*.pptx)"))).Save(settings);
            Environment.SetEnvironmentVariable("GARNERA_CLIENT_SETTINGS", settings);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnThreadException;
            timer.Tick += delegate { AnswerOpenDialog(); };
            timer.Start();
        }

        /// <summary>Starts the add-in in a stand-in Word, Excel or PowerPoint, as the host does.</summary>
        public World Start(StandInApplication app)
        {
            App = app;
            app.HandlerFailed = e => Seen.Add("exception: " + e);
            Ribbon = (RibbonHelper)new ThisAddIn().Startup(app, Panes);
            return this;
        }

        public void Dispose()
        {
            timer.Stop();
            Application.ThreadException -= OnThreadException;
            Odma.Provider = null;
            Server.Stop();
            Environment.SetEnvironmentVariable("GARNERA_CLIENT_SETTINGS", null);
        }

        /// <summary>The add-in's DocManager, as the ribbon object holds it.</summary>
        public DocManager Manager
        {
            get { return (DocManager)typeof(RibbonHelper).GetField("docMgr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Ribbon); }
        }

        public void AssertNoErrors()
        {
            Assert.DoesNotContain(Seen, s => s.StartsWith("exception"));
        }

        /// <summary>Like Office, an exception thrown out of add-in code is caught and recorded.</summary>
        void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Seen.Add("exception: " + e.Exception);
        }

        /// <summary>The server's data file as it stands now.</summary>
        public XElement Data
        {
            get { return XElement.Load(Path.Combine(Folder, "data", "data.xml")); }
        }

        public XElement Document(string handle)
        {
            return Data.Elements("document").Single(d => (string)d.Attribute("handle") == handle);
        }

        public string LatestContent(string handle)
        {
            return Document(handle).Elements("version").Last().Value;
        }

        /// <summary>Checks a document out offline through the client, as Open Offline does; gives its local copy.</summary>
        public string CheckOutOffline(string title)
        {
            Interop.DSDOCOBJLib.DocObj d = new Interop.DSDOCOBJLib.DocObjClass();
            Pick(title);
            Assert.Equal(0, d.Select(1));
            Assert.Equal(0, d.Open(0x20));
            d.SaveAs(null);
            d.Close();
            return d.DocLocation;
        }

        /// <summary>Another user takes the lock of a document on the server.</summary>
        public void LockAsBob(string handle)
        {
            using (WebClient web = new WebClient())
            {
                web.Headers["X-Token"] = "bob-token";
                web.UploadData(Address + "client/lock/" + handle, new byte[0]);
            }
        }

        /// <summary>Queues the answer to the next modal dialog or message box.</summary>
        public World Then(Action<Form> answer)
        {
            answers.Enqueue(answer);
            return this;
        }

        /// <summary>Answers the new-document dialog: picks the format with this extension, then OK.</summary>
        public World Format(string extension)
        {
            return Then(f =>
            {
                ComboBox formats = All<ComboBox>(f).Single();
                formats.SelectedIndex = formats.Items.Cast<string>().ToList().FindIndex(i => i.EndsWith("(*" + extension + ")"));
                ClickIn(f, "OK");
            });
        }

        /// <summary>Answers the entry prompt: types the title, then OK.</summary>
        public World Type(string title)
        {
            return Then(f =>
            {
                All<TextBox>(f).Single().Text = title;
                ClickIn(f, "OK");
            });
        }

        /// <summary>Clicks the button with this caption.</summary>
        public World Click(string button)
        {
            return Then(f => ClickIn(f, button));
        }

        /// <summary>Picks the list entry that contains the text, optionally ticks or clears the check box, then clicks OK.</summary>
        public World Pick(string entry, bool? edit = null)
        {
            return Then(f =>
            {
                ListBox list = All<ListBox>(f).Single();
                list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(i => i.ToString().Contains(entry));
                if (edit != null)
                    All<CheckBox>(f).Single().Checked = edit.Value;
                ClickIn(f, "OK");
            });
        }

        public static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control child in c.Controls)
            {
                if (child is T)
                    yield return (T)child;
                foreach (T t in All<T>(child))
                    yield return t;
            }
        }

        static void ClickIn(Form f, string caption)
        {
            All<Button>(f).First(b => b.Text.Replace("&", "") == caption).PerformClick();
        }

        /// <summary>A control's caption, or a message box's text.</summary>
        public static string TextOf(Form f)
        {
            FieldInfo field = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            string text = field != null ? (string)field.GetValue(f) : string.Join(" ", All<Control>(f).Select(c => c.Text));
            return f.Text + ": " + text;
        }

        void AnswerOpenDialog()
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (form == null || form.Tag as string == "answered")
                return;
            form.Tag = "answered";
            Seen.Add(TextOf(form));
            if (answers.Count > 0)
                answers.Dequeue()(form);
            else
                form.Close();
        }

        /// <summary>Lets queued window messages (BeginInvoke) run until the condition holds.</summary>
        public static void PumpUntil(Func<bool> condition, double seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
