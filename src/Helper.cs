/*
 * Shared static helpers for a report tool: settings fields, logging, typed reads from XML
 * documents, and the email path. Emailing runs one way. A report is exported to the temp folder by
 * ExportPreviewDocument, or an existing file is copied there. The file list then goes to the
 * nine-argument SendEmail, which writes an XML request file and starts the external email client
 * chosen by getEmailClientName. The XML readers share one pattern: a missing node either throws or
 * yields the caller's default, and found text is trimmed and unwrapped from CDATA before parsing.
 * All state is static, so every caller in the process shares it.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Microsoft.Win32;
using System.Reflection;

namespace DraroVik
{
    internal static class Helper
    {
        #region Members

        /// <summary>
        /// Values start at 1, so NewDocument is 2, PreviewReport 3 and PreviewFromArchive 4. A
        /// default-initialised CallType field holds 0, which matches no member.
        /// </summary>
        internal enum CallType { CreateDocument = 1, NewDocument, PreviewReport, PreviewFromArchive }
        /// <summary>
        /// Extensions for export files. ExportPreviewDocument always builds a name ending in extRpt
        /// and then swaps that ending for one of the other four according to the chosen format.
        /// </summary>
        internal const string extRpt = ".rpt";
        internal const string extPdf = ".pdf";
        internal const string extHtm = ".html";
        internal const string extXls = ".xls";
        internal const string extRtf = ".rtf";

        internal static bool ClientServer = false;
        internal static bool PrintReport = false;
        internal static bool AskForPrinter = false;
        internal static bool PrintCoverSheet = false;
        internal static bool CoUsesEmailClient = false;

        internal static string CompanyId;
        internal static string IniFile;
        internal static string IpAddress;
        internal static string LanguageCode;
        internal static string PortNumber;
        internal static string Server;
        internal static string UserCode;
        internal static string UserLoginCode;
        internal static string WrkFile;
        /// <summary>
        /// Empty means WriteLogMessage writes only to the trace output. Any non-empty value is used
        /// as a file path that log lines are appended to.
        /// </summary>
        internal static string LogFile = string.Empty;

        internal static CallType callType;

        /// <summary>
        /// Width that log labels such as "Saved current folder: " are padded to with PadRight, so
        /// the folder paths after them line up in the log.
        /// </summary>
        internal static readonly int paddCnt = 35;

        //For spooled files, which report name holds subreports
        internal static string[] ReportSubreports = null;

        /// <summary>
        /// Captured when the class is first used. currentDomain_AssemblyResolve has the handler
        /// shape for this domain's AssemblyResolve event.
        /// </summary>
        internal static AppDomain currentDomain = AppDomain.CurrentDomain;

        #endregion Members

        #region Methods

        /// <summary>
        /// Always writes to the trace listeners. When LogFile is set, it also appends a line of the
        /// form "dd/MM/yyyy - HH:mm:ss - message", with trailing whitespace trimmed from the
        /// message. The file is opened and closed on each call. Every exception is swallowed, so
        /// logging never breaks the caller; this includes the one raised by a null message when
        /// file logging is on.
        /// </summary>
        internal static void WriteLogMessage(string LogMessage)
        {
            try
            {
                Trace.WriteLine("LanvaTor -  " + LogMessage);
                if (!string.IsNullOrEmpty(LogFile))
                {
                    // An empty message drops the dash, leaving the timestamp followed by two
                    // spaces.
                    string sMessage = DateTime.Now.ToString("dd/MM/yyyy - HH:mm:ss") + " " +
                    (string.IsNullOrEmpty(LogMessage) ? string.Empty : "-") + " " + LogMessage.TrimEnd();

                    StreamWriter sw = new StreamWriter(Helper.LogFile, true);
                    sw.WriteLine(sMessage);
                    sw.Close();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns StringToTranslate as it is, and StripAmpersand changes nothing, so captions such
        /// as "&amp;Send" keep their ampersand.
        /// </summary>
        internal static string GetTranslation(string StringToTranslate, bool StripAmpersand)
        {
            try
            {
                return StringToTranslate;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Returns the first node matching the XPath in NodePath, or null when none matches and
        /// FailIfNull is false. NodeName appears only in the exception text. On success the query
        /// runs twice.
        /// </summary>
        internal static XmlNode GetXmlNode(XmlDocument xmlDoc, string NodePath, string NodeName, bool FailIfNull)
        {
            try
            {
                if (xmlDoc.SelectSingleNode(NodePath) == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));
                    return null;
                }

                return xmlDoc.SelectSingleNode(NodePath);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Returns the trimmed inner text of the first matching node, with any CDATA wrapper
        /// removed. A missing node gives DefaultValue, or an exception naming NodeName when
        /// FailIfNull is set. A node that is present but empty gives an empty string, not
        /// DefaultValue.
        /// </summary>
        internal static string GetXmlNodeValue(XmlDocument xmlDoc, string NodePath, string NodeName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                XmlNode aNode = xmlDoc.SelectSingleNode(NodePath);

                if (aNode == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));
                }
                return (aNode == null) ? DefaultValue : StripCDATA(aNode.InnerText.Trim());
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Boolean form: a missing node gives DefaultValue and an empty node gives false. Other
        /// text goes to bool.Parse, which accepts "true" or "false" in any case and throws
        /// FormatException for text such as "1" or "yes".
        /// </summary>
        internal static bool GetXmlNodeValue(XmlDocument xmlDoc, string NodePath, string NodeName, bool FailIfNull, bool DefaultValue)
        {
            try
            {
                XmlNode aNode = xmlDoc.SelectSingleNode(NodePath);

                string sValue = string.Empty;
                if (aNode == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));
                }
                else
                {
                    sValue = StripCDATA(aNode.InnerText.Trim());
                }

                return (aNode == null) ? DefaultValue : bool.Parse(string.IsNullOrEmpty(sValue) ? "false" : sValue);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Same rules as the XPath string overload, but for a node the caller has already located,
        /// so a null aNode counts as missing.
        /// </summary>
        internal static string GetXmlNodeValue(XmlNode aNode, string NodeName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                if (aNode == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));
                }

                return (aNode == null) ? DefaultValue : StripCDATA(aNode.InnerText.Trim());
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Node-based boolean read: a null node gives DefaultValue, empty text gives false, and
        /// other text goes through bool.Parse.
        /// </summary>
        internal static bool GetXmlNodeValue(XmlNode aNode, string NodeName, bool FailIfNull, bool DefaultValue)
        {
            try
            {
                string sValue = string.Empty;
                if (aNode == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));
                }
                else
                {
                    sValue = StripCDATA(aNode.InnerText.Trim());
                }

                return (aNode == null) ? DefaultValue : bool.Parse(string.IsNullOrEmpty(sValue) ? "false" : sValue);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Integer read: a null node gives DefaultValue, and empty text gives 0 rather than
        /// DefaultValue. Other text goes through int.Parse, which throws on non-numeric or
        /// out-of-range text. For example, " 42 " is trimmed and returns 42.
        /// </summary>
        internal static int GetXmlNodeValue(XmlNode aNode, string NodeName, bool FailIfNull, int DefaultValue)
        {
            try
            {
                string sValue = string.Empty;
                if (aNode == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", NodeName));
                }
                else
                {
                    sValue = StripCDATA(aNode.InnerText.Trim());
                }

                return (aNode == null) ? DefaultValue : int.Parse(string.IsNullOrEmpty(sValue) ? "0" : sValue);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Looks up the named attribute on aNode and parses its trimmed value. A null node or
        /// absent attribute gives DefaultValue, or an exception when FailIfNull is set. Unlike the
        /// element readers there is no empty-text fallback, so an attribute written as count=''
        /// reaches int.Parse and throws FormatException.
        /// </summary>
        internal static int GetXmlAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, int DefaultValue)
        {
            try
            {
                // aNode is reused to hold the attribute node, so from here on null means either no
                // element or no such attribute.
                aNode = (aNode == null) ? null : aNode.Attributes.GetNamedItem(AttrName);
                if (aNode == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", AttrName));
                }

                return (aNode == null) ? DefaultValue : int.Parse(aNode.Value.Trim());
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// String attribute read. It returns the trimmed value with no CDATA handling, since
        /// attribute values cannot hold CDATA sections.
        /// </summary>
        internal static string GetXmlAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, string DefaultValue)
        {
            try
            {
                aNode = (aNode == null) ? null : aNode.Attributes.GetNamedItem(AttrName);
                if (aNode == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", AttrName));
                }

                return (aNode == null) ? DefaultValue : aNode.Value.Trim();
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Boolean attribute read: an absent attribute gives DefaultValue, an empty value gives
        /// false, and anything else goes through bool.Parse.
        /// </summary>
        internal static bool GetXmlAttrValue(XmlNode aNode, string AttrName, bool FailIfNull, bool DefaultValue)
        {
            try
            {
                string sValue = string.Empty;
                aNode = (aNode == null) ? null : aNode.Attributes.GetNamedItem(AttrName);
                if (aNode == null)
                {
                    if (FailIfNull) throw new Exception(string.Format("Invalid XML document.  '{0}' value is missing.", AttrName));
                }
                else
                {
                    sValue = aNode.Value.Trim();
                }

                return (aNode == null) ? DefaultValue : bool.Parse(string.IsNullOrEmpty(sValue) ? "false" : sValue);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Picks the executable that will receive the email request file, looking only in the
        /// application's startup folder. A UserEmailClient.exe there always wins. Otherwise the
        /// default client is used, switched to its 64 build when the registry key below has a value
        /// whose name starts with "bitness" (any case) and holds "x64". The chosen path is returned
        /// whether or not that file exists.
        /// </summary>
        internal static string getEmailClientName()
        {
            RegistryKey rk = null;
            try
            {
                string emailClient = string.Empty;
                string stPath = Application.StartupPath;

                //Check for any overridden email client first
                emailClient = Path.Combine(stPath, "UserEmailClient.exe");
                if (!File.Exists(emailClient))
                {
                    emailClient = Path.Combine(stPath, "BELMEVELEmailClient.exe");
                    // A missing key returns null, which keeps the default executable.
                    rk = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Office\\14.0\\Outlook");
                    if (rk != null)
                    {
                        foreach (string Key in rk.GetValueNames())
                        {
                            // The length check comes first, so Substring(0, 7) cannot throw on
                            // shorter value names.
                            if (Key.Length >= 7 && string.Compare(Key.Substring(0, 7), "bitness", true) == 0 && string.Compare(rk.GetValue(Key).ToString(), "x64", true) == 0)
                            {
                                emailClient = Path.Combine(stPath, "BELMEVELEmailClient64.exe");
                            }
                        }
                    }
                }
                return emailClient;
            }
            catch (Exception) { throw; }
            finally
            {
                // The registry handle is released on every path, including after an exception.
                if (rk != null) { rk.Close(); rk = null; }
            }
        }

        /// <summary>
        /// Send the email document using BELMEVELEmailClient
        /// </summary>
        /// <param name="msgTo">Email (Recipients)</param>
        /// <param name="msgAttachment">Attachment Name</param>
        /// <param name="msgSubject">Subject of email</param>
        internal static void SendEmail(string msgTo, string msgAttachment, string msgSubject, string CustomFileName)
        {
            // Copies the attachment into the temp folder first, so the client works on its own
            // copy. The copy keeps the original name, or with CustomFileName it takes that name
            // cleaned by GetValidFileName plus the original extension. For example, "Q1/Report"
            // with "a.pdf" gives "Q1_Report.pdf". An existing temp file of that name is
            // overwritten, and the request goes out with Show set to False.
            try
            {
                string exportFilename = string.Empty;
                if (string.IsNullOrEmpty(CustomFileName))
                {
                    exportFilename = Path.Combine(Path.GetTempPath(), Path.GetFileName(msgAttachment));
                }
                else
                {
                    CustomFileName = GetValidFileName(CustomFileName);
                    exportFilename = Path.Combine(Path.GetTempPath(), CustomFileName + Path.GetExtension(msgAttachment));
                }
                File.Copy(msgAttachment, exportFilename, true);

                string[] attachments = { exportFilename };
                SendEmail(string.Empty, msgTo, string.Empty, string.Empty, msgSubject, string.Empty, attachments, false, false);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Send the email document using the Email Client
        /// </summary>
        internal static void SendEmail(ReportDocument EmailDoc, string EmailTo, string DocumentType, string DocumentKey, string CustomFile, string CustomSubject)
        {
            // Exports EmailDoc as PDF (index 1 in ExportPreviewDocument) and, if CustomFile is
            // given, renames it to that name cleaned of invalid characters. Any file already at
            // the new name is replaced. Only the name part changes, so the file stays in the temp
            // folder. The request is then sent with Show set to True.
            try
            {
                string exportFilename = ExportPreviewDocument(DocumentKey, DocumentType, 1, EmailDoc);
                if (!string.IsNullOrEmpty(CustomFile))
                {
                    CustomFile = GetValidFileName(CustomFile);
                    string dir = Path.GetDirectoryName(exportFilename);
                    string ext = Path.GetExtension(exportFilename);
                    string newPath = Path.Combine(dir, CustomFile + ext);
                    if (File.Exists(newPath)) File.Delete(newPath);
                    File.Move(exportFilename, newPath);
                    exportFilename = newPath;
                }
                Helper.WriteLogMessage("Export filename: " + exportFilename);

                string[] attachments = { exportFilename };
                bool ShowMailItem = true;

                // The local ShowMailItem goes into the attachByVal parameter; the trailing true is
                // what sets the Show attribute.
                SendEmail(string.Empty, EmailTo, string.Empty, string.Empty, CustomSubject, string.Empty, attachments, ShowMailItem, true);
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Send the email document using BELMEVELEmailClient
        /// </summary>
        /// <param name="msgFrom">From Email Address (empty string for SMTP Address set in the config file)</param>
        /// <param name="msgTo">Email (Recipients)</param>
        internal static void SendEmail(string msgFrom, string msgTo, string msgCC, string msgBcc, string msgSubject, string msgBody,
                                       string[] msgAttachments, bool attachByVal, bool ShowMailItem)
        {
            // Builds an XML request describing one email, writes it to a uniquely named temp file,
            // and starts the external client with that file's quoted path as its only argument.
            // The method returns as soon as the process starts; it neither waits for the client
            // nor learns whether the mail was sent. msgTo and msgCC must be non-null, since
            // EndsWith is called on them.
            string CurrentWorkingDir = string.Empty;
            StringBuilder sb = null;

            try
            {
                Helper.WriteLogMessage("DraroVik.Helper.SendMail");
                string Emails = string.Empty;

                if (msgTo.EndsWith(";"))
                {
                    Emails = msgTo.Substring(0, msgTo.LastIndexOf(';'));
                }
                else
                {
                    Emails = msgTo;
                }

                string CCs = string.Empty;
                if (msgCC.EndsWith(";"))
                {
                    CCs = msgCC.Substring(0, msgCC.LastIndexOf(';'));
                }
                else
                {
                    CCs = msgCC;
                }

                sb = new StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"Windows-1252\"?>");
                // Concatenating a bool produces "True" or "False" for the Show attribute.
                sb.Append("<OutLook><EmailItems><EmailItem Show='" + ShowMailItem + "'>");
                //add email address nodes
                sb.Append("<To><![CDATA[" + Emails + "]]></To>");
                //add cc address nodes
                sb.Append("<CC><![CDATA[" + CCs + "]]></CC>");
                //add bcc address nodes
                sb.Append("<Bcc />");
                //add subject & body
                sb.Append("<Subject><![CDATA[" + msgSubject + "]]></Subject>");
                // Values go in CDATA sections, so characters such as & and < need no escaping. A
                // value containing "]]>" would end its section early and make LoadXml below throw.
                sb.Append("<Body><![CDATA[" + msgBody + "]]></Body>");
                //add attachments
                sb.Append("<Attachments>");
                // A null msgAttachments array throws here; an empty array yields an empty
                // Attachments element.
                foreach (string attachment in msgAttachments)
                {
                    sb.Append("<Attachment><![CDATA[" + attachment + "]]></Attachment>");
                }

                sb.Append("</Attachments>");
                sb.Append("</EmailItem></EmailItems></OutLook>");

                //Save the current directory
                CurrentWorkingDir = Directory.GetCurrentDirectory();
            }
            catch (Exception) { throw; }

            // This block runs only after the XML text was built, because the first block rethrows
            // before reaching it.
            try
            {
                //Load and save an XML doc so we'll be sure it's valid before passing it to the email client
                XmlDocument xmlDoc = new XmlDocument();
                // Parsing the built text catches malformed XML here, before any file is written or
                // any process is started.
                xmlDoc.LoadXml(sb.ToString());
                // The GUID in "N" format (32 hex digits) keeps separate requests from sharing a
                // file. The file is left in place, because the client reads it after this method
                // returns.
                string EmailFile = Path.Combine(Path.GetTempPath(), "Email_" + Guid.NewGuid().ToString("N") + ".xml");
                xmlDoc.Save(EmailFile);

                // Quotes around the path keep a temp folder that contains spaces as a single
                // argument.
                ProcessStartInfo processInfo = new ProcessStartInfo(getEmailClientName(), '\"' + EmailFile + "\"");
                Process.Start(processInfo);
            }
            catch { throw; }
            finally
            {
                //Reset the current directory back to the report's folder
                Directory.SetCurrentDirectory(CurrentWorkingDir);
                CurrentWorkingDir = null;
            }
        }

        /// <summary>
        /// Shorthand that always exports from emailDoc rather than copying an existing file.
        /// </summary>
        internal static string ExportPreviewDocument(string DocumentKey, string DocumentType, int SelectedIndex, ReportDocument emailDoc)
        {
            try
            {
                return ExportPreviewDocument(false, DocumentKey, DocumentType, string.Empty, SelectedIndex, emailDoc);
            }
            catch { throw; }
        }


        /// <summary>
        /// Produces the attachment file in the temp folder and returns its full path. With
        /// EmailingPDF, the file at emailDocFile is copied under a cleaned version of its own name,
        /// overwriting, and the other arguments are not used. Otherwise emailDoc is exported in the
        /// format picked by SelectedIndex, in the same order as the attach-as list in
        /// formEmailLight.
        /// </summary>
        internal static string ExportPreviewDocument(bool EmailingPDF, string DocumentKey, string DocumentType, string emailDocFile, int SelectedIndex, ReportDocument emailDoc)
        {

            try
            {
                string exportFilename = string.Empty;
                if (EmailingPDF)
                {
                    exportFilename = Path.Combine(Path.GetTempPath(), GetValidFileName(Path.GetFileName(emailDocFile)));
                    File.Copy(emailDocFile, exportFilename, true);
                }
                else
                {
                    string CustomFileName = string.Empty;
                    if (string.IsNullOrEmpty(DocumentKey))
                    {
                        // "/" becomes a space before cleaning, so "Sales/Order" with key "1001"
                        // gives "Sales Order_1001.rpt" rather than an underscore in that spot.
                        CustomFileName = DocumentType.Replace('/', ' ') + Helper.extRpt;
                    }
                    else
                    {
                        CustomFileName = DocumentType.Replace('/', ' ') + "_" + DocumentKey + Helper.extRpt;
                    }
                    CustomFileName = GetValidFileName(CustomFileName);
                    exportFilename = Path.Combine(Path.GetTempPath(), CustomFileName);

                    CrystalDecisions.Shared.ExportFormatType exportfiletype = ExportFormatType.CrystalReport;

                    // Any index outside 0 to 4, including -1 for no selection, keeps the .rpt name
                    // and the CrystalReport format set above.
                    switch (SelectedIndex) //cboAttachAs
                    {
                        case 0:
                            exportfiletype = ExportFormatType.CrystalReport;
                            break;
                        case 1:
                            // Turns "Sales Order_1001.rpt" into "Sales Order_1001.pdf"; each case
                            // below swaps the extension the same way.
                            exportFilename = exportFilename.Replace(Helper.extRpt, Helper.extPdf);
                            exportfiletype = ExportFormatType.PortableDocFormat;
                            break;
                        case 2:
                            exportFilename = exportFilename.Replace(Helper.extRpt, Helper.extHtm);
                            exportfiletype = ExportFormatType.HTML32;
                            break;
                        case 3:
                            exportFilename = exportFilename.Replace(Helper.extRpt, Helper.extXls);
                            exportfiletype = ExportFormatType.Excel;
                            break;
                        case 4:
                            exportFilename = exportFilename.Replace(Helper.extRpt, Helper.extRtf);
                            exportfiletype = ExportFormatType.RichText;
                            break;
                    }

                    // An earlier export with the same name, such as the same document sent twice,
                    // is deleted before the new export is written.
                    if (File.Exists(exportFilename)) File.Delete(exportFilename);
                    emailDoc.ExportToDisk(exportfiletype, exportFilename);
                    WriteLogMessage("Exported document");

                    // Only the PDF choice gets this extra step, applied by path to the exported
                    // file after ExportToDisk returns.
                    if (SelectedIndex == 1) //Encrypt PDF file
                    {
                        PdfEncrypt.EncryptPDFDocument(exportFilename);
                    }
                }

                return exportFilename;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Handler shaped for AppDomain.AssemblyResolve. When a requested name contains
        /// SYSPROMA_SRS in any case, it loads SYSPROMA_SRS.dll from the ManagedAssemblies folder
        /// under the startup path, if that file exists. Any other name, a missing file or any
        /// exception yields null, which tells the runtime this handler could not resolve the
        /// assembly.
        /// </summary>
        internal static Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly returnedAssembly = null;

            try
            {
                string BELMEVEL8StartPath = Application.StartupPath;
                string BELMEVEL8SrsAssemblyPath = Application.StartupPath + @"\ManagedAssemblies\";

                if (!string.IsNullOrEmpty(BELMEVEL8StartPath) &&
                    args.Name.ToUpper().Contains(@"SYSPROMA_SRS"))
                {
                    string path = BELMEVEL8SrsAssemblyPath + @"SYSPROMA_SRS.dll";
                    if (System.IO.File.Exists(path))
                        returnedAssembly = System.Reflection.Assembly.LoadFrom(path);
                }
                return returnedAssembly;
            }
            catch (Exception) { }
            return returnedAssembly;
        }

        #endregion Methods

        #region Private Methods

        /// <summary>
        /// Removes a CDATA wrapper by position: nine characters for "&lt;![CDATA[" and three for
        /// "]]&gt;". So "&lt;![CDATA[abc]]&gt;" (15 characters) gives Substring(9, 3) = "abc". The
        /// end is not checked, and a value of 9 to 11 characters starting with the marker throws
        /// ArgumentOutOfRangeException. Text without the leading marker is returned unchanged.
        /// </summary>
        private static string StripCDATA(string sValue)
        {
            try
            {
                return (sValue.StartsWith(@"<![CDATA[")) ? sValue.Substring(9, sValue.Length - 12) : sValue;
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Replaces each character reported by Path.GetInvalidFileNameChars with "_", so path
        /// separators and characters such as ":" or "?" cannot survive. For example, "Q1/Q2:Total"
        /// becomes "Q1_Q2_Total". Characters allowed in names, including ".", are kept.
        /// </summary>
        private static string GetValidFileName(string CustomFileName)
        {
            string ValidFileName = CustomFileName;
            try
            {
                string invalid = new string(Path.GetInvalidFileNameChars());
                foreach (char c in invalid)
                {
                    ValidFileName = ValidFileName.Replace(c.ToString(), "_");
                }
            }
            catch { throw; }
            return ValidFileName;
        }

        #endregion Private Methods
    }
}
