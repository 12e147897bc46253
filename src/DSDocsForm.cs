/*
 * Shows a heading from a resource string above a one-column table of document links; callers add
 * each link with AddDocument, and clicking one hands its stored URL to Process.Start to open.
 */
using System.Windows.Forms;
using System.Diagnostics;
using Interop.DSServerMap;
using Interop.DSUtilityLib;

namespace GarneRa
{
	public class DSDocsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Resource ID passed with the "SDK" group to GetResourceString to get the heading text.
		/// </summary>
		const int IDS_OFC2007_ALLROUTEDOCS = 9071;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TableLayoutPanel tlpDocs;
		private System.Windows.Forms.Label label1;

		#region "C'tor"
		public DSDocsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Initialize labels		
			HelperObj oHelper = new HelperObjClass();

			this.label1.Text = oHelper.GetResourceString("SDK", IDS_OFC2007_ALLROUTEDOCS);
		}
		#endregion

		#region "AddDocument"
		public void AddDocument(string name, string url)
		{
			LinkLabel docLink = new LinkLabel();
			docLink.Height = 40;
			docLink.Width = 250;
			docLink.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Left));
			docLink.Text = name;
			// A new LinkLabel has a single link covering its whole text, so the URL rides on that
			// link for DocumentClicked to read back.
			docLink.Links[0].LinkData = url;
			docLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(DocumentClicked);
			this.tlpDocs.Controls.Add(docLink);
		}
		#endregion
		
		#region "DocumentClicked"
		private void DocumentClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			string url = e.Link.LinkData as string;

			// Null or empty link data is ignored, so a link added with no URL does nothing when
			// clicked.
			if (url != null && url.Length > 0)
			{
				Process.Start(url);
			}
		}
		#endregion

		#region "CleanUp functions"
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region "InitializeComponent"
		private void InitializeComponent()
		{
			this.tlpDocs = new System.Windows.Forms.TableLayoutPanel();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// tlpDocs
			// 
			this.tlpDocs.AutoSize = true;
			this.tlpDocs.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.tlpDocs.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Inset;
			this.tlpDocs.ColumnCount = 1;
			this.tlpDocs.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
			this.tlpDocs.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
			this.tlpDocs.Location = new System.Drawing.Point(13, 89);
			this.tlpDocs.Name = "tlpDocs";
			this.tlpDocs.RowCount = 1;
			this.tlpDocs.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
			this.tlpDocs.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
			this.tlpDocs.Size = new System.Drawing.Size(4, 4);
			this.tlpDocs.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(408, 46);
			this.label1.TabIndex = 1;
			// 
			// DSDocsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(432, 269);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.tlpDocs);
			this.Name = "DSDocsForm";
			this.Text = "DSDocsForm";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
