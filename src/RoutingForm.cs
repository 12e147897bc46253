/*
 * Shows a web page in a browser that fills this window, and can hand a session cookie to that
 * page. The host sets Cookie and then calls NavigateTo. The first navigation with a loaded
 * document writes the cookie into it and refreshes once, so the reload carries it. The window
 * caption comes from the "SDK" resource table.
 */
using System.Windows.Forms;
using System.ComponentModel;
using System.Net;

namespace GarneRa
{
    public class RoutingForm : System.Windows.Forms.Form
    {
	    private const int IDS_OFC2007_ROUTEWIZ_CAP = 9094;
		
        private WebBrowser wb;
        private string _Cookie;
        private bool bCookieSet;
        private System.ComponentModel.IContainer components = null;
        public RoutingForm()
        {
            InitializeComponent();
            wb = new WebBrowser();
            this.Controls.Add(wb);
            wb.Dock = DockStyle.Fill;
            // These sizes override the designer's ClientSize, which InitializeComponent has
            // already applied.
            this.Height = 675;
            this.Width = 620;
            bCookieSet = false;
            wb.Navigated += new WebBrowserNavigatedEventHandler(wb_Navigated);
            Interop.DSUtilityLib.HelperObj help = new Interop.DSUtilityLib.HelperObjClass();
            this.Text = help.GetResourceString("SDK", IDS_OFC2007_ROUTEWIZ_CAP);
        }

        public string Cookie
        {
            get { return _Cookie; }
            set { _Cookie = value; }
        }

        public void NavigateTo(string url)
        {
            wb.Navigate(url);
        }

        public void SetSize(int height, int width)
        {
            wb.Height = height;
            wb.Width = width;
        }

        /// <summary>
        /// With no cookie set, navigation proceeds untouched.
        /// </summary>
        private void wb_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_Cookie))
            {
                HtmlDocument doc = wb.Document;
                // bCookieSet allows only one cookie injection and refresh per form, so later
                // navigations never reload the page again.
                if ((doc != null) && !bCookieSet)
                {
                    doc.Cookie = _Cookie;
                    bCookieSet = true;
                    wb.Refresh();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // RoutingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Name = "RoutingForm";
            this.ResumeLayout(false);
        }
    }
}
