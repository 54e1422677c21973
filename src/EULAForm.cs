/*
 * Shows a licence-acceptance dialog. Install returns DialogResult.OK and stays disabled until the
 * agreement box is ticked, while Cancel returns DialogResult.Cancel. The caller supplies the
 * window title, and the header link opens the terms page in the default browser.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

namespace Salamander.Synchronization.SSISExecution
{
    public class EULAForm : Form
    {
        private Button btnInstall;
        private Button btnCancel;
        private CheckBox chkAgree;
        private LinkLabel linkHeader;

        public EULAForm(string title)
        {
            this.InitializeComponent();
            // Set after InitializeComponent so that it overwrites the placeholder title the
            // designer code writes.
            this.Text = title;
        }

        private void chkAgree_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps Install in step with the checkbox, so unticking it disables Install again.
            this.btnInstall.Enabled = this.chkAgree.Checked;
        }

        private void linkHeader_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("https://www.software-vendor.example/terms");
        }

        // Summary:
        //     Clean up any resources being used.
        //
        // Parameters:
        //   disposing:
        //     true if managed resources should be disposed; otherwise, false.
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EULAForm));
            this.btnInstall = new Button();
            this.btnCancel = new Button();
            this.chkAgree = new CheckBox();
            this.linkHeader = new LinkLabel();
            base.SuspendLayout();
            btnInstall.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            btnInstall.DialogResult = DialogResult.OK;
            btnInstall.Enabled = false;
            btnInstall.Location = new System.Drawing.Point(327, 68);
            btnInstall.Name = "btnInstall";
            btnInstall.Size = new System.Drawing.Size(87, 23);
            btnInstall.TabIndex = 2;
            btnInstall.Text = "&Install";
            btnInstall.UseVisualStyleBackColor = true;
            btnCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(420, 68);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(87, 23);
            btnCancel.TabIndex = 3;
            btnCancel.Text = "&Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            chkAgree.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left);
            chkAgree.AutoSize = true;
            chkAgree.Location = new System.Drawing.Point(15, 45);
            chkAgree.Name = "chkAgree";
            chkAgree.Size = new System.Drawing.Size(303, 17);
            chkAgree.TabIndex = 1;
            chkAgree.Text = "I have read and accept the terms of the licence agreement";
            chkAgree.UseVisualStyleBackColor = true;
            chkAgree.CheckedChanged += new EventHandler(this.chkAgree_CheckedChanged);
            linkHeader.AutoSize = true;
            linkHeader.LinkArea = new LinkArea(72, 26);
            linkHeader.Location = new System.Drawing.Point(12, 14);
            linkHeader.Name = "linkHeader";
            linkHeader.Size = new System.Drawing.Size(507, 17);
            linkHeader.TabIndex = 4;
            linkHeader.TabStop = true;
            linkHeader.Text = "Before installation of this component, you need to review the following End User Licence Agreement.";
            linkHeader.UseCompatibleTextRendering = true;
            linkHeader.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkHeader_LinkClicked);
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(520, 103);
            base.Controls.Add(this.linkHeader);
            base.Controls.Add(this.chkAgree);
            base.Controls.Add(this.btnCancel);
            base.Controls.Add(this.btnInstall);
            base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            base.Name = "EULAForm";
            base.ShowIcon = false;
            base.SizeGripStyle = SizeGripStyle.Show;
            this.Text = "FILL IN BY CODE";
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        #endregion

        private System.ComponentModel.IContainer components;
    }
}
