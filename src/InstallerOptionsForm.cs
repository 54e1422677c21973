/*
 * Asks which SSIS version the service will run packages for, offering each number from the
 * caller's list in a drop-down and exposing the chosen number after the dialog closes. Each entry
 * is wrapped in a NamedVersion so the list shows text built from SSISVersionNameFromNumber while
 * still carrying the raw number.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Salamander.Synchronization.SSISExecution
{
    public class InstallerOptionsForm : Form
    {
        private System.ComponentModel.IContainer components;
        private Button btnContinue;
        private Label lblHeader;
        private GroupBox grpSQLServerVersion;
        private Label lblServerVersion;
        private Button btnCancel;
        private ComboBox cmbDTS;

        public InstallerOptionsForm(string title, List<int> dts)
        {
            this.InitializeComponent();
            this.Text = title;
            foreach (int d in dts)
            {
                this.cmbDTS.Items.Add(new NamedVersion(d, SSISRemoteExecutionService.SSISVersionNameFromNumber(d)));
            }
            // Preselects the first entry so InstallForSSISVersion always has an item to read; an
            // empty list makes this line throw ArgumentOutOfRangeException.
            this.cmbDTS.SelectedIndex = 0;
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

        /// <summary>
        /// Casts the selected entry back to its number; with a list of 11 and 13, choosing the
        /// second entry returns 13.
        /// </summary>
        public Int32 InstallForSSISVersion { get { return ((NamedVersion)this.cmbDTS.SelectedItem).Version; } }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallerOptionsForm));
            this.btnContinue = new Button();
            this.lblHeader = new Label();
            this.grpSQLServerVersion = new GroupBox();
            this.lblServerVersion = new Label();
            this.btnCancel = new Button();
            this.cmbDTS = new ComboBox();
            grpSQLServerVersion.SuspendLayout();
            base.SuspendLayout();
            btnContinue.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            btnContinue.DialogResult = DialogResult.OK;
            btnContinue.Location = new System.Drawing.Point(324, 167);
            btnContinue.Name = "btnContinue";
            btnContinue.Size = new System.Drawing.Size(87, 23);
            btnContinue.TabIndex = 2;
            btnContinue.Text = "&OK";
            btnContinue.UseVisualStyleBackColor = true;
            lblHeader.AutoSize = true;
            lblHeader.Location = new System.Drawing.Point(12, 9);
            lblHeader.Name = "lblHeader";
            lblHeader.Size = new System.Drawing.Size(167, 13);
            lblHeader.TabIndex = 4;
            lblHeader.Text = "Specify options for the installation.";
            grpSQLServerVersion.Controls.Add(this.cmbDTS);
            grpSQLServerVersion.Controls.Add(this.lblServerVersion);
            grpSQLServerVersion.Location = new System.Drawing.Point(12, 37);
            grpSQLServerVersion.Name = "grpSQLServerVersion";
            grpSQLServerVersion.Size = new System.Drawing.Size(496, 112);
            grpSQLServerVersion.TabIndex = 7;
            grpSQLServerVersion.TabStop = false;
            grpSQLServerVersion.Text = "SQL Server version";
            lblServerVersion.AutoSize = true;
            lblServerVersion.Location = new System.Drawing.Point(6, 25);
            lblServerVersion.Name = "lblServerVersion";
            lblServerVersion.Size = new System.Drawing.Size(386, 13);
            lblServerVersion.TabIndex = 0;
            lblServerVersion.Text = "Which version of SSIS are the packages which will be executed by this service?";
            btnCancel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new System.Drawing.Point(417, 167);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new System.Drawing.Size(87, 23);
            btnCancel.TabIndex = 8;
            btnCancel.Text = "&Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            cmbDTS.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbDTS.FormattingEnabled = true;
            cmbDTS.Location = new System.Drawing.Point(9, 55);
            cmbDTS.Name = "cmbDTS";
            cmbDTS.Size = new System.Drawing.Size(121, 21);
            cmbDTS.TabIndex = 1;
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(530, 202);
            base.Controls.Add(this.btnCancel);
            base.Controls.Add(this.grpSQLServerVersion);
            base.Controls.Add(this.lblHeader);
            base.Controls.Add(this.btnContinue);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            base.Name = "InstallerOptionsForm";
            base.ShowIcon = false;
            base.SizeGripStyle = SizeGripStyle.Hide;
            this.Text = "FILL IN BY CODE";
            grpSQLServerVersion.ResumeLayout(false);
            grpSQLServerVersion.PerformLayout();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        #endregion

        /// <summary>
        /// Pairs a version number with display text; ToString returns that text because the combo
        /// box shows each item's ToString.
        /// </summary>
        private struct NamedVersion
        {
            public Int32 Version;
            public String Name;

            public NamedVersion(int version, int name)
            {
                this.Version = version;
                this.Name = name.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
