/*
 * Hosts one routing task in a Windows Forms pane. The left side shows a narrative line with an
 * optional link to other documents, the due date and a read-only description. The right side has a
 * comment box, a private check box and three response buttons. The host fills it through the
 * setters: SetOwner, SetTask and AddDocument each rebuild the narrative, and SetTask also relabels
 * the buttons. A button click raises TaskClicked with "affirm", "negate" or "defer", and the host
 * then reads GetComment. Every visible string is fetched from the "SDK" resource table through
 * HelperObj, using the IDs below.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography;


namespace GarneRa
{
    [ComVisibleAttribute(true)]
    public class RoutingControl : System.Windows.Forms.UserControl, DocuSharePaneInterface
    {
	
		/// <summary>
		/// Resource IDs passed to GetResourceString("SDK", ...) for every label, button caption and
		/// narrative template this pane shows.
		/// </summary>
		private const int IDS_OFC2007_APPROVED = 9074;
		private const int IDS_OFC2007_DISAPPROVED = 9075;
		private const int IDS_OFC2007_RESPONDLATER = 9076;
		private const int IDS_OFC2007_REVIEWED = 9077;
		private const int IDS_OFC2007_REVIEWLATER = 9078;
		private const int IDS_OFC2007_ACKD = 9079;
		private const int IDS_OFC2007_ACKLATER = 9080;
		private const int IDS_OFC2007_REMOVE = 9081;
		private const int IDS_OFC2007_REMOVELATER = 9082;
		private const int IDS_OFC2007_NODUEDATE = 9083;
		private const int IDS_OFC2007_DUETODAY = 9084;
		private const int IDS_OFC2007_OVERDUE = 9085;
		private const int IDS_OFC2007_FUTUREDUE = 9086;
		private const int IDS_OFC2007_OTHERDOCS = 9087;
		private const int IDS_OFC2007_APPROVE = 9088;
		private const int IDS_OFC2007_REVIEW = 9089;
		private const int IDS_OFC2007_ACK = 9090;
		private const int IDS_OFC2007_INFO = 9091;
		private const int IDS_OFC2007_COMMENT = 9092;
		private const int IDS_OFC2007_SAVEPRIVATE = 9093;
	
		/// <summary>
		/// Raised from the three button handlers with "affirm", "negate" or "defer" as the response
		/// word.
		/// </summary>
		public event RoutingResponseEventHandler TaskClicked;
        private int taskId;
	    private string strOwner;
	    private string strTask;
        /// <summary>
        /// Only stored and returned for the host; nothing in the pane reads it.
        /// </summary>
        private string _RoutingStatus;
        /// <summary>
        /// Maps a display name to its properties link. Because names are the keys, adding the same
        /// name twice throws from Dictionary.Add.
        /// </summary>
        private Dictionary<string, string> dictOtherDocuments;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.LinkLabel linkNarrative;
        private System.Windows.Forms.Label lblTaskDue;
        private System.Windows.Forms.Label labelComment;
        private System.Windows.Forms.TextBox tbComment;
        private System.Windows.Forms.TextBox tbDescription;
        private System.Windows.Forms.Button buttonAffirm;
        private System.Windows.Forms.Button buttonNegate;
        private System.Windows.Forms.Button buttonDefer;
        private System.Windows.Forms.CheckBox checkPrivate;

        public RoutingControl()
        {
            InitializeComponent();
            this.strOwner = "";
            this.strTask = "";
            this.dictOtherDocuments = new Dictionary<string, string>();
            // Resource lookups go through this COM helper; the other setters each create their own
            // instance.
            Interop.DSUtilityLib.HelperObj help = new Interop.DSUtilityLib.HelperObjClass();
            this.labelComment.Text = help.GetResourceString("SDK", IDS_OFC2007_COMMENT);
            this.checkPrivate.Text = help.GetResourceString("SDK", IDS_OFC2007_SAVEPRIVATE);
            // Right-aligns the check box with the comment box at the designer's initial positions;
            // ResizeControls repeats this after each size change.
            this.checkPrivate.Left = this.tbComment.Right - this.checkPrivate.Width;
            this.SizeChanged += new EventHandler(UserControl_SizeChanged);
        }
	
	    public void AddDocument(string name, string handle, string url, bool bIsThisDocument)
	    {
		    // The pane's own document is not listed. Each listed one rebuilds the narrative so
		    // its link appears once the list is non-empty.
		    if (bIsThisDocument == false)
		    {
			    // The url is joined directly to "dsweb/ViewProps/", so it must already end with
			    // its separator.
			    string link = string.Format("{0}dsweb/ViewProps/{1}", url, handle);
			    this.dictOtherDocuments.Add(name, link);
			    this.SetNarrativeText();
		    }
	    }

	    /// <summary>
	    /// Returns the comment text and reports the private flag through the out parameter, so the
	    /// host reads both after a TaskClicked event.
	    /// </summary>
	    public string GetComment(out bool bPrivate)
	    {
		    bPrivate = checkPrivate.Checked;
		    return tbComment.Text;
	    }

        public string GetRoutingStatus()
        {
            return this._RoutingStatus;
        }

        public void SetTaskId(int id)
        {
            this.taskId = id;
        }

	    public string GetTask()
	    {
		    return this.strTask;
	    }

        public int GetTaskId()
        {
            return this.taskId;
        }

        /// <summary>
        /// An empty string leaves the description box as it was.
        /// </summary>
        public void SetBody(string s)
        {
            if (s.Length > 0)
            {
                this.tbDescription.Text = s;
                this.tbDescription.Visible = true;
            }
        }

	    public void SetComment(string s, bool bPrivate)
	    {
		    tbComment.Text = s;
		    checkPrivate.Checked = bPrivate;
	    }

        public void SetDescription(string s)
        {
        }

	    public void SetDueDate(DateTime dt)
	    {
		    this.SetDateDueText(dt);
	    }

	    public void SetOwner(string s)
	    {
		    this.strOwner = s;
		    this.SetNarrativeText();
	    }

        public void SetRoutingStatus(string s)
        {
            this._RoutingStatus = s;
        }

	    public void SetTask(string s)
	    {
		    this.strTask = s;
		    this.SetNarrativeText();
		    this.SetCommandButtons();
	    }

	    /// <summary>
	    /// Each button forwards only a response word; the host pulls the comment and task id back
	    /// through the getters.
	    /// </summary>
	    private void buttonAffirm_Click(Object sender, System.EventArgs e)
	    {
		    this.TaskClicked(this, "affirm");
	    }

	    private void buttonDefer_Click(Object sender, System.EventArgs e)
	    {
		    this.TaskClicked(this, "defer");
	    }

	    private void buttonNegate_Click(Object sender, System.EventArgs e)
	    {
		    this.TaskClicked(this, "negate");
	    }

	    private void LinkClicked(Object sender, LinkLabelLinkClickedEventArgs e)
	    {
		    // Each click builds a new window listing every stored name and link pair.
		    DSDocsForm form = new DSDocsForm();
		    foreach (KeyValuePair<string, string> kvp in this.dictOtherDocuments)
		    {
			    form.AddDocument(kvp.Key, kvp.Value);
		    }
		    form.Show();
	    }

	    private void ResizeControls(int width)
	    {
		    // The description box's left offset serves as the margin for both columns. For a width
		    // of 738: center is 369, widthToUse is 365, the description width is 361, rightHand is
		    // 373, and the comment box spans from 373 to 734 with width 361.
		    int left = tbDescription.Left;
		    int center = width / 2;
		    // A width of 0 or 1 gives a center of 0, and the layout is skipped.
		    if (center == 0)
		    {
			    return;
		    }
		    int widthToUse = center - left;
		    tbDescription.Width = widthToUse - tbDescription.Left;
		    linkNarrative.Width = widthToUse - linkNarrative.Left;
		    lblTaskDue.Width = widthToUse - lblTaskDue.Left;
		    int rightHand = center + left;
		    labelComment.Left = rightHand;
		    tbComment.Left = rightHand;
		    int right = width - left;
		    tbComment.Width = right - tbComment.Left;
		    checkPrivate.Left = tbComment.Right - checkPrivate.Width;
		    buttonAffirm.Left = rightHand;
		    // Centers Negate under the comment box, while Affirm stays left-aligned and Defer
		    // right-aligned with it.
		    buttonNegate.Left = tbComment.Left + ((tbComment.Width - buttonNegate.Width) / 2);
		    buttonDefer.Left = tbComment.Right - buttonDefer.Width;
	    }

	    private void SetCommandButtons()
	    {
            Interop.DSUtilityLib.HelperObj help = new Interop.DSUtilityLib.HelperObjClass();
		    // Task names compare case-insensitively. Only Approval sets a Negate caption; the
		    // other known tasks leave it blank, so the check below hides that button.
		    if (strTask.Equals("Approval", StringComparison.OrdinalIgnoreCase))
		    {
			    buttonAffirm.Text = help.GetResourceString("SDK", IDS_OFC2007_APPROVED);
			    buttonNegate.Text = help.GetResourceString("SDK", IDS_OFC2007_DISAPPROVED);
			    buttonDefer.Text = help.GetResourceString("SDK", IDS_OFC2007_RESPONDLATER);
		    }
		    else if (strTask.Equals("Review", StringComparison.OrdinalIgnoreCase))
		    {
			    buttonAffirm.Text = help.GetResourceString("SDK", IDS_OFC2007_REVIEWED);
			    buttonDefer.Text = help.GetResourceString("SDK", IDS_OFC2007_REVIEWLATER);
		    }
		    else if (strTask.Equals("Acknowledge", StringComparison.OrdinalIgnoreCase))
		    {
			    buttonAffirm.Text = help.GetResourceString("SDK", IDS_OFC2007_ACKD);
			    buttonDefer.Text = help.GetResourceString("SDK", IDS_OFC2007_ACKLATER);
		    }
		    else if (strTask.Equals("Information", StringComparison.OrdinalIgnoreCase))
		    {
			    buttonAffirm.Text = help.GetResourceString("SDK", IDS_OFC2007_REMOVE);
			    buttonDefer.Text = help.GetResourceString("SDK", IDS_OFC2007_REMOVELATER);
			    // Information tasks have no due date to show, so the due label is hidden.
			    lblTaskDue.Visible = false;
		    }
		    if (buttonNegate.Text.Length == 0)
		    {
			    buttonNegate.Visible = false;
		    }
		    else
		    {
			    System.Drawing.Point pt = tbComment.Location;
			    int center = pt.X + (tbComment.Size.Width / 2);
			    // With the comment box at 364 and width 345, the center is 536, so an 80-pixel
			    // button is placed at 496.
			    buttonNegate.Left = center - (buttonNegate.Size.Width / 2);
		    }
		    int right = tbComment.Location.X + tbComment.Size.Width;
		    buttonDefer.Left = right - buttonDefer.Size.Width;
		    buttonAffirm.Click += new System.EventHandler(buttonAffirm_Click);
		    buttonNegate.Click += new System.EventHandler(buttonNegate_Click);
		    buttonDefer.Click += new System.EventHandler(buttonDefer_Click);
	    }

	    private void SetDateDueText(DateTime dt)
	    {
            Interop.DSUtilityLib.HelperObj help = new Interop.DSUtilityLib.HelperObjClass();
		    string s;
		    // DateTime.MaxValue marks a task with no due date.
		    if (dt == DateTime.MaxValue)
		    {
			    s = help.GetResourceString("SDK", IDS_OFC2007_NODUEDATE);
		    }
		    else
		    {
			    // Only calendar days are compared, so any time earlier today counts as due today
			    // rather than overdue.
			    DateTime today = DateTime.Now.Date;
			    DateTime due = dt.Date;
			    TimeSpan diff = due.Subtract(today);
            int d = diff.Days;
			    if (d == 0)
			    {
				    s = help.GetResourceString("SDK", IDS_OFC2007_DUETODAY);
			    }
			    else if (d < 0)
			    {
				    // A due date two days ago gives d = -2, which is shown as 2 in the overdue
				    // text, and the label turns red.
				    d = - d;
				    s = help.GetResourceString("SDK", IDS_OFC2007_OVERDUE);
				    s = string.Format(s, d.ToString());
				    lblTaskDue.ForeColor = System.Drawing.Color.Red;
			    }
			    else
			    {
				    s = help.GetResourceString("SDK", IDS_OFC2007_FUTUREDUE);
				    s = string.Format(s, d.ToString());
			    }
		    }
		    lblTaskDue.Text = s;
	    }

	    private void SetNarrativeText()
	    {
            // The template takes {0} as the owner and {1} as the other-documents phrase. The part
            // between '<' and '>' becomes the clickable link.
            Interop.DSUtilityLib.HelperObj help = new Interop.DSUtilityLib.HelperObjClass();
		    string s = "";
		    string task = "";

		    s = "";
		    // The other-documents phrase is included only once AddDocument has stored at least one
		    // entry.
		    if (this.dictOtherDocuments.Count > 0)
		    {
			    s = help.GetResourceString("SDK", IDS_OFC2007_OTHERDOCS);
		    }
		    if (strTask.Equals("Approval", StringComparison.OrdinalIgnoreCase))
		    {
                task = help.GetResourceString("SDK", IDS_OFC2007_APPROVE);
		    }
		    else if (strTask.Equals("Review", StringComparison.OrdinalIgnoreCase))
		    {
                task = help.GetResourceString("SDK", IDS_OFC2007_REVIEW);
		    }
		    else if (strTask.Equals("Acknowledge", StringComparison.OrdinalIgnoreCase))
		    {
                task = help.GetResourceString("SDK", IDS_OFC2007_ACK);
		    }
		    else if (strTask.Equals("Information", StringComparison.OrdinalIgnoreCase))
		    {
                task = help.GetResourceString("SDK", IDS_OFC2007_INFO);
		    }
		    // An unknown or empty task leaves the template empty, and the narrative ends up blank.
		    task = string.Format(task, this.strOwner, s);
		    char[] delims = new char[] { '<', '>' };
		    // Splitting on '<' and '>' and joining with no separator removes the brackets. Given
		    // "Approve. See <other docs>.", the tokens are "Approve. See ", "other docs" and ".",
		    // so the link starts at 13 with length 10.
		    string[] tokens = task.Split(delims);
		    if (linkNarrative.Text.Length > 0)
		    {
			    linkNarrative.Invalidate();
		    }
		    linkNarrative.Text = string.Join(null, tokens);
		    int start = 0;
		    int len = 0;
		    if (tokens.Length > 0)
		    {
			    start = tokens[0].Length;
		    }
		    // When the text has no '<', there is only one token, the length stays 0, and no link
		    // area is set.
		    if (tokens.Length > 1)
		    {
			    len = tokens[1].Length;
		    }
		    linkNarrative.LinkArea = new LinkArea(start, len);
		    if (len > 0)
		    {
			    // Removing the handler before adding it keeps exactly one subscription, however
			    // often the narrative is rebuilt.
			    linkNarrative.LinkClicked -= new LinkLabelLinkClickedEventHandler(LinkClicked);
			    linkNarrative.LinkClicked += new LinkLabelLinkClickedEventHandler(LinkClicked);
		    }
        }
	    private void UserControl_SizeChanged(Object sender, System.EventArgs e)
	    {
		    // Width 0 occurs while the pane is collapsed, and layout is skipped then.
		    if (this.Width > 0)
		    {
			    ResizeControls(this.Width);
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
            this.linkNarrative = new System.Windows.Forms.LinkLabel();
            this.lblTaskDue = new System.Windows.Forms.Label();
            this.labelComment = new System.Windows.Forms.Label();
            this.tbComment = new System.Windows.Forms.TextBox();
            this.tbDescription = new System.Windows.Forms.TextBox();
            this.buttonAffirm = new System.Windows.Forms.Button();
            this.buttonNegate = new System.Windows.Forms.Button();
            this.buttonDefer = new System.Windows.Forms.Button();
            this.checkPrivate = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // linkNarrative
            // 
            this.linkNarrative.Location = new System.Drawing.Point(5, 5);
            this.linkNarrative.Name = "linkNarrative";
            this.linkNarrative.Size = new System.Drawing.Size(345, 26);
            this.linkNarrative.TabIndex = 7;
            // 
            // lblTaskDue
            // 
            this.lblTaskDue.Location = new System.Drawing.Point(5, 35);
            this.lblTaskDue.Name = "lblTaskDue";
            this.lblTaskDue.Size = new System.Drawing.Size(345, 23);
            this.lblTaskDue.TabIndex = 8;
            // 
            // labelComment
            // 
            this.labelComment.AutoSize = true;
            this.labelComment.Location = new System.Drawing.Point(361, 5);
            this.labelComment.Name = "labelComment";
            this.labelComment.Size = new System.Drawing.Size(0, 13);
            this.labelComment.TabIndex = 9;
            // 
            // tbComment
            // 
            this.tbComment.Location = new System.Drawing.Point(364, 23);
            this.tbComment.Multiline = true;
            this.tbComment.Name = "tbComment";
            this.tbComment.Size = new System.Drawing.Size(345, 46);
            this.tbComment.TabIndex = 10;
            // 
            // tbDescription
            // 
            this.tbDescription.Location = new System.Drawing.Point(4, 57);
            this.tbDescription.Multiline = true;
            this.tbDescription.Name = "tbDescription";
            this.tbDescription.ReadOnly = true;
            this.tbDescription.Size = new System.Drawing.Size(346, 39);
            this.tbDescription.TabIndex = 11;
            // 
            // buttonAffirm
            // 
            this.buttonAffirm.AutoSize = true;
            this.buttonAffirm.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.buttonAffirm.Location = new System.Drawing.Point(364, 75);
            this.buttonAffirm.Name = "buttonAffirm";
            this.buttonAffirm.Size = new System.Drawing.Size(6, 6);
            this.buttonAffirm.TabIndex = 12;
            this.buttonAffirm.UseVisualStyleBackColor = true;
            // 
            // buttonNegate
            // 
            this.buttonNegate.AutoSize = true;
            this.buttonNegate.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.buttonNegate.Location = new System.Drawing.Point(534, 75);
            this.buttonNegate.Name = "buttonNegate";
            this.buttonNegate.Size = new System.Drawing.Size(6, 6);
            this.buttonNegate.TabIndex = 13;
            this.buttonNegate.UseVisualStyleBackColor = true;
            // 
            // buttonDefer
            // 
            this.buttonDefer.AutoSize = true;
            this.buttonDefer.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.buttonDefer.Location = new System.Drawing.Point(703, 75);
            this.buttonDefer.Name = "buttonDefer";
            this.buttonDefer.Size = new System.Drawing.Size(6, 6);
            this.buttonDefer.TabIndex = 14;
            this.buttonDefer.UseVisualStyleBackColor = true;
            // 
            // checkPrivate
            // 
            this.checkPrivate.AutoSize = true;
            this.checkPrivate.Location = new System.Drawing.Point(650, 4);
            this.checkPrivate.Name = "checkPrivate";
            this.checkPrivate.Size = new System.Drawing.Size(15, 14);
            this.checkPrivate.TabIndex = 15;
            this.checkPrivate.UseVisualStyleBackColor = true;
            // 
            // RoutingControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.checkPrivate);
            this.Controls.Add(this.buttonDefer);
            this.Controls.Add(this.buttonNegate);
            this.Controls.Add(this.buttonAffirm);
            this.Controls.Add(this.tbDescription);
            this.Controls.Add(this.tbComment);
            this.Controls.Add(this.labelComment);
            this.Controls.Add(this.lblTaskDue);
            this.Controls.Add(this.linkNarrative);
            this.Name = "RoutingControl";
            this.Size = new System.Drawing.Size(738, 99);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
