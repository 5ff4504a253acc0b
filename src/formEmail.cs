/*
 * Dialog that mails one document as an attachment. The first constructor takes a loaded
 * ReportDocument and lets the user pick an export format. The second takes an archived PDF path
 * and hides that choice. On Load the captions are translated and the fields filled. Send exports
 * the document through Helper.ExportPreviewDocument, can rename the file, passes it to
 * Helper.SendEmail, then closes and restores the working directory saved at load. Exceptions from
 * Load and the buttons are shown as translated message boxes, and the form stays open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using CrystalDecisions.CrystalReports.Engine;

namespace DraroVik
{
    public class formEmail : System.Windows.Forms.Form
    {
        #region Members

        /// <summary>
        /// Captured in SetupForm and restored after every send attempt. It stays null if Load
        /// failed before that point, and then nothing is restored.
        /// </summary>
        private string currentWorkingDir;
        /// <summary>
        /// Non-null only when the first constructor is used; whether it is null selects archive
        /// mode in SetupForm and SendEmail.
        /// </summary>
        private ReportDocument emailDoc = null;
        private string EmailDocFile = null;
        private string DefaultEmailAddress;
        private string CurrentDocumentType;
        /// <summary>
        /// Never set by the second constructor, so it is null in archive mode.
        /// </summary>
        private string CurrentDocumentKey;
        /// <summary>
        /// Null or empty keeps the exported file's own name.
        /// </summary>
        private string CustomFileName = null;
        private string CustomSubjectLine = null;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblTo;
        private System.Windows.Forms.TextBox txtTo;
        private System.Windows.Forms.Label lblCC;
        private System.Windows.Forms.TextBox txtCC;
        private System.Windows.Forms.Label lblSubject;
        private System.Windows.Forms.TextBox txtSubject;
        private System.Windows.Forms.Label lblBody;
        private System.Windows.Forms.TextBox txtBody;
        private System.Windows.Forms.Label lblAttachAs;
        private System.Windows.Forms.ComboBox cboAttachAs;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.Button btnClose;

        #endregion Members

        /// <summary>
        /// Load the email form for a report document
        /// </summary>
        /// <param name="CustomFile">Customised filename for attachment - but no path and no extension</param>
        public formEmail(ReportDocument EmailDoc, string EmailTo, string DocumentType, string DocumentKey, string CustomFile, string CustomSubject)
        {
            // Runs first so the controls exist. The values stored below reach the controls only in
            // SetupForm, at Load.
            InitializeComponent();
            emailDoc = EmailDoc;
            DefaultEmailAddress = EmailTo;
            CurrentDocumentType = DocumentType;
            CurrentDocumentKey = DocumentKey;
            CustomFileName = CustomFile;
            CustomSubjectLine = CustomSubject;
        }

        /// <summary>
        /// Load the email form for an archived PDF document
        /// </summary>
        public formEmail(string EmailDocFile, string DocumentType, string CustomFile, string CustomSubject)
        {
            InitializeComponent();
            this.EmailDocFile = EmailDocFile;
            // Archive mode has no default recipient, so the To box starts empty.
            DefaultEmailAddress = string.Empty;
            CurrentDocumentType = DocumentType;
            CustomFileName = CustomFile;
            CustomSubjectLine = CustomSubject;
        }

        #region Methods

        private void formEmail_Load(object sender, EventArgs e)
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.formEmail.formEmail_Load");
                TranslateForm();
                SetupForm();
            }
            catch (Exception ex) { MessageBox.Show(Helper.GetTranslation(ex.Message, false)); }
        }

        /// <summary>
        /// Any failure in export, rename or send is shown, and the dialog stays open so the user
        /// can try again.
        /// </summary>
        private void btnSend_Click(object sender, EventArgs e)
        {
            try
            {
                SendEmail();
            }
            catch (Exception ex) { MessageBox.Show(Helper.GetTranslation(ex.Message, false)); }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex) { MessageBox.Show(Helper.GetTranslation(ex.Message, false)); }
        }

        #endregion Methods

        #region Private Methods

        private void TranslateForm()
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.formEmail.TranslateForm");
                // Each caption is translated from the designer text; the combo items added in
                // SetupForm are not translated.
                this.Text = Helper.GetTranslation(this.Text, false);
                lblTo.Text = Helper.GetTranslation(lblTo.Text, false);
                lblCC.Text = Helper.GetTranslation(lblCC.Text, false);
                lblSubject.Text = Helper.GetTranslation(lblSubject.Text, false);
                lblBody.Text = Helper.GetTranslation(lblBody.Text, false);
                lblAttachAs.Text = Helper.GetTranslation(lblAttachAs.Text, false);
                btnSend.Text = Helper.GetTranslation(btnSend.Text, false);
                btnClose.Text = Helper.GetTranslation(btnClose.Text, false);
            }
            catch { throw; }
        }

        private void SetupForm()
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.formEmail.SetupForm");
                txtTo.Text = DefaultEmailAddress;
                txtSubject.Text = CustomSubjectLine;

                // An archived PDF is sent as it is
                lblAttachAs.Visible = cboAttachAs.Visible = (emailDoc != null);
                // The items are filled even when the combo is hidden, so SelectedIndex is still 1
                // when passed to the export in archive mode.
                cboAttachAs.Items.Clear();
                cboAttachAs.Items.Add("Crystal Report (RPT)");
                cboAttachAs.Items.Add("Adobe Acrobat (PDF)");
                cboAttachAs.Items.Add("HTML 3.2");
                cboAttachAs.Items.Add("Microsoft Excel (XLS)");
                cboAttachAs.Items.Add("Microsoft Word (RTF)");
                // The item order matches ExportFormatType's member order (CrystalReport,
                // PortableDocFormat, HTML32, Excel, RichText). Index 1 selects PDF by default.
                cboAttachAs.SelectedIndex = 1;

                //Save the current folder
                currentWorkingDir = Directory.GetCurrentDirectory();
                Helper.WriteLogMessage("Saved current folder: ".PadRight(Helper.paddCnt, ' ') + currentWorkingDir);
            }
            catch { throw; }
        }

        private void SendEmail()
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                // The first argument is true in archive mode, where EmailDocFile is the source and
                // CurrentDocumentKey is null. Otherwise emailDoc is exported in the picked format.
                string exportFilename = Helper.ExportPreviewDocument(emailDoc == null, CurrentDocumentKey, CurrentDocumentType, EmailDocFile,
                                                                     cboAttachAs.SelectedIndex, emailDoc);

                if (!string.IsNullOrEmpty(CustomFileName))
                {
                    // Example: an export of C:\Temp\abc.pdf with CustomFileName "Invoice 42"
                    // becomes C:\Temp\Invoice 42.pdf. An existing file with that name is deleted
                    // first because File.Move throws when the destination exists.
                    string newPath = Path.Combine(Path.GetDirectoryName(exportFilename), CustomFileName + Path.GetExtension(exportFilename));
                    if (File.Exists(newPath)) File.Delete(newPath);
                    File.Move(exportFilename, newPath);
                    exportFilename = newPath;
                }
                Helper.WriteLogMessage("Export filename: " + exportFilename);

                // The mail was written here, so the client sends it without showing it
                string[] attachments = { exportFilename };
                Helper.SendEmail(string.Empty, txtTo.Text, txtCC.Text, string.Empty, txtSubject.Text, txtBody.Text, attachments, false, false);

                // Reached only when export, rename and send all succeed.
                Close();
            }
            catch { throw; }
            finally
            {
                /*Reset the current directory back to the report's folder*/
                if (!string.IsNullOrEmpty(currentWorkingDir))
                {
                    // This also runs when an exception escapes the export, rename or send, because
                    // it sits in the finally block.
                    Directory.SetCurrentDirectory(currentWorkingDir);
                }
                this.Cursor = Cursors.Default;
            }
        }

        #endregion Private Methods

        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// btnClose's DialogResult of Cancel also closes the form on its own when it is shown
        /// modally, in addition to its Click handler.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(formEmail));
            this.lblTo = new System.Windows.Forms.Label();
            this.txtTo = new System.Windows.Forms.TextBox();
            this.lblCC = new System.Windows.Forms.Label();
            this.txtCC = new System.Windows.Forms.TextBox();
            this.lblSubject = new System.Windows.Forms.Label();
            this.txtSubject = new System.Windows.Forms.TextBox();
            this.lblBody = new System.Windows.Forms.Label();
            this.txtBody = new System.Windows.Forms.TextBox();
            this.lblAttachAs = new System.Windows.Forms.Label();
            this.cboAttachAs = new System.Windows.Forms.ComboBox();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblTo
            // 
            this.lblTo.AutoSize = true;
            this.lblTo.Location = new System.Drawing.Point(12, 15);
            this.lblTo.Name = "lblTo";
            this.lblTo.Text = "To:";
            // 
            // txtTo
            // 
            this.txtTo.Location = new System.Drawing.Point(80, 12);
            this.txtTo.Name = "txtTo";
            this.txtTo.Size = new System.Drawing.Size(300, 20);
            this.txtTo.TabIndex = 1;
            // 
            // lblCC
            // 
            this.lblCC.AutoSize = true;
            this.lblCC.Location = new System.Drawing.Point(12, 41);
            this.lblCC.Name = "lblCC";
            this.lblCC.Text = "CC:";
            // 
            // txtCC
            // 
            this.txtCC.Location = new System.Drawing.Point(80, 38);
            this.txtCC.Name = "txtCC";
            this.txtCC.Size = new System.Drawing.Size(300, 20);
            this.txtCC.TabIndex = 2;
            // 
            // lblSubject
            // 
            this.lblSubject.AutoSize = true;
            this.lblSubject.Location = new System.Drawing.Point(12, 67);
            this.lblSubject.Name = "lblSubject";
            this.lblSubject.Text = "Subject:";
            // 
            // txtSubject
            // 
            this.txtSubject.Location = new System.Drawing.Point(80, 64);
            this.txtSubject.Name = "txtSubject";
            this.txtSubject.Size = new System.Drawing.Size(300, 20);
            this.txtSubject.TabIndex = 3;
            // 
            // lblBody
            // 
            this.lblBody.AutoSize = true;
            this.lblBody.Location = new System.Drawing.Point(12, 93);
            this.lblBody.Name = "lblBody";
            this.lblBody.Text = "Body:";
            // 
            // txtBody
            // 
            this.txtBody.Location = new System.Drawing.Point(80, 90);
            this.txtBody.Multiline = true;
            this.txtBody.Name = "txtBody";
            this.txtBody.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtBody.Size = new System.Drawing.Size(300, 120);
            this.txtBody.TabIndex = 4;
            // 
            // lblAttachAs
            // 
            this.lblAttachAs.AutoSize = true;
            this.lblAttachAs.Location = new System.Drawing.Point(12, 223);
            this.lblAttachAs.Name = "lblAttachAs";
            this.lblAttachAs.Text = "Attach as:";
            // 
            // cboAttachAs
            // 
            this.cboAttachAs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboAttachAs.Location = new System.Drawing.Point(80, 220);
            this.cboAttachAs.Name = "cboAttachAs";
            this.cboAttachAs.Size = new System.Drawing.Size(167, 21);
            this.cboAttachAs.TabIndex = 5;
            // 
            // btnSend
            // 
            this.btnSend.Location = new System.Drawing.Point(224, 255);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(75, 23);
            this.btnSend.TabIndex = 6;
            this.btnSend.Text = "&Send";
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(305, 255);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 7;
            this.btnClose.Text = "C&lose";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // formEmail
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(394, 292);
            this.Controls.Add(this.lblTo);
            this.Controls.Add(this.txtTo);
            this.Controls.Add(this.lblCC);
            this.Controls.Add(this.txtCC);
            this.Controls.Add(this.lblSubject);
            this.Controls.Add(this.txtSubject);
            this.Controls.Add(this.lblBody);
            this.Controls.Add(this.txtBody);
            this.Controls.Add(this.lblAttachAs);
            this.Controls.Add(this.cboAttachAs);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.btnClose);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formEmail";
            this.Text = "Email Document";
            this.Load += new System.EventHandler(this.formEmail_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer
    }
}
