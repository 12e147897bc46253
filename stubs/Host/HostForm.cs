// The example host standing in for Word, Excel or PowerPoint (not a real Office program): a window
// that loads the add-in, builds its ribbon buttons from GetCustomUI and calls the callbacks by name
// as Office does, shows the task panes, lists the open documents and edits the active one's text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;

namespace GarneRa.Host
{
    public class HostForm : Form
    {
        public static readonly string[] Kinds = { "word", "excel", "powerpoint" };
        static readonly string[] RibbonIds = { "Microsoft.Word.Document", "Microsoft.Excel.Workbook", "Microsoft.PowerPoint.Presentation" };
        static readonly XNamespace CustomUI = "http://schemas.microsoft.com/office/2006/01/customui";

        readonly Dictionary<string, Button> buttons = new Dictionary<string, Button>();
        readonly Dictionary<string, XElement> buttonXml = new Dictionary<string, XElement>();
        readonly FlowLayoutPanel ribbonStrip = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = SystemColors.ControlLight };
        readonly ToolStrip hostStrip = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        readonly ListBox list = new ListBox { Dock = DockStyle.Left, Width = 200, IntegralHeight = false };
        readonly Panel workArea = new Panel { Dock = DockStyle.Fill };
        readonly TextBox textBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, AcceptsTab = true };
        readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 22, BorderStyle = BorderStyle.Fixed3D, TextAlign = ContentAlignment.MiddleLeft };
        StandInDocument shownDoc;
        bool refreshing;
        bool imagesReported;

        public StandInApplication App { get; private set; }
        public CustomTaskPaneCollection Panes { get; private set; }
        public object Ribbon { get; private set; }

        public string StatusText
        {
            get { return status.Text; }
        }

        public HostForm(string kind)
        {
            int k = Array.IndexOf(Kinds, kind);
            if (k < 0)
                throw new ArgumentException("kind must be word, excel or powerpoint", "kind");
            App = k == 0 ? new Microsoft.Office.Interop.Word.Application()
                : k == 1 ? (StandInApplication)new Microsoft.Office.Interop.Excel.Application()
                : new Microsoft.Office.Interop.PowerPoint.Application();
            Panes = new CustomTaskPaneCollection();
            Size = new Size(1000, 700);

            // Docking runs from the last control added inwards: status, host strip, ribbon, list, work area.
            workArea.Controls.Add(textBox);
            Controls.AddRange(new Control[] { workArea, list, ribbonStrip, hostStrip, status });
            hostStrip.Items.Add("New", null, delegate { Safely(() => App.NewDocument()); });
            hostStrip.Items.Add("Open file...", null, delegate { OpenWithDialog(); });
            hostStrip.Items.Add("Save", null, delegate { if (App.ActiveStandInDocument != null) Safely(() => App.SaveDocument(App.ActiveStandInDocument)); });
            hostStrip.Items.Add("Close", null, delegate { CloseActive(); });

            App.AskSaveAsName = AskSaveAsName;
            App.HandlerFailed = ShowError;
            App.DocumentsChanged += delegate { RefreshDocuments(); RefreshVisibility(null); };
            Panes.Changed += delegate { ShowPanes(); };
            list.SelectedIndexChanged += delegate
            {
                if (!refreshing && list.SelectedIndex >= 0)
                    Safely(() => App.Activate(App.OpenDocuments[list.SelectedIndex]));
            };
            textBox.TextChanged += delegate
            {
                if (refreshing || shownDoc == null)
                    return;
                bool wasSaved = shownDoc.IsSaved;
                shownDoc.Text = textBox.Text;
                if (wasSaved)
                    RefreshDocuments();
            };

            Safely(() => Ribbon = new GarneRa.ThisAddIn().Startup(App, Panes));
            if (Ribbon != null)
                BuildRibbon(Safely(() => ((IRibbonExtensibility)Ribbon).GetCustomUI(RibbonIds[k])) as string);
            RefreshDocuments();
            ShowPanes();
        }

        /// <summary>The ribbon strip button for a customUI button id, or null.</summary>
        public Button RibbonButton(string id)
        {
            Button b;
            return buttons.TryGetValue(id, out b) ? b : null;
        }

        void BuildRibbon(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                SetStatus("The add-in returned no ribbon XML.");
                return;
            }
            XElement root = XDocument.Parse(xml).Root;
            string loadImage = (string)root.Attribute("loadImage");
            // Only the button elements of the 2006/01 customUI namespace become controls, laid out
            // flat in one strip. Tabs and groups are not shown, and other control types such as
            // toggle buttons or menus are skipped. A 2009/07 customUI document, which Office 2010
            // and later accept, yields no buttons here.
            foreach (XElement e in root.Descendants(CustomUI + "button"))
            {
                string id = (string)e.Attribute("id");
                // The label is read once from the static attribute. Unlike Office, this stub never
                // calls getLabel, and it reads neither enabled nor getEnabled.
                Button b = new Button { Text = (string)e.Attribute("label"), AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText };
                // Only a custom image through loadImage is shown; imageMso, which Office resolves
                // to a built-in icon, is not read here.
                string image = (string)e.Attribute("image");
                if (loadImage != null && image != null)
                    b.Image = LoadImage(loadImage, image);
                string onAction = (string)e.Attribute("onAction");
                if (onAction != null)
                    b.Click += delegate { Safely(() => Call(onAction, new RibbonControl(id))); };
                buttons[id] = b;
                buttonXml[id] = e;
                ribbonStrip.Controls.Add(b);
            }
            string onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null)
                Safely(() => Call(onLoad, new RibbonUI(this)));
            RefreshVisibility(null);
        }

        Image LoadImage(string callback, string image)
        {
            try
            {
                return Call(callback, image) as Image;
            }
            catch (NotImplementedException e)
            {
                if (!imagesReported)
                    SetStatus("Button images are not available under Mono: " + e.Message);
                imagesReported = true;
            }
            catch (Exception e)
            {
                ShowError(e);
            }
            return null;
        }

        /// <summary>Re-asks getVisible for one button (id) or all (null).</summary>
        void RefreshVisibility(string id)
        {
            foreach (KeyValuePair<string, XElement> p in buttonXml)
            {
                string getVisible = (string)p.Value.Attribute("getVisible");
                if (getVisible == null || (id != null && id != p.Key))
                    continue;
                object visible = Safely(() => Call(getVisible, new RibbonControl(p.Key)));
                if (visible is bool)
                    buttons[p.Key].Visible = (bool)visible;
            }
        }

        /// <summary>Calls a ribbon callback by name, as Office does; the add-in's own exception comes out.</summary>
        object Call(string method, params object[] args)
        {
            MethodInfo m = Ribbon.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
            if (m == null)
                throw new MissingMethodException(Ribbon.GetType().FullName, method);
            try
            {
                return m.Invoke(Ribbon, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        object Safely(Func<object> action)
        {
            try
            {
                return action();
            }
            catch (Exception e)
            {
                ShowError(e);
                return null;
            }
        }

        void Safely(Action action)
        {
            Safely(() => { action(); return null; });
        }

        /// <summary>Shows an exception from add-in code instead of letting it end the host.</summary>
        public static void ShowError(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            Console.Error.WriteLine("Add-in error: " + e);
            MessageBox.Show(e.GetType().FullName + ": " + e.Message, "Add-in error");
        }

        void SetStatus(string text)
        {
            status.Text = text;
        }

        void RefreshDocuments()
        {
            StandInDocument active = App.ActiveStandInDocument;
            refreshing = true;
            try
            {
                list.Items.Clear();
                foreach (StandInDocument doc in App.OpenDocuments)
                    list.Items.Add(doc.Name + (doc.IsReadOnly ? " (read-only)" : "") + (doc.IsSaved ? "" : " *"));
                list.SelectedIndex = App.OpenDocuments.IndexOf(active);
                if (active != shownDoc)
                {
                    shownDoc = active;
                    textBox.Text = active == null ? "" : active.Text;
                }
                textBox.ReadOnly = active == null || active.IsReadOnly;
            }
            finally
            {
                refreshing = false;
            }
            Text = App.Caption + (active == null ? "" : " - " + active.Name);
        }

        void ShowPanes()
        {
            foreach (Control c in workArea.Controls.Cast<Control>().Where(c => c != textBox).ToList())
            {
                c.Controls.Clear();
                workArea.Controls.Remove(c);
                c.Dispose();
            }
            foreach (CustomTaskPane pane in Panes.Where(p => p.Visible))
            {
                Panel panel = new Panel { BorderStyle = BorderStyle.FixedSingle, Width = 300, Height = pane.Height };
                switch (pane.DockPosition)
                {
                    case MsoCTPDockPosition.msoCTPDockPositionTop: panel.Dock = DockStyle.Top; break;
                    case MsoCTPDockPosition.msoCTPDockPositionBottom: panel.Dock = DockStyle.Bottom; break;
                    case MsoCTPDockPosition.msoCTPDockPositionLeft: panel.Dock = DockStyle.Left; break;
                    // A floating pane is docked to the right here, whereas Office shows it in its
                    // own floating window.
                    default: panel.Dock = DockStyle.Right; break;
                }
                pane.Control.Dock = DockStyle.Fill;
                panel.Controls.Add(pane.Control);
                panel.Controls.Add(new Label { Text = pane.Title, Dock = DockStyle.Top, Height = 20, BackColor = SystemColors.ActiveCaption, ForeColor = SystemColors.ActiveCaptionText });
                workArea.Controls.Add(panel);
            }
        }

        void OpenWithDialog()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Safely(() => App.OpenFile(dlg.FileName, false));
            }
        }

        void CloseActive()
        {
            StandInDocument doc = App.ActiveStandInDocument;
            if (doc != null)
                Safely(() => App.CloseDocument(doc, null));
        }

        string AskSaveAsName(StandInDocument doc)
        {
            using (SaveFileDialog dlg = new SaveFileDialog { FileName = doc.Name })
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        }

        /// <summary>
        /// Callbacks get only Id; Office's IRibbonControl also carries Context and Tag, which this
        /// stub lacks.
        /// </summary>
        class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id)
            {
                Id = id;
            }

            public string Id { get; private set; }
        }

        /// <summary>What onLoad receives: invalidating makes the host ask getVisible again.</summary>
        class RibbonUI : IRibbonUI
        {
            readonly HostForm form;

            public RibbonUI(HostForm form)
            {
                this.form = form;
            }

            /// <summary>
            /// Unlike Office, whose Invalidate also re-asks getLabel, getEnabled, getImage and the
            /// other get callbacks, only getVisible is asked again here.
            /// </summary>
            public void Invalidate()
            {
                form.RefreshVisibility(null);
            }

            public void InvalidateControl(string ControlID)
            {
                form.RefreshVisibility(ControlID);
            }
        }
    }
}
