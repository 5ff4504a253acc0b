/*
 * A small dialog that lets the user choose the attachment format for an already-built report and
 * passes it to the shared email path in Helper. The full constructor stores the report, recipient,
 * document type and key, and an optional file name and subject. Load then runs the caption pass
 * and fills the format list. Send exports through Helper.ExportPreviewDocument, renames the result
 * if a custom name was given, starts the email client through Helper.SendEmail and closes the
 * form. The working folder remembered in SetupForm is restored afterwards, whether or not the send
 * succeeds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using CrystalDecisions.CrystalReports.Engine;

namespace DraroVik
{
    public class formEmailLight : System.Windows.Forms.Form
    {
        #region Members

        /// <summary>
        /// Folder recorded when the form loads and restored after every send attempt, since the
        /// export and mail steps run between those two points.
        /// </summary>
        private string currentWorkingDir;
        private ReportDocument emailDoc = null;
        private string DefaultEmailAddress;
        private string CurrentDocumentType;
        private string CurrentDocumentKey;
        /// <summary>
        /// Null or empty keeps the exported name built from document type and key.
        /// </summary>
        private string CustomFileName = null;
        /// <summary>
        /// Passed to the mail request as given; a null subject becomes empty text inside its CDATA
        /// section.
        /// </summary>
        private string CustomSubjectLine = null;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblAttachAs;
        private System.Windows.Forms.ComboBox cboAttachAs;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.Button btnClose;

        #endregion Members

        /// <summary>
        /// Leaves every report field null, so only the other constructor supplies something to
        /// send.
        /// </summary>
        public formEmailLight()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load the email form with all the known attributes
        /// </summary>
        /// <param name="CustomFile">Customised filename for attachment - but no path and no extension</param>
        public formEmailLight(ReportDocument EmailDoc, string EmailTo, string DocumentType, string DocumentKey, string CustomFile, string CustomSubject)
        {
            InitializeComponent();
            emailDoc = EmailDoc;
            DefaultEmailAddress = EmailTo;
            CurrentDocumentType = DocumentType;
            CurrentDocumentKey = DocumentKey;
            CustomFileName = CustomFile;
            CustomSubjectLine = CustomSubject;
        }

        #region Methods

        /// <summary>
        /// Exceptions from set-up are shown in a message box and do not stop the form from opening.
        /// </summary>
        private void formEmailLight_Load(object sender, EventArgs e)
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.formEmailLight.formEmailLight_Load");
                TranslateForm();
                SetupForm();
            }
            catch (Exception ex) { MessageBox.Show(Helper.GetTranslation(ex.Message, false)); }
        }

        /// <summary>
        /// Errors from export or mailing surface here as a message box. The form stays open, so the
        /// user can pick another format and try again.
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
                Helper.WriteLogMessage("DraroVik.formEmailLight.TranslateForm");
                this.Text = Helper.GetTranslation(this.Text, false);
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
                Helper.WriteLogMessage("DraroVik.formEmailLight.SetupForm");
                cboAttachAs.Items.Clear();
                cboAttachAs.Items.Add("Crystal Report (RPT)");
                cboAttachAs.Items.Add("Adobe Acrobat (PDF)");
                cboAttachAs.Items.Add("HTML 3.2");
                cboAttachAs.Items.Add("Microsoft Excel (XLS)");
                cboAttachAs.Items.Add("Microsoft Word (RTF)");
                // PDF is preselected, and this index also sends ExportPreviewDocument down its PDF
                // branch.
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
                // The combo index is passed straight through, so the order of items added in
                // SetupForm must stay in step with the switch in ExportPreviewDocument.
                string exportFilename = Helper.ExportPreviewDocument(CurrentDocumentKey, CurrentDocumentType, cboAttachAs.SelectedIndex, emailDoc);

                // CustomFileName is used here without cleaning, so it must already be a valid file
                // name with no path and no extension. An earlier file of that name is replaced.
                if (!string.IsNullOrEmpty(CustomFileName))
                {
                    string dir = Path.GetDirectoryName(exportFilename);
                    string ext = Path.GetExtension(exportFilename);
                    string newPath = Path.Combine(dir, CustomFileName + ext);
                    if (File.Exists(newPath)) File.Delete(newPath);
                    File.Move(exportFilename, newPath);
                    exportFilename = newPath;
                }
                Helper.WriteLogMessage("Export filename: " + exportFilename);

                string[] attachments = { exportFilename };
                bool ShowMailItem = true;
                Helper.SendEmail(string.Empty, DefaultEmailAddress, string.Empty, string.Empty, CustomSubjectLine, string.Empty, attachments, ShowMailItem, true);

                // Reached only when every step above succeeded; on failure the finally block still
                // restores the folder and cursor.
                Close();
            }
            catch { throw; }
            finally
            {
                /*Reset the current directory back to the report's folder*/
                if (!string.IsNullOrEmpty(currentWorkingDir))
                {
                    Directory.SetCurrentDirectory(currentWorkingDir);
                    Helper.WriteLogMessage("Reset current folder: ".PadRight(Helper.paddCnt, ' ') + currentWorkingDir);
                }
                Helper.WriteLogMessage("Current folder: ".PadRight(Helper.paddCnt, ' ') + Directory.GetCurrentDirectory());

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
        /// btnClose carries DialogResult.Cancel, so when the form is shown modally that button also
        /// ends the dialog with Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(formEmailLight));
            this.lblAttachAs = new System.Windows.Forms.Label();
            this.cboAttachAs = new System.Windows.Forms.ComboBox();
            this.btnSend = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblAttachAs
            // 
            this.lblAttachAs.AutoSize = true;
            this.lblAttachAs.Location = new System.Drawing.Point(21, 31);
            this.lblAttachAs.Name = "lblAttachAs";
            this.lblAttachAs.Size = new System.Drawing.Size(55, 13);
            this.lblAttachAs.TabIndex = 7;
            this.lblAttachAs.Text = "Attach as:";
            // 
            // cboAttachAs
            // 
            this.cboAttachAs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboAttachAs.FormattingEnabled = true;
            this.cboAttachAs.Location = new System.Drawing.Point(111, 27);
            this.cboAttachAs.Name = "cboAttachAs";
            this.cboAttachAs.Size = new System.Drawing.Size(167, 21);
            this.cboAttachAs.TabIndex = 8;
            // 
            // btnSend
            // 
            this.btnSend.Location = new System.Drawing.Point(122, 63);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(75, 23);
            this.btnSend.TabIndex = 13;
            this.btnSend.Text = "&Send";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClose.Location = new System.Drawing.Point(203, 63);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 14;
            this.btnClose.Text = "C&lose";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // formEmailLight
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(291, 100);
            this.Controls.Add(this.lblAttachAs);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.cboAttachAs);
            this.Controls.Add(this.btnClose);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formEmailLight";
            this.Text = "Email Document";
            this.Load += new System.EventHandler(this.formEmailLight_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion Designer
    }
}
