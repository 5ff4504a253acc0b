/*
 * Provides a Windows Forms user control that builds a document from a Crystal Reports template and
 * XML data, then prints, emails, faxes or previews it, and that also shows archived RPT or PDF
 * files. A typical call saves the working directory and checks the runtimes once. It then parses
 * an XML instruction file into fields and deletes that file, builds or loads a report and acts on
 * it. Finally it restores the directory and closes the working document. The viewer holds a second
 * report document of its own, so later print and email calls reach what is on screen. With the SQL
 * driver on, the data goes into tables named by a per-call GUID.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;

#region Crystal namespaces

using CrystalDecisions;
using CrystalDecisions.Shared;
using CrystalDecisions.ReportAppServer;
using CrystalDecisions.CrystalReports;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;

#endregion

using TORRANEX_SRS;

namespace DraroVik
{
    /// <summary>
    /// Public methods take two strings and return a string, and most of them catch failures and
    /// return text beginning "Exception: " instead of throwing. LoadEnv prepares the engine.
    /// CreateDocument, PreviewReport and PreviewFromArchive fill the viewer, and print and email
    /// then act on the viewer's document. CleanupArchive, DeleteTempFolder, UnLoadSrsControl and
    /// UserControlDestroyed tidy up. State passes between these calls only through the fields
    /// below, so each call's result depends on what earlier calls left behind.
    /// </summary>
    public class PreviewControl : UserControl
    {
        #region Variables

        #region Private

        /// <summary>
        /// Used by print() when the preview has no printer list. The values come from the XML of
        /// CreateDocument and archive calls, or from the print dialog, which raises a copy count of
        /// zero or less to 1. They persist between calls, so a printer chosen once in the dialog is
        /// reused later without a prompt.
        /// </summary>
        short DefaultCopies = 1;
        bool DefaultCollate = true;

        /// <summary>
        /// Archive folder and file name, read by ParseXml only for archive calls.
        /// PreviewFromArchive joins them with a .rpt or .pdf extension into the two path fields.
        /// email() treats a non-empty ArchiveFile as proof that the shown document came from the
        /// archive.
        /// </summary>
        string ArchiveFolder = string.Empty;
        string ArchiveFile = string.Empty;
        string ArchiveRPTFileName = string.Empty;
        string ArchivePDFFileName = string.Empty;

        /// <summary>
        /// DocumentType and DocumentKey make the default working-copy name in CreateDocumentFile;
        /// for example "INV" and "000123" give "INV_000123.rpt". TempFolder is the folder named in
        /// the XML. SchemaFile, XmlFile and TemplateFile are joined to it, and DeleteTempFolder
        /// removes it.
        /// </summary>
        string DocumentType = string.Empty;
        string DocumentName = string.Empty;
        string DocumentKey = string.Empty;
        string TempFolder = string.Empty;
        string ReportFile = string.Empty;
        string TemplateFile = string.Empty;
        string SchemaFile = string.Empty;
        string XmlFile = string.Empty;
        string SqlUser = string.Empty;
        string SqlPassword = string.Empty;
        /// <summary>
        /// Full path of the working copy of the template. CreateDocumentFile copies the template
        /// here and loads it, ExportDocumentToPdf builds the PDF name from it, and CreateDocument
        /// loads it into the viewer when previewing. NewDocument stores the path of the saved blank
        /// report here.
        /// </summary>
        string ClientTemplate = string.Empty;
        /// <summary>
        /// An empty value makes print() open the print dialog when the preview printer list is
        /// empty. The dialog's choice is then stored here, so the next print call goes straight to
        /// that printer.
        /// </summary>
        string DefaultPrinterName = string.Empty;
        string EmailAddress = string.Empty;
        string EmailSubject = string.Empty;
        /// <summary>
        /// Program started by EmailDocument when EmailUsingOther is set. It receives, as its only
        /// argument, the path of a temporary XML file that names the address, subject and PDF
        /// attachment.
        /// </summary>
        string OtherApplication = string.Empty;
        string FaxContact = string.Empty;
        string FaxNumber = string.Empty;

        string DefaultEmailAddress = string.Empty;
        /// <summary>
        /// Custom subject and file name from ProcessOptions. A non-empty PrintFileString replaces
        /// the DocumentType_DocumentKey working-copy name, and both strings are passed on to the
        /// email forms and to Helper.SendEmail.
        /// </summary>
        string SubjectString = string.Empty;
        string PrintFileString = string.Empty;

        /// <summary>
        /// SQL driver settings, read from SRSOptimization only when UseSqlDriver is set.
        /// DatabaseName is derived from SRSDatabaseName by removing "_SRS", so "Data_SRS" becomes
        /// "Data". CreateDocumentFile overwrites ConnectionString with the result of the server
        /// check and does not use the parsed value.
        /// </summary>
        string SQLServerName = string.Empty;
        string DatabaseName = string.Empty;
        string SRSDatabaseName = string.Empty;
        string ConnectionString = string.Empty;
        string SQLDSNName = string.Empty;
        string SQLUserName = string.Empty;
        string SQLPassword = string.Empty;
        /// <summary>
        /// XML text holding a TableJoins element. CreateDocumentFile gives that element to the ODBC
        /// setup as the table links, and an empty string skips that step.
        /// </summary>
        string TableJoins = string.Empty;
        /// <summary>
        /// GUID that names the SQL tables for one CreateDocument call. DeleteSQlTables drops the
        /// tables of whatever value is held at that moment, so CreateDocument drops the previous
        /// call's tables before it makes a new GUID.
        /// </summary>
        string DocumentGuidName = string.Empty;

        /// <summary>
        /// Printers is rebuilt as a new list on every ParseXml from ProcessOptions/Printers.
        /// PreviewPrinters is the copy taken when a report is shown, and print() prints to each of
        /// its entries whenever it is not empty.
        /// </summary>
        List<sPrinter> Printers;
        List<sPrinter> PreviewPrinters;
        
        /// <summary>
        /// _ReportDocument is the working document that is created, filled and exported during a
        /// call, then closed in the finally blocks. _PreviewReportDocument is loaded from a file
        /// for the viewer and stays open until another file replaces it or the control is unloaded,
        /// so the viewer keeps its content after the call returns.
        /// </summary>
        private ReportDocument _ReportDocument;
        private ReportDocument _PreviewReportDocument;

        /// <summary>
        /// Process options, read only by CreateDocument calls. Other call types leave them at the
        /// values from the last CreateDocument. PreviewOnly hides the viewer's export button.
        /// </summary>
        private bool ProcessPrint;
        private bool ProcessPreview;
        private bool ProcessEmail;
        private bool ProcessFax;
        private bool EmailUsingCrystal;
        private bool EmailUsingOther;
        private bool PreviewOnly;

        /// <summary>
        /// Cache for CheckRuntime. The check runs once per instance, and RunTimeValid is true only
        /// when both the Crystal engine assembly and one of the Java registry keys were found.
        /// </summary>
        private bool RunTimeCheckDone;
        private bool RunTimeValid;
        private bool CR2008Valid;
        private bool JavaValid;

        /// <summary>
        /// Type 1 shows an archived RPT, 2 an archived PDF and 3 both on tab pages; any other value
        /// makes PreviewFromArchive fail. The Allow flags come from the archive XML, and
        /// InitializeArchiveFields resets them to false for non-archive calls.
        /// </summary>
        private int ArchiveType;
        private bool AllowPrint;
        private bool AllowEmail;
        private bool AllowExport;
        private bool AllowPreviewPDF;
        private bool AllowChangeAttachType;

        /// <summary>
        /// Working directory saved by StoreCurrentLocation at the start of a call and put back by
        /// RestoreCurrentLocation in its finally block.
        /// </summary>
        private string CurrentPath;

        /// <summary>
        /// This will be set to TRUE if the control is being used for reporting
        /// </summary>
        /// v6.11 - 11.03.2008
        private bool UseSQLDriver;
        /// <summary>
        /// This will be set to TRUE if the report is being run and it was 
        /// saved using the SQL drivers
        /// </summary>
        /// v6.11 - 11.03.2008
        private bool ReportSavedForSql;
        /// <summary>
        /// The SQL connection method
        /// </summary>
        /// v6.11 - 11.16.2008
        private Int32 SQLConnectionMethod;
        /// <summary>
        /// If the value is 2, windows authentication will be used, else sql authentication will be used
        /// </summary>
        /// v6.11 - 11.16.2008
        private Int32 SQLAuthenticationMethod;
        /// <summary>
        /// Contains the report paper size
        /// </summary>
        private Int32 ReportPaperSize;
        /// <summary>
        /// The size of the XML data file - set when the data file is created 
        /// </summary>
        /// v6.11 - 12.04.2009
        private Double XmlFileSize;
        /// <summary>
        /// If this is TRUE, the windows authentication method will be used to connect to SQL Server, otherwise
        /// the sql authentication method will be used
        /// </summary>
        /// v6.11 - 11.16.2008
        private Boolean SQLWindowIntergratedSecurity;
        /// <summary>
        /// Will be set to TRUE when the SQL tables have been created
        /// </summary>
        /// v7.00 - 05.03.2009
        private Boolean SqlTablesCreated;

        // v7.0.0.6 - 07.23.2009
        private XmlDocument XmlCOMPRF;

        /// <summary>
        /// Used to record performance times
        /// </summary>
        Stopwatch watch = new Stopwatch();
        

        #endregion

        private IContainer components;
        /// <summary>
        /// Viewer for generated and archived reports. Depending on the call it is moved between
        /// this control and the RPT tab page, and its ReportSource is the document that print() and
        /// email() act on.
        /// </summary>
        private CrystalDecisions.Windows.Forms.CrystalReportViewer crvPreview;
        private TabControl tabPreview;
        /// <summary>
        /// Tab pages used only for archive type 3, with the PDF browser placed on tpPDF and the
        /// report viewer on tpRPT.
        /// </summary>
        private TabPage tpPDF;
        private TabPage tpRPT;
        /// <summary>
        /// Browser that displays an archived PDF by navigating to its file path.
        /// </summary>
        private WebBrowser webPreview;
        private CrystalDecisions.Windows.Forms.CrystalReportViewer crvHidden;
        
        #endregion

        #region Constructor and Deconstructor

        /// <summary>
        /// Designer setup runs first, then the shared assembly-resolve handler is attached.
        /// Removing the handler before adding it keeps a single subscription even when several
        /// controls are created, because removing a handler that was never added does nothing.
        /// </summary>
        public PreviewControl()
        {
            InitializeComponent();

            // Set handler for resolving diagnostic dll's
            Helper.currentDomain.AssemblyResolve -= new ResolveEventHandler(Helper.currentDomain_AssemblyResolve);
            Helper.currentDomain.AssemblyResolve += new ResolveEventHandler(Helper.currentDomain_AssemblyResolve);	
        }

        /// <summary>
        /// Runs the same teardown as UserControlDestroyed when the object is collected: both report
        /// documents are closed and the SQL tables of the last GUID are dropped.
        /// </summary>
        ~PreviewControl()
        {
            UserControlDestroyed("", "");
        }

        #endregion

        #region Public SAAPI Interface methods

        /// <summary>
        /// Creates, and saves or prints a report document
        /// </summary>
        /// <param name="XmlInput">Xml input file name</param>
        /// <param name="Parameters">SQL user name and password</param>
        /// <returns>Error message if error occured</returns>
        public string CreateDocument(string XmlInput, string Parameters)
        {
            // Result returned to the caller. It stays empty when nothing is exported, or holds the
            // PDF path from emailing or faxing. When both are on, the fax result overwrites the
            // email result.
            string ReturnVal = string.Empty;

            try
            {
                // Hide the insignia
                crvPreview.ShowLogo = false;
                // The print button stays off unless the parsed XML asks for report printing, and
                // the export button stays on unless it asks for preview only. Both checks run
                // after ParseXml.
                crvPreview.ShowPrintButton = false;
                crvPreview.ShowExportButton = true;

                // Saved before anything else, so that the finally block can put the working
                // directory back whatever the call changes.
                StoreCurrentLocation();

                // Get the runtime status once
                CheckRuntime();

                // Must be set before ParseXml, which reads the call type to choose which parts of
                // the XML to parse. Only CreateDocument reads the process options, credentials,
                // encryption and SQL settings.
                Helper.callType = Helper.CallType.CreateDocument;

                // Parse the XML input to get the options
                ParseXml(XmlInput);

                // Check if ShowPrint button should be set
                if (Helper.PrintReport) { crvPreview.ShowPrintButton = true; }
                // check if ShowExport should be set
                if (PreviewOnly) { crvPreview.ShowExportButton = false; }

                Helper.WriteLogMessage("DraroVik.PreviewControl.CreateDocument");

                // Parse the SAAPI options to get the options
                ParseParameters(Parameters);

                // Show the correct control
                if (this.Controls.Contains(crvPreview) == false) { this.Controls.Add(crvPreview); }
                // An earlier archive preview may have moved the viewer onto the RPT tab page, and
                // adding it to this control moves it back. The tab control and browser are then
                // hidden.
                crvPreview.Visible = true;
                tabPreview.Visible = webPreview.Visible = false;

                // Clears the archive fields so that email() later treats the shown document as
                // generated rather than archived.
                InitializeArchiveFields();

                // Delete the SQL tables just in case
                DeleteSQlTables();
                // The drop just above runs after ParseXml, so it uses this call's SQL settings but
                // the previous call's GUID, removing tables left from it. A fresh GUID then names
                // this call's tables. With preview on, the viewer is cleared and the preview
                // printer list is taken from this call's printers before CreateDocumentFile builds
                // the working copy and attaches its data.
                DocumentGuidName = System.Guid.NewGuid().ToString();

                // Show the report if preview is set to yes
                if (ProcessPreview) { ShowReportInPreview(string.Empty); }

                // Create the document file
                CreateDocumentFile();

                // Print the document if Print processing is set to yes
                if (ProcessPrint)
                {
                    // printing a report...

                    if (Helper.PrintReport)
                    {
                        // Report printing with AskForPrinter opens a print dialog; cancelling
                        // skips printing, and the call goes on to email, fax and preview. Without
                        // AskForPrinter, and for every non-report document, each printer in the
                        // parsed list is used in document order.
                        Helper.WriteLogMessage("Printing Report");

                        // SRS.exe. accepts the Ask for printer from the mailing datagrid popup menu
                        // so the user will get a dialog box to choose where to print to
                        if (Helper.AskForPrinter)
                        {
                            Helper.WriteLogMessage("Prompting for printer");
                            PrintDialog prnDialog = new PrintDialog();
                            // The extended dialog style is requested here; the chosen printer,
                            // copy count and collation are read back from its PrinterSettings.
                            prnDialog.UseEXDialog = true;      //  Activates the new print dialog style of Windows 2K and XP   

                            // cancel returns error message
                            if (prnDialog.ShowDialog() != DialogResult.Cancel)
                            {
                                DefaultPrinterName = prnDialog.PrinterSettings.PrinterName;
                                DefaultCopies = prnDialog.PrinterSettings.Copies;
                                // A copy count of zero or less from the dialog is raised to 1
                                // before printing.
                                if (DefaultCopies <= 0) { DefaultCopies = 1; }
                                DefaultCollate = prnDialog.PrinterSettings.Collate;
                                PrintDocument(DefaultPrinterName, DefaultCopies, DefaultCollate);
                            }
                        }
                        else
                        {
                            // processes in order of COMPRF
                            // print using information from printers collection
                            PrintDocument();
                        }
                    }
                    else
                    {
                        // not printing a report so print normally...

                        Helper.WriteLogMessage("Printing Document");

                        // The list parsed from ProcessOptions/Printers drives printing. An empty
                        // list prints nothing, and no error is reported.
                        PrintDocument();    // uses values from XML populated Printers collection
                    }
                }

                // Email the document if it is set to yes
                if (ProcessEmail) { ReturnVal = EmailDocument(); }

                // Fax the document if it is set to yes
                if (ProcessFax)
                {
                    Helper.WriteLogMessage("Faxing document");
                    // Faxing only exports the working document to PDF and returns the path; no fax
                    // is sent here. The PDF is encrypted only when email is also on.
                    ReturnVal = ExportDocumentToPdf();
                }
                
                // Show the document if it is set to yes
                if (ProcessPreview)
                {
                    Helper.WriteLogMessage("Previewing document");
                    // Loads the Crystal-format file that CreateDocumentFile saved over the working
                    // copy into the separate preview document. The finally block below does not
                    // close that document.
                    ShowReportInPreview(ClientTemplate);
                }

                Helper.WriteLogMessage("Leaving CreateDocument");
                Helper.WriteLogMessage("ReturnVal = " + ReturnVal);

                return ReturnVal;

            }
            catch (System.Exception ex)
            {
                Helper.WriteLogMessage("Exception:".PadRight(Helper.paddCnt, ' ') + ex.Message);
                return "Exception: " + ex.Message;
            }
            finally
            {
                // Cleanup always runs. The working document is closed even after a preview,
                // because the viewer holds its own document. The SQL tables are dropped only when
                // nothing is previewed; otherwise they remain until the next CreateDocument,
                // UnLoadSrsControl or UserControlDestroyed.
                RestoreCurrentLocation();
                CloseReportDocument();
                if (ProcessPreview == false) { DeleteSQlTables(); }
                GC.Collect();
            }
        }
        /// <summary>
        /// Creates a new Crystal report
        /// </summary>
        /// <param name="XmlInput">XML input file name</param>
        /// <param name="Parameters">SQL user name and password</param>
        /// <returns>Returns the name of the new Crystal file</returns>
        public string NewDocument(string XmlInput, string Parameters)
        {
            // On success this holds the full path of the saved blank report; failures return text
            // beginning "Exception: ".
            string ReturnVal = string.Empty;

            ISCDReportClientDocument clientDoc = null;

            try
            {
                StoreCurrentLocation();

                // Get the runtime status once
                CheckRuntime();

                // With this call type, ParseXml reads only the document type, folder, schema file
                // and XML file names. Print, email and SQL options are not parsed, and
                // UseSQLDriver stays false after the parse resets it.
                Helper.callType = Helper.CallType.NewDocument;

                // Parse the XML input to get the options
                ParseXml(XmlInput);

                Helper.WriteLogMessage("DraroVik.PreviewControl.NewDocument");

                // Archive fields are cleared, as in CreateDocument, so that a later email() does
                // not take the archive path.
                InitializeArchiveFields();

                // Type.Missing stands for the optional argument of AddTable below.
                object optionalParameter = System.Type.Missing;

                // The key "new" marks a blank document. The name comes from the document type:
                // "Sales Order/Invoice" becomes "Sales Order_Invoice_new.rpt" and then
                // "sales_order_invoice_new.rpt". The file is saved in the schema file's folder.
                DocumentKey = "new";
                string FileName = DocumentType.Replace('/', '_') + "_new.rpt";
                FileName = FileName.Replace(' ', '_').ToLower();
                ClientTemplate = Path.Combine(Path.GetDirectoryName(SchemaFile), FileName);

                Helper.WriteLogMessage("New Document file name: " + FileName);
                Helper.WriteLogMessage("Full file name: " + ClientTemplate);

                // A fresh engine document supplies the client document used to build the report
                // from nothing. New() runs before any table is added, and AutoClose is set on the
                // client document.
                CreateReportDocument();
                clientDoc = _ReportDocument.ReportClientDocument;

                // Create the new document
                clientDoc.New();
                clientDoc.AutoClose = true;

                Helper.WriteLogMessage("Created new document");

                // Set the logon properties
                PropertyBag logonProperties = new PropertyBagClass();
                // The XML driver finds its data through these two properties, which point at the
                // XML and schema files in the temp folder.
                logonProperties.Add("Local XML File", XmlFile);
                logonProperties.Add("Local Schema File", SchemaFile);

                Helper.WriteLogMessage("Added the logon information");

                // Set the logon attributes
                PropertyBag attributes = new PropertyBagClass();
                // Attributes for the XML and Web Services driver. QE_LogonProperties nests the bag
                // built above, and QE_ServerDescription joins the two bare file names, for example
                // "data.xml schema.xsd". The database name stays empty, and QE_SQLDB and SSO are
                // off.
                attributes.Add("Database DLL", "crdb_xml.dll");
                attributes.Add("QE_DatabaseName", string.Empty);
                attributes.Add("QE_DatabaseType", "XML and Web Services");
                attributes.Add("QE_LogonProperties", logonProperties);
                attributes.Add("QE_ServerDescription", Path.GetFileName(XmlFile) + " " + Path.GetFileName(SchemaFile));
                attributes.Add("QE_SQLDB", false);
                attributes.Add("SSO Enabled", false);

                Helper.WriteLogMessage("Added the logon attributes");

                // Set the connection information
                ConnectionInfoClass connectionInfo = new ConnectionInfoClass();
                connectionInfo.Attributes = attributes;
                // The CRQE kind makes the engine connect through the attribute bag above.
                connectionInfo.Kind = CrConnectionInfoKindEnum.crConnectionInfoKindCRQE;

                // Add the data source table
                CrystalDecisions.ReportAppServer.DataDefModel.Table table = new CrystalDecisions.ReportAppServer.DataDefModel.TableClass();
                // A single table called Documents is added with this connection, and its name,
                // qualified name and alias are identical.
                table.Name = "Documents";
                table.QualifiedName = "Documents";
                table.Alias = "Documents";
                table.ConnectionInfo = connectionInfo;
                clientDoc.DatabaseController.AddTable(table, optionalParameter);

                Helper.WriteLogMessage("Added the data source table");

                // Save the new report
                _ReportDocument.SaveAs(ClientTemplate);
                // The report was saved to ClientTemplate just before the client document is
                // closed. The finally block still closes and disposes the wrapper.
                clientDoc.Close();
                Helper.WriteLogMessage("Saved and closed the new report");

                // Cleanup files
                System.IO.File.Delete(SchemaFile);
                // The schema and XML input files are removed once the report is saved, so a repeat
                // call with the same input needs new files.
                System.IO.File.Delete(XmlFile);
                Helper.WriteLogMessage("Removed the schema and xml files");

                // Return the result
                ReturnVal = ClientTemplate;
                Helper.WriteLogMessage("Returning new document name: " + ClientTemplate);

                return ReturnVal;

            }
            catch (System.Exception ex)
            {
                Helper.WriteLogMessage("Exception:".PadRight(Helper.paddCnt, ' ') + ex.Message);
                return "Exception: " + ex.Message;
            }
            finally
            {
                RestoreCurrentLocation();
                CloseReportDocument();
                GC.Collect();
            }
        }

        /// <summary>
        /// Allows for the previewing of an external report (outside of BELMEVEL)
        /// </summary>
        /// <param name="ReportPath">Report file to preview</param>
        /// <returns>Returns an error message if there is an error</returns>
        public string PreviewReport(string ReportPath, string Parameters)
        {
            // Returns an empty string when the report is shown, or text beginning "Exception: "
            // when, for example, the file does not exist. Failures here are not written to the
            // log.
            string ReturnVal = string.Empty;

            try
            {
                // Show the correct control
                if (this.Controls.Contains(crvPreview) == false) { this.Controls.Add(crvPreview); }
                crvPreview.Visible = true;
                tabPreview.Visible = webPreview.Visible = false;


                // Hide the insignia and ensure that the group tree button is shown
                crvPreview.ShowLogo = false;

                // No XML is parsed, so the printer list left by the last parse is still copied
                // into the preview list when the report is shown.
                CheckRuntime();
                InitializeArchiveFields();
                StoreCurrentLocation();

                // The file's existence is checked before anything is loaded, so a missing file
                // leaves the viewer as it was.
                if (File.Exists(ReportPath) == false)
                {
                    throw new System.Exception(string.Format("The file '{0}' does not exist", ReportPath));
                }

                // Ensure that we can see the group tree button
                crvPreview.ShowGroupTreeButton = true;

                Helper.WriteLogMessage("Previewing report");

                // Loads the file into the preview document and shows it; the working document is
                // not touched.
                ShowReportInPreview(ReportPath);

                return ReturnVal;
            }
            catch (System.Exception ex)
            {
                return "Exception: " + ex.Message;
            }
            finally
            {
                RestoreCurrentLocation();
            }
        }

        /// <summary>
        /// Prints the currently previewed document
        /// </summary>
        /// <returns>Returns an error string if an error occurs</returns>
        public string print(string Param1, string Param2)
        {
             string ReturnVal = string.Empty;

            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.print");
            
                StoreCurrentLocation();

                // Prints whatever the viewer currently shows. The cast needs the source to be a
                // ReportDocument, which is what ShowReportInPreview assigns.
                CrystalDecisions.CrystalReports.Engine.ReportDocument printDocument = (CrystalDecisions.CrystalReports.Engine.ReportDocument)crvPreview.ReportSource;

                int PrinterCount = 0;
                if (PreviewPrinters != null)
                {
                    PrinterCount = PreviewPrinters.Count;
                }

                // The preview printer list takes priority when it has entries. Otherwise the
                // default printer is used, and an empty default opens the print dialog. Cancelling
                // that dialog returns an empty string with nothing printed.
                if (PrinterCount > 0)
                {
                    PrintDocument(printDocument, PreviewPrinters);
                }
                else
                {
                    // No printer - thus prompt
                    if (string.IsNullOrEmpty(DefaultPrinterName))
                    {
                        Helper.WriteLogMessage("Prompting for printer");

                        PrintDialog prnDialog = new PrintDialog();
                        prnDialog.UseEXDialog = true;      //  Activates the new print dialog style of Windows 2K and XP   

                        // cancel returns error message
                        if (prnDialog.ShowDialog() == DialogResult.Cancel) { return ReturnVal; }

                        // The dialog's choice is stored in the fields, so later print() calls
                        // without a preview printer list reuse it without prompting.
                        DefaultPrinterName = prnDialog.PrinterSettings.PrinterName;
                        DefaultCopies = prnDialog.PrinterSettings.Copies;
                        if (DefaultCopies <= 0) { DefaultCopies = 1; }
                        DefaultCollate = prnDialog.PrinterSettings.Collate;
                    }

                    Helper.WriteLogMessage("Printing to printer: " + DefaultPrinterName);

                    List<sPrinter> PrintersToUse = new List<sPrinter>();
                    // The single default printer is wrapped in a one-entry list so that the same
                    // PrintDocument loop handles both cases.
                    PrintersToUse.Add(new sPrinter(DefaultPrinterName, DefaultCopies, DefaultCollate));
                    PrintDocument(printDocument, PrintersToUse);
                }

                return ReturnVal;
            }
            catch (System.Exception ex)
            {
                Helper.WriteLogMessage("Exception:".PadRight(Helper.paddCnt, ' ') + ex.Message);

                return "Exception: " + ex.Message;
            }
            finally
            {
                RestoreCurrentLocation();
                GC.Collect();
            }
        }

        /// <summary>
        /// Emails the currently previewed document
        /// </summary>
        /// <returns>Returns an error string if an error occurs</returns>
        public string email(string Param1, string Param2)
        {
            string ReturnVal = string.Empty;

            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.email");

                StoreCurrentLocation();

                // The route depends on two settings: whether the company uses an email client, and
                // whether the shown document came from the archive (ArchiveFile set). For archive
                // type 2, or type 3 with PDF preview allowed, the archived PDF file is sent.
                // Otherwise the viewer's report document is sent.
                CrystalDecisions.CrystalReports.Engine.ReportDocument printDocument = (CrystalDecisions.CrystalReports.Engine.ReportDocument)crvPreview.ReportSource;
                
                if (Helper.CoUsesEmailClient)
                {
                    if (string.IsNullOrEmpty(ArchiveFile))
                    {
                        // A user allowed to change the attachment format gets formEmailLight.
                        // Without that permission, the report is sent at once with the default
                        // address, subject and file name.
                        if (this.AllowChangeAttachType)
                        {
                            // Shown modeless with the parent form as owner, so email() returns
                            // while the form is still open.
                            new formEmailLight(printDocument, DefaultEmailAddress, DocumentType, DocumentKey, PrintFileString,
                                    SubjectString).Show(this.ParentForm);
                        }
                        else
                        {
                            // Use default
                            Helper.SendEmail(printDocument, DefaultEmailAddress, DocumentType, DocumentKey,
                                                        PrintFileString, SubjectString);
                        }
                    }
                    else
                    {
                        if (ArchiveType == 2 || (ArchiveType == 3 && AllowPreviewPDF))
                        {
                            // The archived PDF path is sent with an empty first argument, together
                            // with the custom subject and file name.
                            Helper.SendEmail(string.Empty, ArchivePDFFileName, SubjectString, PrintFileString);
                        }
                        else
                        {
                            Helper.SendEmail(printDocument, DefaultEmailAddress, DocumentType, DocumentKey, PrintFileString,
                                                            SubjectString);
                        }
                    }
                }
                else
                {
                    // Use the email form
                    if (string.IsNullOrEmpty(ArchiveFile))
                    {
                        // Without an email client, an email form is always shown modeless, built
                        // from either the report document or the archived PDF path.
                        new formEmail(printDocument, DefaultEmailAddress, DocumentType, DocumentKey, PrintFileString, 
                                SubjectString).Show(this.ParentForm);
                    }
                    else
                    {
                        if (ArchiveType == 2 || (ArchiveType == 3 && AllowPreviewPDF))
                        {
                            new formEmail(ArchivePDFFileName, DocumentType, PrintFileString, SubjectString)
                                .Show(this.ParentForm);
                        }
                        else
                        {
                            // For an archived report, the form gets an empty address instead of
                            // the default one.
                            new formEmail(printDocument, string.Empty, DocumentType, DocumentKey, PrintFileString, 
                                            SubjectString).Show(this.ParentForm);
                        }
                    }

                }

                return ReturnVal;
            }
            catch (System.Exception ex)
            {
                Helper.WriteLogMessage("Exception:".PadRight(Helper.paddCnt, ' ') + ex.Message);

                return "Exception: " + ex.Message;
            }
            finally
            {
                RestoreCurrentLocation();
            }
        }

        /// <summary>
        /// Loads the Power forms environment - done every time a Power form is loaded
        /// </summary>
        /// <returns>Returns an error string if an error occurs</returns>
        public string LoadEnv(string Param1, string Param2)
        {
            string ReturnVal = string.Empty;

            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.Load");

                // Runs the one-time runtime check and creates an empty working document ahead of
                // the first real call. No XML is parsed and the working directory is not saved.
                CheckRuntime();


                CreateReportDocument();

                return ReturnVal;
            }
            catch (System.Exception ex)
            {
                Helper.WriteLogMessage("Exception:".PadRight(Helper.paddCnt, ' ') + ex.Message);
                return "Exception: " + ex.Message;
            }
        }

        /// <summary>
        /// Handle a call from the Preview setup to show a report
        /// </summary>
        /// <param name="Param1">Parameter that holds what to show</param>
        /// <param name="Param2">SRSFLDP string</param>
        /// <returns></returns>
        public String PreviewFromSetup(String Param1, String Param2)
        {
            string ReturnVal = string.Empty;

            try
            {
                StoreCurrentLocation();

                return ReturnVal;
            }
            catch (System.Exception ex)
            {
                return "Exception: " + ex.Message;
            }
            finally
            {
                RestoreCurrentLocation();
            }
        }

        /// <summary>
        /// Deletes the SAAPI temp folder
        /// </summary>
        /// <param name="Parameter1"></param>
        /// <param name="Parameter2"></param>
        /// <returns>Returns an error string if an error occurs</returns>
        public String DeleteTempFolder(string Parameter1, string Parameter2)
        {
            string ReturnVal = string.Empty;
            try
            {
                // TempFolder is the folder named in the last non-archive XML, and the whole tree
                // under it is removed. Any error, such as a locked file, is ignored, so the call
                // always returns an empty string.
                if (Directory.Exists(TempFolder)) { Directory.Delete(TempFolder, true); }
            }
            catch
            {

            }
            return ReturnVal;
        }
		
		/// <summary>
		/// Unloads the SAAPI 
		/// </summary>
		/// <param name="Parameter1"></param>
		/// <param name="Parameter2"></param>
		/// <returns>Returns an error string if an error occurs</returns>
        public String UnLoadSrsControl(string Parameter1, string Parameter2)
		{
            string ReturnVal = string.Empty;
            try
            {

                Helper.WriteLogMessage("DraroVik.PreviewControl.UnLoadSrsControl");
            
                // Closes both report documents, drops the SQL tables of the last GUID and forces a
                // collection. Errors are swallowed, so this teardown always returns an empty
                // string.
                CloseReportDocument();
                ClosePreviewReportDocument();

                DeleteSQlTables();

                System.GC.Collect();
            }
            catch
            {
            }

            return ReturnVal;
		}

        /// <summary>
        /// Performs the same teardown as UnLoadSrsControl. The finalizer also calls it, with empty
        /// parameters.
        /// </summary>
        public String UserControlDestroyed(string Parameter1, string Parameter2)
        {
            string ReturnVal = string.Empty;
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.UserControlDestroyed");

                CloseReportDocument();
                ClosePreviewReportDocument();

                DeleteSQlTables();

                System.GC.Collect();
            }
            catch
            {
            }
            return ReturnVal;
        }
		
        /// <summary>
        /// Previews and optionally prints (usually from the company print archive) 
        /// </summary>
        /// <param name="XmlInput">Xml input file name</param>
        /// <param name="Parameters"></param>
        /// <returns>Returns an error string if an error occurs</returns>
        public String PreviewFromArchive(string XmlInput, string Parameters)
        {
            string ReturnVal = string.Empty;

            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.PreviewFromArchive");

                // Set before parsing, so that ParseXml reads the archive fields and permissions
                // and none of the create options.
                Helper.callType = Helper.CallType.PreviewFromArchive;

                crvPreview.ShowLogo = false;

                // Doing cleanup
                crvPreview.Visible = tabPreview.Visible = webPreview.Visible = false;

                // Both viewers have just been hidden; they are now detached from this control and
                // from the tab pages so they can be placed again below according to the archive
                // type.
                Helper.WriteLogMessage("Removing controls");

                if (this.Controls.Contains(crvPreview)) { this.Controls.Remove(crvPreview); }
                if (this.Controls.Contains(webPreview)) { this.Controls.Remove(webPreview); }

                if (tpRPT.Controls.Contains(crvPreview)) { tpRPT.Controls.Remove(crvPreview); }
                if (tpPDF.Controls.Contains(webPreview)) { tpPDF.Controls.Remove(webPreview); }

                Helper.WriteLogMessage("Storing current location");
                StoreCurrentLocation();             // Store the current location

                Helper.WriteLogMessage("Parsing XML input");
                ParseXml(XmlInput);                 // Parse the XML input file

                Helper.WriteLogMessage("Setting print and export button status");
                // The print and export buttons follow the archive permissions read from the XML.
                crvPreview.ShowPrintButton = AllowPrint;
                crvPreview.ShowExportButton = AllowExport;

                Helper.WriteLogMessage("Setting up archive file names");

                // Determine the archive type and set the file names
                ArchiveRPTFileName = ArchivePDFFileName = string.Empty;
                // Builds the paths. Type 1 uses only the RPT, type 2 only the PDF, and type 3 the
                // RPT plus the PDF when PDF preview is allowed. For folder "C:\Arch" and file
                // "A1", type 3 gives "C:\Arch\A1.rpt" and "C:\Arch\A1.pdf". An archive type that
                // is not a number parses to 0 and fails here.
                switch (ArchiveType)
                {
                    case 1:
                        ArchiveRPTFileName = Path.Combine(ArchiveFolder, ArchiveFile + ".rpt");
                        break;

                    case 2:
                        if (AllowPreviewPDF)
                        {
                            ArchivePDFFileName = Path.Combine(ArchiveFolder, ArchiveFile + ".pdf");
                        }
                        break;

                    case 3:
                        ArchiveRPTFileName = Path.Combine(ArchiveFolder, ArchiveFile + ".rpt");
                        if (AllowPreviewPDF)
                        {
                            ArchivePDFFileName = Path.Combine(ArchiveFolder, ArchiveFile + ".pdf");
                        }
                        break;
                        

                    default:
                        throw new System.Exception(string.Format("An invalid archive type  '{0}' was received", ArchiveType));
                }

                Helper.WriteLogMessage("RPT file name: " + ArchiveRPTFileName);
                Helper.WriteLogMessage("PDF file name: " + ArchivePDFFileName);

                // Check that the files exist
                if (ArchiveType == 1 || ArchiveType == 3)       // Crystal report
                {
                    // Existence is checked before any viewer is attached, so a missing file fails
                    // the call while both viewers are still hidden.
                    if (File.Exists(ArchiveRPTFileName) == false)
                    {
                        throw new System.Exception(string.Format("The file '{0}' does not exist", ArchiveRPTFileName));
                    }
                }

                // The PDF is checked only when PDF preview is allowed. For type 2 without
                // permission the name stays empty, and the next switch rejects the call with an
                // access message.
                if (AllowPreviewPDF)
                {
                    if (ArchiveType == 2 || ArchiveType == 3)       // PDF
                    {
                        if (File.Exists(ArchivePDFFileName) == false)
                        {
                            throw new System.Exception(string.Format("The file '{0}' does not exist", ArchivePDFFileName));
                        }
                    }
                }

                Helper.WriteLogMessage("Showing document in viewer");

                // Show the archived document
                switch (ArchiveType)
                {
                    case 1:     // Crystal report                        
                        Helper.WriteLogMessage("Show Crystal viewer");
                        SetArchiveViewerRPT(false);
                        break;

                    case 2:     // PDF document
                        if (AllowPreviewPDF == false) 
                        {
                            throw new System.Exception("You have been denied access to PDF documents in the archive viewer.");
                        }
                        Helper.WriteLogMessage("Show Portable document viewer");
                        SetArchiveViewerPDF(false);
                        break;

                    // Dual view - show on a tab control
                    case 3:
                        Helper.WriteLogMessage("Show Crystal viewer");

                        // Dual view needs PDF permission. Without it, type 3 shows only the RPT,
                        // placed directly on this control.
                        if (AllowPreviewPDF)
                        {
                            SetArchiveViewerRPT(true);
                            SetArchiveViewerPDF(true);
                            // The tab control is shown only after both pages have their viewers.
                            tabPreview.Visible = true;
                        }
                        else
                        {
                            SetArchiveViewerRPT(false);
                        }
                        break;

                    default:
                        throw new System.Exception(string.Format("An invalid archive type  '{0}' was received", ArchiveType));
                }

                return ReturnVal;
            }
            catch (System.Exception ex)
            {
                Helper.WriteLogMessage("Exception:".PadRight(Helper.paddCnt, ' ') + ex.Message);
                return "Exception: " + ex.Message;
            }
            finally
            {
                RestoreCurrentLocation();
            }
        }

        /// <summary>
        /// Cleanup the TEMP folder after printing and previewing an archived file
        /// </summary>
        /// <param name="TempPath"></param>
        /// <param name="Parameters"></param>
        /// <returns>Returns an error string if an error occurs</returns>
        public String CleanupArchive(string TempPath, string Parameters)
        {
            string ReturnVal = string.Empty;

            try
            {
                StoreCurrentLocation();

                // The browser is sent to an empty address and the viewer's source is cleared, then
                // both are hidden before the folder delete is tried.
                webPreview.Navigate("");
                webPreview.Refresh();

                crvPreview.ReportSource = null;
                crvPreview.Refresh();

                tabPreview.Visible = false;
                webPreview.Visible = false;

                try
                {
                    // Up to ten attempts are made with 250 ms pauses, about 2.5 seconds at most. A
                    // delete that returns while the directory still exists is retried, but an
                    // exception from Delete ends the loop at once and is ignored. An empty or null
                    // TempPath ends the loop on the first pass, because Directory.Exists returns
                    // false.
                    for (int index = 0; index < 10; index++)
                    {
                        // Try directory delete
                        if (string.IsNullOrEmpty(TempPath) == false)
                        {
                            if (Directory.Exists(TempPath))
                            {
                                DirectoryInfo info = new DirectoryInfo(TempPath);
                                info.Delete(true);
                            }
                        }

                        // Check if directory still exists
                        if (Directory.Exists(TempPath) == false)
                        {
                            // The folder was deleted
                            break;
                        }

                        // Wait a while - before trying again
                        System.Threading.Thread.Sleep(250);
                    }
                }
                catch
                {
                }

                // Check if the directory still exists
                if (Directory.Exists(TempPath))
                {
                    // A folder that survives is reported by returning its path; an empty return
                    // means it is gone.
                    ReturnVal = TempPath;
                }

                return ReturnVal;
            }
            catch (System.Exception ex)
            {
                // Show the user the error and then ignore it...
                MessageBox.Show(ex.Message);

                // Only failures outside the delete loop get here; they are shown in a message box,
                // logged and returned as text.
                Helper.WriteLogMessage("Exception:".PadRight(Helper.paddCnt, ' ') + ex.Message);
                return "Exception: " + ex.Message;
            }
            finally
            {
                RestoreCurrentLocation();
            }
        }
        #endregion

        #region Document Creation

        /// <summary>
        /// Does nothing unless the last parse turned the SQL driver on and a GUID exists. Otherwise
        /// the tables for that GUID are dropped on the parsed server with the parsed login. Any
        /// failure is ignored, so finally blocks that call this cannot throw from it.
        /// </summary>
        private void DeleteSQlTables()
        {

            try
            {
                // v7.0 - Delete the SQL tables if any were created
                if (UseSQLDriver == false) { return; }
                if (string.IsNullOrEmpty(DocumentGuidName)) return;

                SRS_DB_Manager.DropReportTables(DocumentGuidName, SQLServerName, SRSDatabaseName, SQLUserName, SQLPassword, SQLWindowIntergratedSecurity);
                // v7.0
            }
            catch
            {

            }
        }

        /// <summary>
        /// Closes the report document
        /// </summary>
        private void CloseReportDocument()
        {
            try
            {
                if (_ReportDocument != null)
                {
                    // Close, then Dispose, then clear the field, so a second call finds null and
                    // does nothing.
                    _ReportDocument.Close();
                    _ReportDocument.Dispose();
                    _ReportDocument = null;
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Closes the preview report document
        /// </summary>
        private void ClosePreviewReportDocument()
        {
            try
            {
                if (_PreviewReportDocument != null)
                {
                    // Also called before a new preview file is loaded, so at most one preview
                    // document is open at a time.
                    _PreviewReportDocument.Close();
                    _PreviewReportDocument.Dispose();
                    _PreviewReportDocument = null;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates the document file from the file name and location stored in XML
        /// </summary>
        private void CreateDocumentFile()
        {
            // The reporting services object is created only for report printing and is passed to
            // the report-mode data source setups.
            sysproreportingservices.sysproreportingservices SRSApp = null;
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.CreateDocumentFile");
                
                // The stopwatch restarts here. Every later checkpoint stops it, logs, resets and
                // starts it again, so each logged time covers only the step since the previous
                // checkpoint.
                watch = Stopwatch.StartNew();
                CreateReportDocument();
                
                // Create the client file name
                String strFileName = DocumentType + "_" + DocumentKey + ".rpt";
                // A custom print file name replaces the DocumentType_DocumentKey default, so
                // "Cust:Jan" gives "Cust:Jan.rpt" before the filter below.
                if (string.IsNullOrEmpty(this.PrintFileString) == false) { strFileName = PrintFileString + ".rpt"; }
                // Every character that Windows forbids in file names is removed in turn, so
                // "Cust:Jan.rpt" becomes "CustJan.rpt".
                string unwantedCharacters = new string(System.IO.Path.GetInvalidFileNameChars());
                foreach (char ch in unwantedCharacters)
                {
                    // this is necessary because this is an array of characters not a string of characters
                    String replaceChar = ch.ToString();
                    strFileName = strFileName.Replace(replaceChar, "");
                }
                // For report printing the name comes from the template instead: a leading "tem_"
                // is dropped and the document type, with spaces turned into underscores, is put in
                // front. That name skips the filter above, so slashes become spaces next; template
                // "tem_Sales.rpt" with type "Sales Report/Daily" gives "Sales_Report
                // Daily_Sales.rpt".
                if (Helper.PrintReport)
                {
                    strFileName = Path.GetFileName(TemplateFile);
                    if (strFileName.Substring(0, 4) == "tem_")
                    {
                        strFileName = strFileName.Substring(4);
                    }
                    strFileName = DocumentType.Replace(' ', '_') + "_" + strFileName;
                }
                
                strFileName = strFileName.Replace('/', ' ');
                // The working copy sits next to the template. An old copy is deleted first because
                // File.Copy without overwrite throws when the target exists.
                ClientTemplate = Path.Combine(Path.GetDirectoryName(TemplateFile), strFileName);
                if (System.IO.File.Exists(ClientTemplate)) { System.IO.File.Delete(ClientTemplate); }
                System.IO.File.Copy(TemplateFile, ClientTemplate);
                
                Helper.WriteLogMessage(string.Format("Loading '{0}' report file", ClientTemplate));
                
                // The copy is loaded, not the template, so later exports over ClientTemplate leave
                // the template file unchanged.
                _ReportDocument.Load(ClientTemplate);
                watch.Stop();
                Helper.WriteLogMessage("New document loaded (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                watch.Reset();
                watch.Start();

                Helper.WriteLogMessage("Before set data source");
                
                // v7.0 - Check if we are reporting
                if (Helper.PrintReport)
                {
                    // Setup Using LEGACY XML Only
                    SRSApp = new sysproreportingservices.sysproreportingservicesClass();

                    // Handle the error here so we can fallback to XML if needed
                    // V6.11
                    if (UseSQLDriver)
                    {
                        // Report mode with SQL: the XML rows are loaded into tables named by the
                        // GUID, and the report is pointed at them through ODBC. Any exception in
                        // this block switches to the XML driver in the catch below.
                        try
                        {
                            Helper.WriteLogMessage("Report - Using SQL driver");

                            // Check if we have used the SQL tables - conversion from XML
                            // this would have been created by the Using the SQL driver in the Document creation
                            // as used by the Power Forms - compared to PreviewFile functionality
                            ConnectionString = SRS_DB_Manager.CheckIfTheDBExist(SQLServerName, DatabaseName, SQLUserName,
                                        SQLPassword, SQLWindowIntergratedSecurity, SRSDatabaseName, null);
                            // The Application Name keyword makes the server show these sessions
                            // under a fixed name. The utilities object then gets the working
                            // document by reference with the data file, GUID and user code.
                            ConnectionString += ";Application Name=BELMEVEL SRS Document Client";

                            // Create the utility object that is responsible for the bulk copy
                            SRS_SQL_Utilities SrsSql = new SRS_SQL_Utilities(ref _ReportDocument, ConnectionString,
                                XmlFile, DocumentGuidName, Helper.UserCode);
                            watch.Stop();
                            Helper.WriteLogMessage("Report - Utlities object created (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();

                            // Create the SQL tables
                            SrsSql.CreateSQLTablesFromXSD(SchemaFile, new List<string>());
                            // Tables are created from the schema first; the bulk copy that follows
                            // fills them from the XML file and needs them to exist.
                            watch.Stop();
                            Helper.WriteLogMessage("Report - SQL tables created (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();

                            // Bulk copy the data into the tables
                            SrsSql.PeformSQLBulkCopy(XmlFile, SchemaFile);
                            watch.Stop();
                            Helper.WriteLogMessage("eport - SQL bulk copy completed (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();

                            // Configuure the connection method
                            SRS_Setup_ODBC_DataSource ODBCObject = new SRS_Setup_ODBC_DataSource(ConnectionString, ref _ReportDocument, XmlFile,
                                    DocumentGuidName, SQLDSNName, "1", ConnectionString, SRSApp, Helper.PrintCoverSheet, null, ReportPaperSize);
                            // This overload takes the reporting services object, the cover sheet
                            // flag and the paper size for report mode. The document branch uses a
                            // shorter overload.
                            watch.Stop();
                            Helper.WriteLogMessage("Report - SQL data source created (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();

                            // Need to tell the object about the table relationships
                            if (string.IsNullOrEmpty(TableJoins) == false)
                            {
                                // The joins text is parsed and its first TableJoins element,
                                // searched anywhere in the XML, becomes the table links. Text
                                // without that element leaves the links unset; text that is not
                                // XML throws and sends the call to the XML fallback.
                                XmlDocument xmlJoins = new XmlDocument();
                                xmlJoins.LoadXml(TableJoins);
                                if (xmlJoins.SelectSingleNode("//TableJoins") != null)
                                {
                                    ODBCObject.xnTableLinks = xmlJoins.SelectSingleNode("//TableJoins");
                                    watch.Stop();
                                    Helper.WriteLogMessage("Report - SQL table joins set (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                    watch.Reset();
                                    watch.Start();
                                }
                            }

                            // Runs only after the table links are set, so the ODBC data source is
                            // configured with the joins.
                            ODBCObject.SetupReportODBCDataSource();

                            watch.Stop();
                            Helper.WriteLogMessage("Report - Generated with SQL driver (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();

                            ODBCObject = null;
                        }
                        catch (System.Exception ex)
                        {
                            // The fallback discards the partly configured document: a new one is
                            // created and the working copy loaded again before the XML driver is
                            // set up. Tables already made under the GUID stay until
                            // DeleteSQlTables runs.
                            Helper.WriteLogMessage(string.Format("Report - Error using SQL driver: {0}./n Switching to XML driver", ex.Message));

                            // Reloading the report
                            CreateReportDocument();
                            _ReportDocument.Load(ClientTemplate);
                            watch.Stop();
                            Helper.WriteLogMessage("Report - Created report object (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();

                            // Initialize the COMPRF object with the stored XML
                            SRS_COMPRF.InitializeObject(XmlCOMPRF);
                            // The stored XmlCOMPRF document is handed to SRS_COMPRF before the XML
                            // data source is built in report mode.
                            watch.Stop();
                            Helper.WriteLogMessage("Report - InitializeObject done (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();

                            SRS_XML_DSSetup XMLObject = new SRS_XML_DSSetup(XmlFile, SchemaFile, ref _ReportDocument);
                            // isDocument is false in report mode and true for documents; the
                            // report path finishes with UseLegacyReporting, the document path with
                            // SetupLegacyReportingXmlAndWebService.
                            XMLObject.isDocument = false;
                            watch.Stop();
                            Helper.WriteLogMessage("Report - Setting XML data source (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();

                            // this configures the proper data source - based upon if we have SQL
                            XMLObject.UseLegacyReporting(SRSApp, Helper.PrintCoverSheet, null, ReportPaperSize);
                            watch.Stop();
                            Helper.WriteLogMessage("Report - Generated with XML driver (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                            watch.Reset();
                            watch.Start();
                        }
                    }
                    else
                    {
                        // Report mode without SQL follows the same steps as the fallback above,
                        // except that the document is not reloaded.
                        Helper.WriteLogMessage("Report - Using XML driver");

                        // We are either using the XML driver or we have fallen back to XML

                        // Initialize the COMPRF object with the stored XML
                        SRS_COMPRF.InitializeObject(XmlCOMPRF);
                        watch.Stop();
                        Helper.WriteLogMessage("Report - InitializeObject done (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                        watch.Reset();
                        watch.Start();

                        SRS_XML_DSSetup XMLObject = new SRS_XML_DSSetup(XmlFile, SchemaFile, ref _ReportDocument);
                        XMLObject.isDocument = false;
                        watch.Stop();
                        Helper.WriteLogMessage("Report - Setting XML data source (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                        watch.Reset();
                        watch.Start();

                        // this configures the proper data source - based upon if we have SQL
                        XMLObject.UseLegacyReporting(SRSApp, Helper.PrintCoverSheet, null, ReportPaperSize);
                        watch.Stop();
                        Helper.WriteLogMessage("Report - Generated with XML driver (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                        watch.Reset();
                        watch.Start();
                    }
                }
                else
                {
                    if (UseSQLDriver)
                    {
                        // Data file size in kilobytes. The long division happens before the value
                        // becomes a double, so a 5,000-byte file gives 4, not 4.88.
                        XmlFileSize = new FileInfo(XmlFile).Length/1024;
                        
                        {
                            try
                            {
                                // Document mode with SQL follows the same order as report mode:
                                // server check, table creation, bulk copy, ODBC setup and joins.
                                Helper.WriteLogMessage("Document - Using SQL driver");
                                
                                // Create the connection string to be used by the model, tables, and links
                                ConnectionString = SRS_DB_Manager.CheckIfTheDBExist(SQLServerName, DatabaseName, SQLUserName,
                                            SQLPassword, SQLWindowIntergratedSecurity, SRSDatabaseName, null);
                                ConnectionString += ";Application Name=BELMEVEL SRS Document Client";

                                // Create the utility object that is responsible for the bulk copy
                                SRS_SQL_Utilities SrsSql = new SRS_SQL_Utilities(ref _ReportDocument, ConnectionString,
                                    XmlFile, DocumentGuidName, Helper.UserCode);
                                watch.Stop();
                                Helper.WriteLogMessage("Utlities object created (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                watch.Reset();
                                watch.Start();

                                // Create the SQL tables
                                SrsSql.CreateSQLTablesFromXSD(SchemaFile, new List<string>());
                                // Set right after the tables exist, before the bulk copy, so it is
                                // true even when the copy later fails.
                                SqlTablesCreated = true;
                                watch.Stop();
                                Helper.WriteLogMessage("SQL tables created (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                watch.Reset();
                                watch.Start();

                                // Bulk copy the data into the tables
                                SrsSql.PeformSQLBulkCopy(XmlFile, SchemaFile);
                                watch.Stop();
                                Helper.WriteLogMessage("SQL bulk copy completed (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                watch.Reset();
                                watch.Start();

                                // This overloading sets the ODBC data source - and there is no need to set the SRSApp
                                SRS_Setup_ODBC_DataSource ODBCObject = new SRS_Setup_ODBC_DataSource(ConnectionString, ref _ReportDocument, XmlFile,
                                        DocumentGuidName, SQLDSNName, "1", ConnectionString);
                                // The short overload has no reporting services object, cover sheet
                                // flag or paper size; SetupDocumentODBCDataSource completes it
                                // below.
                                watch.Stop();
                                Helper.WriteLogMessage("SQL data source created (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                watch.Reset();
                                watch.Start();

                                // Need to tell the object about the table relationships
                                if (string.IsNullOrEmpty(TableJoins) == false)
                                {
                                    XmlDocument xmlJoins = new XmlDocument();
                                    xmlJoins.LoadXml(TableJoins);
                                    if (xmlJoins.SelectSingleNode("//TableJoins") != null)
                                    {
                                        ODBCObject.xnTableLinks = xmlJoins.SelectSingleNode("//TableJoins");
                                        watch.Stop();
                                        Helper.WriteLogMessage("SQL table joins set (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                        watch.Reset();
                                        watch.Start();
                                    }
                                }

                                ODBCObject.SetupDocumentODBCDataSource();

                                watch.Stop();
                                Helper.WriteLogMessage("Generated with SQL driver (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                watch.Reset();
                                watch.Start();

                                ODBCObject = null;
                            }
                            catch (System.Exception ex)
                            {
                                // if we cannot get the database connection - this may occur if the drivers are incompataable
                                // reload the report and setup the legacy report support
                                Helper.WriteLogMessage(string.Format("Document - Error using SQL driver: {0}./n Switching to XML driver", ex.Message));

                                // Same fallback as in report mode, but without the SRS_COMPRF
                                // step, and the data source is set up in document mode.
                                CreateReportDocument();
                                _ReportDocument.Load(ClientTemplate);
                                watch.Stop();
                                Helper.WriteLogMessage("Opened document (Elapsed time: " + watch.ElapsedMilliseconds + " ms): " + strFileName);
                                watch.Reset();
                                watch.Start();

                                SRS_XML_DSSetup XMLObject = new SRS_XML_DSSetup(XmlFile, SchemaFile, ref _ReportDocument);
                                XMLObject.isDocument = true;
                                watch.Stop();
                                Helper.WriteLogMessage("Setting XML data source (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                watch.Reset();
                                watch.Start();

                                XMLObject.SetupLegacyReportingXmlAndWebService();
                                watch.Stop();
                                Helper.WriteLogMessage("Generated with XML driver (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                                watch.Reset();
                                watch.Start();
                            }
                        }
                    }
                    else
                    {
                        // Document mode without SQL: the XML and schema files are attached
                        // directly to the loaded working copy.
                        Helper.WriteLogMessage("Document - Using XML driver");

                        // We are either using the XML driver or we have fallen back to XML

                        SRS_XML_DSSetup XMLObject = new SRS_XML_DSSetup(XmlFile, SchemaFile, ref _ReportDocument);
                        XMLObject.isDocument = true;
                        watch.Stop();
                        Helper.WriteLogMessage("Setting XML data source (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                        watch.Reset();
                        watch.Start();

                        // this configures the proper data source - based upon if we have SQL
                        XMLObject.SetupLegacyReportingXmlAndWebService();
                        watch.Stop();
                        Helper.WriteLogMessage("Generated with XML driver (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                        watch.Reset();
                        watch.Start();
                    }

                }

                // if we are previewing then dump the rpt to disk so it can be shown
                if (ProcessPreview)
                {
                    // Export the default instance as an RPT to disk
                    Helper.WriteLogMessage("Exporting to RPT on disk: " + ClientTemplate);
                    // Saving in Crystal format over the working-copy path writes the filled report
                    // to disk. CreateDocument later loads that file into the viewer, after this
                    // working document has been closed.
                    _ReportDocument.ExportToDisk(ExportFormatType.CrystalReport, ClientTemplate);
                    watch.Stop();
                    Helper.WriteLogMessage("Report saved to disk (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a new report document and closes the old one if it exists
        /// </summary>
        private void CreateReportDocument()
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.CreateReportDocument");
                
                try
                {
                    // Try closing the old one...
                    if (_ReportDocument != null) 
                    {
                        // Any previous working document is closed and disposed first, with errors
                        // ignored, so a document left in a failed state does not stop the new one
                        // from being made.
                        _ReportDocument.Close();
                        _ReportDocument.Dispose();
                        _ReportDocument = null;
                    }
                }
                catch { }

                // The stopwatch stops before the new document is constructed, so the logged time
                // covers the steps up to this point; it then restarts from zero.
                watch.Stop();
                _ReportDocument = new ReportDocument();
                Helper.WriteLogMessage("Report object created (Elapsed time: " + watch.ElapsedMilliseconds + " ms)");
                watch.Reset();
                watch.Start();
            }
            catch
            {
                throw;
            }
        }

        #endregion

        #region Supporting Functions

        /// <summary>
        /// Sets up the XML data source of the document
        /// </summary>
        /// <param name="ReCreate">If TRUE, the report document is created and loaded again</param>
        private void CreateDocumentXml(bool ReCreate)
        {
            Helper.WriteLogMessage("DraroVik.PreviewControl.CreateDocumentXml");
            try
            {
                // Create the document and the connection to the document
                if (ReCreate)
                {
                    // With ReCreate, the working copy is loaded again into a new document before
                    // the XML data source is set up in document mode; without it, the current
                    // working document is used as it stands.
                    CreateReportDocument();
                    _ReportDocument.Load(ClientTemplate);
                }
                SRS_XML_DSSetup XMLObject = new SRS_XML_DSSetup(XmlFile, SchemaFile, ref _ReportDocument);
                XMLObject.isDocument = true;

                // this configures the proper data source - based upon if we have SQL
                XMLObject.SetupLegacyReportingXmlAndWebService();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Email the current document
        /// </summary>
        /// <returns>Returns an empty string</returns>
        private string EmailDocument()
        {
            try
            {
                string ReturnVal = string.Empty;

                Helper.WriteLogMessage("DraroVik.PreviewControl.EmailDocument");

                // For a third-party mail program, an XML instruction file is written and the
                // program is started with its path. The PDF is exported while the XML is being
                // built, so its path is known when the file is written.
                if (EmailUsingOther)
                {
                    Helper.WriteLogMessage("Emailing using 3rd Party application");

                    // B0753359 v4.0.0005
                    StringBuilder RawXml = new StringBuilder();

                    // Create the XML
                    RawXml.Append("<BELMEVELEmail>");
                    // CDATA sections let characters such as & or < in the address, subject and
                    // path pass through without breaking the XML.
                    RawXml.Append(string.Format("<EmailTo><![CDATA[{0}]]></EmailTo>", EmailAddress));
                    RawXml.Append(string.Format("<EmailSubject><![CDATA[{0}]]></EmailSubject>", EmailSubject));
                    RawXml.Append("<Attachments>");
                    RawXml.Append(string.Format("<Attachment><![CDATA[{0}]]></Attachment>", ExportDocumentToPdf()));      // E-Forms are send as PDF
                    RawXml.Append("</Attachments>");
                    RawXml.Append("</BELMEVELEmail>");
                    Helper.WriteLogMessage("Created XML input string");

                    // GetTempFileName creates an empty file. It is deleted and then written again
                    // with the XML text.
                    string TempFile = Path.GetTempFileName();
                    if (File.Exists(TempFile)) { File.Delete(TempFile); }
                    File.WriteAllText(TempFile, RawXml.ToString());
                    Helper.WriteLogMessage("Wrote XML input to disk");

                    // A path containing spaces is quoted so the program receives it as a single
                    // argument.
                    if (TempFile.Contains(" ")) { TempFile = "\"" + TempFile + "\""; }

                    // Call the nominated EMAIL application
                    Process appLaunch = new Process();
                    appLaunch.StartInfo.FileName = this.OtherApplication;
                    appLaunch.StartInfo.Arguments = TempFile;
                    appLaunch.Start();
                    // Dispose releases only the Process object. The started program keeps running
                    // and is not waited for, and the empty ReturnVal is returned.
                    appLaunch.Dispose();
                    Helper.WriteLogMessage("Called 3rd party application");
                }
                else
                {
                    Helper.WriteLogMessage("Emailing using IMPEMLWN");
                    // Otherwise only a PDF is exported, and its path is returned as the call's
                    // result.
                    ReturnVal = ExportDocumentToPdf();
                }

                Helper.WriteLogMessage("Document Email complete");
                return ReturnVal;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Exports a document to a PDF file - from the current document instance
        /// </summary>
        /// <returns>Returns the name of the exported PDF file</returns>
        private string ExportDocumentToPdf()
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.ExportDocumentToPdf");

                // Export the default instance as a PDF
                string FileName = ClientTemplate;
                string Extension = Path.GetExtension(FileName);
                // The PDF name is the working-copy name with its extension swapped, so
                // "C:\Temp\INV_1.rpt" becomes "C:\Temp\INV_1.pdf".
                FileName = FileName.Replace(Extension, ".pdf");
                Helper.WriteLogMessage("PDF filename: " + FileName);                

                _ReportDocument.ExportToDisk(ExportFormatType.PortableDocFormat, FileName);
                
                Helper.WriteLogMessage("Exported document");

                // Encrypt the PDF Document
                if (ProcessEmail) 
                { 
                    // Encryption uses the level and passwords that ParseXml put into PdfEncrypt.
                    // It runs only when email is on, so a PDF made only for faxing is left as
                    // exported.
                    PdfEncrypt.EncryptPDFDocument(FileName);
                }

                Helper.WriteLogMessage("Document export complete");
                return FileName;
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region Xml parsing / printing / previewing methods

        /// <summary>
        /// Resets the archive type to 0 and each archive path and Allow permission to empty or
        /// false. AllowChangeAttachType is not part of this reset.
        /// </summary>
        private void InitializeArchiveFields()
        {
            try
            {
                ArchiveType = 0;
            
                ArchiveFolder = ArchiveFile = ArchiveRPTFileName = ArchivePDFFileName = string.Empty;
                AllowPrint = AllowEmail = AllowExport = AllowPreviewPDF = false;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Parses the SQL user name and password from the parameters
        /// </summary>
        /// <param name="XmlParams">Parameters XML string</param>
        private void ParseParameters(string XmlParams)
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.ParseParameters");

                // User and password start empty and are filled only from //Parameters/User and
                // //Parameters/Password when those nodes exist. A null or empty string leaves both
                // empty, and text that is not XML throws from LoadXml.
                SqlUser = string.Empty;
                SqlPassword = string.Empty;

                if (string.IsNullOrEmpty(XmlParams) == false)
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(XmlParams);
                    
                    if (xmlDoc.SelectSingleNode("//Parameters/User") != null) 
                    { 
                        SqlUser = xmlDoc.SelectSingleNode("//Parameters/User").InnerText; 
                    }

                    if (xmlDoc.SelectSingleNode("//Parameters/Password") != null) 
                    { 
                        SqlPassword = xmlDoc.SelectSingleNode("//Parameters/Password").InnerText; 
                    }
                    xmlDoc = null;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Parses the mailing XML to get the correct options and populate the data
        /// </summary>
        /// <param name="XmlInput">Input XML file name</param>
        private void ParseXml(string XmlInput)
        {
            XmlDocument xmlDoc = null;

            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.ParseXml");

                // Check if the parameter was supplied
                if (string.IsNullOrEmpty(XmlInput))
                {
                    // A missing name fails before any field is reset. A path to a file that does
                    // not exist fails after the path is logged.
                    throw new System.Exception("Input XML Parameter not supplied");
                }

                Helper.WriteLogMessage("Call type: ".PadRight(Helper.paddCnt, ' ') + Helper.callType);               
                Helper.WriteLogMessage("File name: ".PadRight(Helper.paddCnt, ' ') + XmlInput);

                // Check if the XML file exists
                if (File.Exists(XmlInput) == false)
                {
                    Helper.WriteLogMessage(string.Format("   File name '{0}' does not exist ", XmlInput));
                    throw new System.Exception("XML Input file does not exist");
                }

                // These values are cleared before the file is loaded, so nothing read from the
                // previous input survives in them: the printer list, the email client, printer
                // prompt and client/server flags, file names, server and login details, log file,
                // PDF encryption and SQL options. The paper size starts at 2.
                Printers = new List<sPrinter>();
                string FileName = string.Empty;
                Helper.CoUsesEmailClient = Helper.AskForPrinter = Helper.ClientServer = false;
                XmlFile = DocumentType = SchemaFile =
                Helper.WrkFile = Helper.IniFile = Helper.Server = Helper.IpAddress = Helper.PortNumber =
                Helper.LanguageCode = Helper.CompanyId = Helper.UserCode = Helper.UserLoginCode =
                Helper.LogFile = ReportFile = string.Empty;

                PdfEncrypt.EncryptLevel = 0;
                PdfEncrypt.MasterPassword = PdfEncrypt.UserPassword = string.Empty;

                // V6.11
                UseSQLDriver = false;
                ReportSavedForSql = false;
                SQLConnectionMethod = SQLAuthenticationMethod = 0;
                ReportPaperSize = 2;
                SQLServerName = SQLDSNName = ConnectionString = SQLUserName = SQLPassword = TableJoins = string.Empty;

                Helper.WriteLogMessage("Loading XML file");

                // Load the XML input document...
                xmlDoc = new XmlDocument();
                // Load reads the whole instruction file; malformed XML throws here, and the
                // finally block still deletes the file.
                xmlDoc.Load(XmlInput);

                Helper.WriteLogMessage("XML file loaded");

                // The rest of the parse reads children of DocumentDetails, and the branch taken
                // depends on the call type the caller set.
                XmlNode DocumentDetailsNode = Helper.GetXmlNode(xmlDoc, "//DocumentServices/DocumentDetails", "DocumentDetails", true);
                Helper.WriteLogMessage("Retrieved DocumentDetails node");

                // Get the log file name if it exists
                Helper.LogFile = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("LogFile"), "LogFile", false, string.Empty);
   
                // There are three layouts. PreviewReport reads only the report file, and
                // PreviewFromArchive reads the archive settings and permissions. Every other call
                // type reads the type, the temp folder and the schema and XML file names.
                if (Helper.callType == Helper.CallType.PreviewReport)
                {
                    // Preview report document name - an external report that is outside the BELMEVEL environment
                    ReportFile = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("ReportFile"), "ReportFile", true, string.Empty);
                    Helper.WriteLogMessage("Report Type: ".PadRight(Helper.paddCnt, ' ') + ReportFile);
                }
                else if (Helper.callType == Helper.CallType.PreviewFromArchive)
                {
                    // Preview an archived report
                    DocumentType = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("Type"), "Type", true, string.Empty);
                    Helper.WriteLogMessage("Document Type: ".PadRight(Helper.paddCnt, ' ') + DocumentType);

                    // Archive options
                    ArchiveType = 0;
                    // The archive type ends at 0 when the text is not a number, and
                    // PreviewFromArchive then rejects it.
                    int.TryParse(Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("ArchiveType"), "ArchiveType", true, "1"), out ArchiveType);
                    Helper.WriteLogMessage("ArchiveType: ".PadRight(Helper.paddCnt, ' ') + ArchiveType);

                    AllowPrint = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("AllowPrint"), "AllowPrint", false, false);
                    Helper.WriteLogMessage("AllowPrint: ".PadRight(Helper.paddCnt, ' ') + AllowPrint);
                    
                    AllowEmail = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("AllowEmail"), "AllowEmail", false, false);
                    Helper.WriteLogMessage("AllowEmail: ".PadRight(Helper.paddCnt, ' ') + AllowEmail);
                    
                    AllowExport = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("AllowExport"), "AllowExport", false, false);
                    Helper.WriteLogMessage("AllowExport: ".PadRight(Helper.paddCnt, ' ') + AllowExport);
                    
                    AllowPreviewPDF = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("AllowPreviewPDF"), "AllowPreviewPDF", false, false);
                    Helper.WriteLogMessage("AllowPreviewPDF: ".PadRight(Helper.paddCnt, ' ') + AllowPreviewPDF);
                    
                    ArchiveFile = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("ArchiveFile"), "ArchiveFile", true, string.Empty);
                    Helper.WriteLogMessage("ArchiveFile: ".PadRight(Helper.paddCnt, ' ') + ArchiveFile);

                    ArchiveFolder = string.Empty;
                    ArchiveFolder = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("Folder"), "Folder", true, String.Empty);
                    Helper.WriteLogMessage("ArchiveFolder: ".PadRight(Helper.paddCnt, ' ') + ArchiveFolder);

                    DefaultPrinterName = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("DefaultPrinter"), "DefaultPrinter", false, string.Empty);
                    Helper.WriteLogMessage("Default Printer Name: ".PadRight(Helper.paddCnt, ' ') + DefaultPrinterName);	

                    // Int16.Parse throws on text that is not a whole number and fails the whole
                    // parse. The per-printer Copies attribute below falls back to 1 instead.
                    DefaultCopies = Int16.Parse(Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("DefaultCopies"), "DefaultCopies", false, "1"));
                    Helper.WriteLogMessage("Default Print Copies: ".PadRight(Helper.paddCnt, ' ') + DefaultCopies);
                    
                    DefaultCollate = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("DefaultCollate"), "DefaultCollate", false, true);
                    Helper.WriteLogMessage("Default Print Collate: ".PadRight(Helper.paddCnt, ' ') + DefaultCollate);

                    XmlNode CompanyNode = Helper.GetXmlNode(xmlDoc, "//DocumentServices/Credentials/Company", "Company", true);
                    Helper.WriteLogMessage("Retrieved CompanyNode node");

                    // Email client use defaults to true when the attribute is absent; email() uses
                    // it to choose between Helper.SendEmail and the email forms.
                    Helper.CoUsesEmailClient = Helper.GetXmlAttrValue(CompanyNode, "UseEmailClient", false, true);
                    Helper.WriteLogMessage("Use Email Client: ".PadRight(Helper.paddCnt, ' ') + Helper.CoUsesEmailClient);

                    XmlNode ProcessOptionsNode = Helper.GetXmlNode(xmlDoc, "//DocumentServices/DocumentDetails/ProcessOptions", "ProcessOptions", true);

                    // Subject and file name are also read for archives, so email() can use them on
                    // archived documents.
                    SubjectString = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("CustomSubject"), "CustomSubject", false, string.Empty);
                    Helper.WriteLogMessage("CustomSubject: ".PadRight(Helper.paddCnt, ' ') + SubjectString);

                    PrintFileString = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("CustomPrintFile"), "CustomPrintFile", false, string.Empty);
                    Helper.WriteLogMessage("CustomPrintFile: ".PadRight(Helper.paddCnt, ' ') + PrintFileString);
                }
                else    // Print, end, setup and test callTypes
                {
                    DocumentType = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("Type"), "Type", true, string.Empty);
                    Helper.WriteLogMessage("Document Type: ".PadRight(Helper.paddCnt, ' ') + DocumentType);

                    TempFolder = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("Folder"), "Folder", true, String.Empty);
                    Helper.WriteLogMessage("Temporary Folder: ".PadRight(Helper.paddCnt, ' ') + TempFolder);

                    FileName = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("SchemaFile"), "SchemaFile", true, string.Empty);
                    // Path.Combine joins the folder with each file name, and a file name that is
                    // already rooted replaces the folder.
                    SchemaFile = Path.Combine(TempFolder, FileName);
                    Helper.WriteLogMessage("Schema File: ".PadRight(Helper.paddCnt, ' ') + SchemaFile);
                    
                    FileName = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("XmlFile"), "XmlFile", true, string.Empty);
                    XmlFile = Path.Combine(TempFolder, FileName);
                    Helper.WriteLogMessage("Xml File: ".PadRight(Helper.paddCnt, ' ') + XmlFile);
                }
            
                // Get credential options
			    // Need these if the call is NOT from the archive
                if (Helper.callType == Helper.CallType.CreateDocument)
                {
                    // Get print options
                    // Some documents contain logic to determine how many copies to print 
                    // and then loop accordingly, so they need to be told that this request is coming 
                    // from SRS.exe. (Portal Mailing) and not an actual PRINT or PREVIEW...; otherwise, it will yield double copies.
                    // Add to that further - Portal Mailing will ask for the printer so the message from user
                    // perspective is consistent as to where the hard copies can be expected. 
                    Helper.PrintReport = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("PrintReport"), "PrintReport", false, false);
                    // The section from here to the end of the parse runs only for CreateDocument.
                    // Other call types leave these fields as an earlier CreateDocument set them,
                    // apart from the values cleared at the top.
                    Helper.WriteLogMessage("Print Report: ".PadRight(Helper.paddCnt, ' ') + Helper.PrintReport);                

                    Helper.AskForPrinter = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("AskForPrinter"), "AskForPrinter", false, false);
                    Helper.WriteLogMessage("Ask For Printer: ".PadRight(Helper.paddCnt, ' ') + Helper.AskForPrinter);
                

                    // Get document template file...
                    FileName = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("TemplateFile"), "TemplateFile", true, string.Empty);
                    // The template is looked up in the temp folder read above, not next to the
                    // input file.
                    TemplateFile = Path.Combine(TempFolder, FileName);
                    Helper.WriteLogMessage("Template File: ".PadRight(Helper.paddCnt, ' ') + TemplateFile);

                    // Get document key...
                    DocumentKey = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("DocumentKey"), "DocumentKey", true, string.Empty);
                    Helper.WriteLogMessage("Document Key: ".PadRight(Helper.paddCnt, ' ') + DocumentKey);

                    // The default address is stored for email() and is not cleared at the top of
                    // the parse, so archive calls keep the last value read here.
                    DefaultEmailAddress = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("DefEmailTo"), "DefEmailTo", false, string.Empty);
                    Helper.WriteLogMessage("Default Email: ".PadRight(Helper.paddCnt, ' ') + DefaultEmailAddress);	

                    // Printing
                    DefaultPrinterName = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("DefaultPrinter"), "DefaultPrinter", false, string.Empty);
                    Helper.WriteLogMessage("Default Printer Name: ".PadRight(Helper.paddCnt, ' ') + DefaultPrinterName);	

                    // The same parse rule applies as for archives: a value that is not a whole
                    // number throws, and a missing node gives 1.
                    DefaultCopies = Int16.Parse(Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("DefaultCopies"), "DefaultCopies", false, "1"));
                    Helper.WriteLogMessage("Default Print Copies: ".PadRight(Helper.paddCnt, ' ') + DefaultCopies);
                    
                    DefaultCollate = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("DefaultCollate"), "DefaultCollate", false, true);
                    Helper.WriteLogMessage("Default Print Collate: ".PadRight(Helper.paddCnt, ' ') + DefaultCollate);

                    XmlNode OperatorNode = Helper.GetXmlNode(xmlDoc, "//DocumentServices/Credentials/Operator", "Operator", true);
                    Helper.WriteLogMessage("Retrieved OperatorNode node");

                    // Operator
                    Helper.UserLoginCode = Helper.GetXmlNodeValue(OperatorNode, "Operator", true, string.Empty);
                    Helper.WriteLogMessage("User login code: ".PadRight(Helper.paddCnt, ' ') + Helper.UserLoginCode);

                    // The operator code comes from an attribute of the Operator node and is later
                    // passed to the SQL utilities with the data.
                    Helper.UserCode = Helper.GetXmlAttrValue(OperatorNode, "OperCode", true, string.Empty);
                    Helper.WriteLogMessage("User code: ".PadRight(Helper.paddCnt, ' ') + Helper.UserCode);
                    
                    XmlNode CompanyNode = Helper.GetXmlNode(xmlDoc, "//DocumentServices/Credentials/Company", "Company", true);
                    Helper.WriteLogMessage("Retrieved CompanyNode node");

                    // Company
                    Helper.CompanyId = Helper.GetXmlNodeValue(CompanyNode, "Company", true, string.Empty);
                    Helper.WriteLogMessage("Company code: ".PadRight(Helper.paddCnt, ' ') + Helper.CompanyId);
                    
                    // The language code defaults to "EN" and is upper-cased, so "en" and "EN" end
                    // up the same.
                    Helper.LanguageCode = Helper.GetXmlAttrValue(CompanyNode, "LanguageCode", false, "EN").ToUpper();
                    Helper.WriteLogMessage("Language code: ".PadRight(Helper.paddCnt, ' ') + Helper.LanguageCode);

                    // The cover sheet flag defaults to true and is passed to both report-mode data
                    // source setups.
                    Helper.PrintCoverSheet = Helper.GetXmlAttrValue(CompanyNode, "PrintCoverSheet", false, true);
                    Helper.WriteLogMessage("Print Cover Sheet: ".PadRight(Helper.paddCnt, ' ') + Helper.PrintCoverSheet);
                    
                    Helper.CoUsesEmailClient = Helper.GetXmlAttrValue(CompanyNode, "UseEmailClient", false, true);
                    Helper.WriteLogMessage("Use Email Client: ".PadRight(Helper.paddCnt, ' ') + Helper.CoUsesEmailClient);

                    XmlNode CredentialsNode = Helper.GetXmlNode(xmlDoc, "//DocumentServices/Credentials", "Credentials", true);
                    Helper.WriteLogMessage("Retrieved CredentialsNode node");

                    // Credentials
                    Helper.ClientServer = Helper.GetXmlNodeValue(CredentialsNode.SelectSingleNode("ClientServer"), "ClientServer", true, false);
                    // Client/server, port, address, server, INI and WRK values are all read from
                    // the Credentials element and stored on Helper rather than on this control.
                    Helper.WriteLogMessage("Client/Server: ".PadRight(Helper.paddCnt, ' ') + Helper.ClientServer);

                    Helper.PortNumber = Helper.GetXmlNodeValue(CredentialsNode.SelectSingleNode("PortNumber"), "PortNumber", true, String.Empty);
                    Helper.WriteLogMessage("Port variable: ".PadRight(Helper.paddCnt, ' ') + Helper.PortNumber);
                    
                    Helper.IpAddress = Helper.GetXmlNodeValue(CredentialsNode.SelectSingleNode("ipAddress"), "ipAddress", true, String.Empty);
                    Helper.WriteLogMessage("IP variable: ".PadRight(Helper.paddCnt, ' ') + Helper.IpAddress);

                    Helper.Server = Helper.GetXmlNodeValue(CredentialsNode.SelectSingleNode("Server"), "Server", true, string.Empty);
                    Helper.WriteLogMessage("Server variable: ".PadRight(Helper.paddCnt, ' ') + Helper.Server);

                    Helper.IniFile = Helper.GetXmlNodeValue(CredentialsNode.SelectSingleNode("IniFile"), "IniFile", true, String.Empty);
                    Helper.WriteLogMessage("INI variable: ".PadRight(Helper.paddCnt, ' ') + Helper.IniFile);

                    Helper.WrkFile = Helper.GetXmlNodeValue(CredentialsNode.SelectSingleNode("WrkFile"), "WrkFile", true, String.Empty);
                    Helper.WriteLogMessage("WRK variable: ".PadRight(Helper.paddCnt, ' ') + Helper.WrkFile);

                    // Get process options...
                    XmlNode ProcessOptionsNode = Helper.GetXmlNode(xmlDoc, "//DocumentServices/DocumentDetails/ProcessOptions", "ProcessOptions", true);
                    Helper.WriteLogMessage("Retrieved ProcessOptionsNode node");

                    ProcessPrint = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("Print"), "Print", false, false);
                    Helper.WriteLogMessage("Print: ".PadRight(Helper.paddCnt, ' ') + ProcessPrint.ToString());

                    ProcessPreview = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("Preview"), "Preview", false, false);
                    Helper.WriteLogMessage("Preview: ".PadRight(Helper.paddCnt, ' ') + ProcessPreview.ToString());

                    PreviewOnly = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("PreviewOnly"), "PreviewOnly", false, false);
                    Helper.WriteLogMessage("PreviewOnly: ".PadRight(Helper.paddCnt, ' ') + PreviewOnly.ToString());

                    // Printing via printers multi-node selection
                    // If we're not printing anyway there is no point in bothering to analyse the printers node.
                    if (ProcessPrint || ProcessPreview)
                    {

                        // Printers are parsed for preview too, because ShowReportInPreview copies
                        // this list for the viewer's print() call. The element may hold no Printer
                        // entries, which gives an empty list.
                        XmlNode printersNode = Helper.GetXmlNode(xmlDoc, "//DocumentServices/DocumentDetails/ProcessOptions/Printers", "Printers", true);
                        Helper.WriteLogMessage("Retrieved PrintersNode node");
                        XmlNodeList printerNodeList = printersNode.SelectNodes("Printer");   // no mandatory checking as there are clients out there with down level XML support by this VB VS.Net assembly
                        Helper.WriteLogMessage("Printers count: ".PadRight(Helper.paddCnt, ' ') + printerNodeList.Count.ToString());

                        foreach (XmlNode pN in printerNodeList)
                        {
                            // The printer name is the element's text; an empty name is kept here
                            // and skipped later by PrintDocument.
                            string pName = pN.InnerText;

                            // Copies defaults to 1 when the attribute is missing or not a number,
                            // so "abc" gives 1, but a parsed "0" is kept as 0. Collate defaults to
                            // true. bool.TryParse accepts only true or false, in any case, so
                            // "yes" also gives true.
                            Int16 pCopies = 1;
                            if (pN.Attributes.GetNamedItem("Copies") != null)   // this is an optional attribute
                            {
                                if (Int16.TryParse(pN.Attributes.GetNamedItem("Copies").Value, out pCopies) == false)
                                {
                                    pCopies = 1;    // by default
                                }
                            }

                            bool pCollate = true;
                            if (pN.Attributes.GetNamedItem("Collate") != null)   // this is an optional attribute
                            {
                                if (bool.TryParse(pN.Attributes.GetNamedItem("Collate").Value, out pCollate) == false)
                                {
                                    pCollate = true;    // by default
                                }
                            }

                            // Entries keep document order, which is the order PrintDocument prints
                            // them in.
                            Printers.Add(new sPrinter(pName, pCopies, pCollate));
                            Helper.WriteLogMessage(string.Format("Print {0} copies to {1} with collation '{2}'", 
                                                    pCopies, pName, pCollate));
                        }
                    }

                    ProcessEmail = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("Email"), "Email", false, false);
                    Helper.WriteLogMessage("Email: ".PadRight(Helper.paddCnt, ' ') + ProcessEmail.ToString());
                    // Email fields are read only when email is on. For the address and the program
                    // path, the third argument is the flag that calls for them, not a constant.
                    if (ProcessEmail)
                    {
                        EmailUsingCrystal = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("EmailUsingCrystal"), "EmailUsingCrystal", false, false);
                        Helper.WriteLogMessage("Email using Crystal: ".PadRight(Helper.paddCnt, ' ') + EmailUsingCrystal);
                        
                        EmailAddress = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("EmailAddress"), "EmailAddress", ProcessEmail, string.Empty);
                        Helper.WriteLogMessage("Email address: ".PadRight(Helper.paddCnt, ' ') + EmailAddress);
                        
                        EmailSubject = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("EmailSubject"), "EmailSubject", false, string.Empty);
                        Helper.WriteLogMessage("Email subject: ".PadRight(Helper.paddCnt, ' ') + EmailSubject);
                        
                        EmailUsingOther = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("EmailUsingOther"), "EmailUsingOther", false, false);
                        Helper.WriteLogMessage("Email using 3rd party app: ".PadRight(Helper.paddCnt, ' ') + EmailUsingOther);
                        
                        OtherApplication = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("OtherApplication"), "OtherApplication", EmailUsingOther, string.Empty);
                        Helper.WriteLogMessage("3rd party application: ".PadRight(Helper.paddCnt, ' ') + OtherApplication);
                    }

                    // The fax contact and number are read only when faxing is on.
                    ProcessFax = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("Fax"), "Fax", false, false);
                    Helper.WriteLogMessage("Fax: ".PadRight(Helper.paddCnt, ' ') + ProcessFax.ToString());
                    if (ProcessFax)
                    {
                        FaxContact = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("FaxContact"), "FaxContact", false, string.Empty);
                        Helper.WriteLogMessage("FaxContact: ".PadRight(Helper.paddCnt, ' ') + FaxContact);
                        
                        FaxNumber = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("FaxNumber"), "FaxNumber", false, string.Empty);
                        Helper.WriteLogMessage("FaxNumber: ".PadRight(Helper.paddCnt, ' ') + FaxNumber);
                    }

                    SubjectString = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("CustomSubject"), "CustomSubject", false, string.Empty);
                    Helper.WriteLogMessage("CustomSubject: ".PadRight(Helper.paddCnt, ' ') + SubjectString);
                    
                    PrintFileString = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("CustomPrintFile"), "CustomPrintFile", false, string.Empty);
                    Helper.WriteLogMessage("CustomPrintFile: ".PadRight(Helper.paddCnt, ' ') + PrintFileString);

                    // Get the encryption options

                    // Get the PDF encryption level
                    string PdfEncryption = Helper.GetXmlNodeValue(xmlDoc, "//DocumentServices/PrintFlags", "PrintFlags", false, string.Empty);
                    // PrintFlags holds hex text in which each pair of hex digits becomes one
                    // character. A 6-digit value gives 3 characters, and an odd final digit is
                    // ignored. A pair that is not hex makes byte.Parse throw and fails the parse.
                    Helper.WriteLogMessage("Retrieved PrintFlagsNode node");
                    string PdfString = string.Empty;
                    if (string.IsNullOrEmpty(PdfEncryption) == false)
                    {
                        int index = 0;
                        for (int count = 0; count < PdfEncryption.Length / 2; count++)
                        {
                            string HexValue = new string(new char[] { PdfEncryption[index], PdfEncryption[index + 1] });
                            byte b = byte.Parse(HexValue, System.Globalization.NumberStyles.HexNumber);
                            PdfString += ((char)b).ToString();
                            index += 2;
                        }
                    }

                    // Parse the hex string
                    char[] spliter = new char[] { ';' };
                    // The decoded text is split on ';' with empty parts dropped. The first part is
                    // the level, the second the master password and the third the user password.
                    // "2;m;u" gives level 2 with both passwords, but "2;;u" gives master "u" and
                    // no user password. A level that is not a number gives 0.
                    string[] PdfParts = PdfString.Split(spliter, StringSplitOptions.RemoveEmptyEntries);
                    if (PdfParts.Length > 0)
                    {
                        int.TryParse(PdfParts[0], out PdfEncrypt.EncryptLevel);

                        if (PdfParts.Length > 1) { PdfEncrypt.MasterPassword = PdfParts[1]; }
                        else { PdfEncrypt.MasterPassword = string.Empty; }

                        if (PdfParts.Length > 2) { PdfEncrypt.UserPassword = PdfParts[2]; }
                        else { PdfEncrypt.UserPassword = string.Empty; }
                    }
                    Helper.WriteLogMessage("PDF Encryption Level: ".PadRight(Helper.paddCnt, ' ') + PdfEncrypt.EncryptLevel);
                    // Only the fact that a master password exists is logged, never its value.
                    if (string.IsNullOrEmpty(PdfEncrypt.MasterPassword) == false)
                    {
                        Helper.WriteLogMessage("PDF Encryption password supplied");
                    }

                    // Determine if we can allow the user to change the attachment type 
                    // from RPT to the other formats
                    AllowChangeAttachType = Helper.GetXmlNodeValue(ProcessOptionsNode.SelectSingleNode("AllowChangeAttachFormat"), 
                                "AllowChangeAttachFormat", false, false);
                    // The attachment-format flag decides in email() whether formEmailLight is
                    // shown or the report is sent directly.
                    Helper.WriteLogMessage("AllowChangeAttachFormat: ".PadRight(Helper.paddCnt, ' ') + AllowChangeAttachType);
                    
                    // Determine if the control will use the new SQL drivers
                    UseSQLDriver = Helper.GetXmlNodeValue(xmlDoc, "//DocumentServices/UseSqlDriver", "UseSqlDriver", false, false);
                    // Unlike the other options, UseSqlDriver is read from the DocumentServices
                    // root, not from ProcessOptions.
                    Helper.WriteLogMessage("UseSQLDriver: ".PadRight(Helper.paddCnt, ' ') + UseSQLDriver);

                    if (UseSQLDriver)
                    {
                        // B0914940 - if this is TRUE, a report has been saved for SQL
                        ReportSavedForSql = Helper.GetXmlNodeValue(xmlDoc, "//DocumentServices/ReportSavedForSql", "ReportSavedForSql", false, false);
                        Helper.WriteLogMessage("ReportSavedForSql: ".PadRight(Helper.paddCnt, ' ') + ReportSavedForSql);

                        // Get the SQL optimization options
                        XmlNode xnOptimization = Helper.GetXmlNode(xmlDoc, "//DocumentServices/SRSOptimization", "SRSOptimization", false);

                        // The SQL settings come from SRSOptimization. An Authentication value of 2
                        // selects Windows integrated security. Any other value, including a
                        // missing one read as 0, selects a SQL login with the user id and password
                        // below.
                        SQLConnectionMethod = Helper.GetXmlNodeValue(xnOptimization.SelectSingleNode("ConnnectionMethod"), "ConnnectionMethod", false, 0);

                        SQLAuthenticationMethod = Helper.GetXmlNodeValue(xnOptimization.SelectSingleNode("Authentication"), "Authentication", false, 0);
                        SQLWindowIntergratedSecurity = SQLAuthenticationMethod == 2;

                        SQLServerName = Helper.GetXmlNodeValue(xnOptimization.SelectSingleNode("SQLServerName"), "SQLServerName", false, string.Empty);
                        SRSDatabaseName = Helper.GetXmlNodeValue(xnOptimization.SelectSingleNode("DatabaseName"), "DatabaseName", false, string.Empty);
                        ConnectionString = Helper.GetXmlNodeValue(xnOptimization.SelectSingleNode("ConnectionString"), "ConnectionString", false, string.Empty);

                        SQLDSNName = Helper.GetXmlNodeValue(xnOptimization.SelectSingleNode("DSNName"), "DSNName", false, string.Empty);
                        SQLUserName = Helper.GetXmlNodeValue(xnOptimization.SelectSingleNode("UserId"), "UserId", false, string.Empty);
                        SQLPassword = Helper.GetXmlNodeValue(xnOptimization.SelectSingleNode("Password"), "Password", false, string.Empty);

                        // Replace removes every "_SRS" in the name, so "Data_SRS" becomes "Data".
                        // The result is the database passed to the server check.
                        DatabaseName = SRSDatabaseName.Replace("_SRS", "");

                        // if we're doing a preview, we won't be using this property, the xml will already
                        // contain the same table joins
                        if (Helper.PrintReport == false)
                        {
                            // For report printing, the joins come from the report control file
                            // below instead.
                            TableJoins = Helper.GetXmlNodeValue(xmlDoc.SelectSingleNode("//DocumentServices/SqlTableJoins"), "SqlTableJoins", false, string.Empty);
                        }
                    }

                    // V7.0 - 6.19.2009 - Check if we are printing a report
                    if (Helper.PrintReport)
                    {
                        // The paper size defaults to 2 for reports, the same value set at the top
                        // of the parse, and is passed to both report-mode data source setups.
                        ReportPaperSize = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("ReportPageSize"), "ReportPageSize", false, 2);

                        // The control file is XML text carried inside the node. When it contains
                        // //ReportControl/TableJoins, that element's outer XML becomes TableJoins,
                        // and CreateDocumentFile finds it again with //TableJoins.
                        string ControlString = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("ReportControlFile"), "ReportControlFile", false, string.Empty);
                        if (string.IsNullOrEmpty(ControlString) == false) 
                        {
                            XmlDocument xmlControl = new XmlDocument();
                            xmlControl.LoadXml(ControlString);
                            if (xmlControl.SelectSingleNode("//ReportControl/TableJoins") != null)
                            {
                                TableJoins = Helper.GetXmlNode(xmlControl, "//ReportControl/TableJoins", "TableJoins", false).OuterXml;
                            }
                        }
                        // v7.0.0.6 - 07.23.2009
                        XmlCOMPRF = new XmlDocument();
                        // A new, empty XmlCOMPRF document is made for each report and filled only
                        // when ReportCOMPRF has text. The report-mode data source setup then hands
                        // it to SRS_COMPRF.
                        string strCOMPRF = Helper.GetXmlNodeValue(DocumentDetailsNode.SelectSingleNode("ReportCOMPRF"), "ReportCOMPRF", false, string.Empty);
                        if (string.IsNullOrEmpty(strCOMPRF) == false)
                        {
                            XmlCOMPRF.LoadXml(strCOMPRF);
                        }
                    }
                }
              }
            catch
            {
                throw;
            }
            finally
            {
                xmlDoc = null;
                // For an existing input file, the deletion happens whether parsing succeeded or
                // failed, so each input path can be used only once.
                File.Delete(XmlInput);
            }
        }

        /// <summary>
        /// Prints the input report document using the printers nominated in the XML document
        /// </summary>
        private void PrintDocument()
        {
            try
            {
                // Prints the working document to the printer list parsed from the XML.
                PrintDocument(_ReportDocument, Printers);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Wraps one printer, such as the one chosen in the print dialog, in a list and prints the
        /// working document to it.
        /// </summary>
        private void PrintDocument(string _PrinterName, Int16 _Copies, bool _Collate)
        {
            try
            {
                List<sPrinter> PrintersToUse = new List<sPrinter>();
                PrintersToUse.Add(new sPrinter(_PrinterName, _Copies, _Collate));
                PrintDocument(_ReportDocument, PrintersToUse);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Prints the input report document using the printers nominated in the list
        /// </summary>
        private void PrintDocument(ReportDocument printDocument, List<sPrinter> PrintersToUse)
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.PrintDocument");

                for (int count = 0; count < PrintersToUse.Count; count++)
                {
                    // Empty names are skipped silently, and "{No Printer}" in any case is logged
                    // and skipped. "{Crystal printer}" prints through the report's own printer
                    // setup with the entry's copies and no collation; page numbers 0 and 0 ask for
                    // all pages.
                    if (string.IsNullOrEmpty(PrintersToUse[count].Name) == false)
                    {
                        if (string.Compare(PrintersToUse[count].Name, "{No Printer}", true) == 0)
                        {
                            Helper.WriteLogMessage("  Ignoring printer: " + PrintersToUse[count].Name);
                        }
                        else
                        {
                            Helper.WriteLogMessage("   Printing to printer: " + PrintersToUse[count].Name);

                            // A fresh default PageSettings is used only by the fallback print call
                            // below.
                            System.Drawing.Printing.PageSettings mPageSettings = new System.Drawing.Printing.PageSettings();

                            // v7.0.0.7 - 11.22.2009 - Add support for setting the correct printer
                            System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
                            if (string.Compare(PrintersToUse[count].Name, "{Crystal printer}", true) == 0)
                            {
                                printDocument.PrintToPrinter(PrintersToUse[count].Copies, false, 0, 0);
                            }
                            else
                            {
                                // Any other name is a real printer, and its settings carry the
                                // name, copies, collation and all pages.
                                printerSettings.PrinterName = PrintersToUse[count].Name;
                                printerSettings.Copies = PrintersToUse[count].Copies;
                                printerSettings.Collate = PrintersToUse[count].Collate;
                                printerSettings.PrintRange = System.Drawing.Printing.PrintRange.AllPages;

                                // The print library is tried first. If it throws for any reason,
                                // the document goes to the same printer through the engine's own
                                // print call with the default page settings.
                                try
                                {
                                    ISCDReportClientDocument clientDoc = printDocument.ReportClientDocument;
                                    SRS_Print_Library Srs_Print_Lib = new SRS_Print_Library();
                                    Srs_Print_Lib.PrintToPDFprinter(printerSettings, printDocument, clientDoc);
                                }
                                catch
                                {
                                    printDocument.PrintToPrinter(printerSettings, mPageSettings, false);
                                }
                            }
                        }
                    }
                }
                Helper.WriteLogMessage("   Document print complete");
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Restores the application to the saved location
        /// </summary>
        private void RestoreCurrentLocation()
        {
            try
            {
                Helper.WriteLogMessage("Restoring location");
                string localPath = System.Environment.CurrentDirectory;
                Helper.WriteLogMessage("CurrentPath:  " + localPath);
                // The directory is changed only when the current one differs from the saved path
                // by a case-sensitive comparison. CurrentPath must have been saved earlier in the
                // call.
                if (string.Compare(localPath, CurrentPath) != 0)
                {
                    System.IO.Directory.SetCurrentDirectory(CurrentPath);
                    localPath = System.Environment.CurrentDirectory;
                    Helper.WriteLogMessage("CurrentPath:  " + localPath);
                }
            }
            catch
            {
                throw;
            }            
        }

        /// <summary>
        /// Sets up the correct viewer for the Crystal report archive
        /// </summary>
        /// <param name="AddToTabControl">If this is TRUE it is added to the tab control, otherwise it is added to the form</param>
        private void SetArchiveViewerRPT(bool AddToTabControl)
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.SetArchiveViewerRPT");

                // Adding the viewer to a new parent moves it there, so it sits either on the RPT
                // tab page for dual view or directly on this control.
                if (AddToTabControl) 
                { 
                    tpRPT.Controls.Add(crvPreview); 
                } 
                else 
                { 
                    this.Controls.Add(crvPreview); 
                }

                crvPreview.Dock = DockStyle.Fill;
                crvPreview.Visible = true;

                Helper.WriteLogMessage("Previewing archived document");
                // ShowReportInPreview copies the printer list, which ParseXml left empty for
                // archive calls. print() on an archived report therefore uses the default printer
                // from the archive XML, or the dialog when none is set.
                ShowReportInPreview(ArchiveRPTFileName);
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Sets up the correct viewer for the PDF archive
        /// </summary>
        /// <param name="AddToTabControl">If this is TRUE it is added to the tab control, otherwise it is added to the form</param>
        private void SetArchiveViewerPDF(bool AddToTabControl)
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.SetArchiveViewerPDF");

                if (AddToTabControl)
                {
                    tpPDF.Controls.Add(webPreview);
                }
                else
                {
                    this.Controls.Add(webPreview);
                }

                webPreview.Dock = DockStyle.Fill;
                webPreview.Visible = true;
                // The browser fills its parent and is navigated to the archived PDF path checked
                // earlier in PreviewFromArchive.
                webPreview.Navigate(ArchivePDFFileName); 
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Opens and shows the report in the preview
        /// </summary>
        /// <param name="ReportPath">Report file name to display - if empty, the preview is cleared</param>
        private void ShowReportInPreview(string ReportPath)
        {
            try
            {
                Helper.WriteLogMessage("DraroVik.PreviewControl.ShowReportInPreview");

                // Setup the callback printer for the preview...
                PreviewPrinters = new List<sPrinter>();
                // PreviewPrinters is rebuilt each time as a copy of the current Printers list.
                // Because sPrinter is a struct, the entries are independent copies. A null
                // Printers list gives an empty preview list.
                if (Printers != null)
                {
                    for (int count = 0; count < Printers.Count; count++)
                    {
                        PreviewPrinters.Add(Printers[count]);
                    }
                }

                
                // An empty path only detaches the viewer's source. The previous preview document
                // stays open until a new file replaces it or the control is unloaded.
                if (string.IsNullOrEmpty(ReportPath))
                {
                    crvPreview.ReportSource = null;
                }
                else
                {
                    // The old preview document is closed before the new file is loaded, and the
                    // viewer is pointed at the new document only after Load returns.
                    ClosePreviewReportDocument();
                    _PreviewReportDocument = new ReportDocument();
                    _PreviewReportDocument.Load(ReportPath);
                    crvPreview.ReportSource = _PreviewReportDocument;
                }
                
                Helper.WriteLogMessage("Report source set to: " + (string.IsNullOrEmpty(ReportPath) ? "Nothing" : ReportPath));
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Stores the current process location - so that it may be restored later
        /// </summary>
        private void StoreCurrentLocation()
        {
            try
            {
                Helper.WriteLogMessage("Storing current location");
                // Captures the process-wide working directory, which RestoreCurrentLocation
                // compares against and restores at the end of the call.
                CurrentPath = System.Environment.CurrentDirectory;
                Helper.WriteLogMessage("CurrentPath:  " + CurrentPath);
            }
            catch
            {
                throw;
            }
        }


        
        /// <summary>
        /// After the first call the cached result is reused: a valid runtime returns at once, and
        /// an invalid one throws the runtime-missing message each time. The done flag is set before
        /// the checks run, so a check that throws on the first call leaves RunTimeValid false, and
        /// later calls fail the same way without checking again.
        /// </summary>
        private void CheckRuntime()
        {
            try
            {
                if (RunTimeCheckDone)
                {
                    if (RunTimeValid == false)
                    {
                        throw new System.InvalidProgramException("The Crystal Runtime for BELMEVEL Reporting Services has not been installed. Please ensure BELMEVEL Reporting Services has been installed.");
                    }
                    else
                    {
                        return;
                    }
                }

                // Set the flag to show that the check has been completed
                RunTimeCheckDone = true;
                
                // Check if the CR 2008 runtimes have been installed...
                CheckIfCR2008RuntimeIsInstalled();
                // Runs only after the Crystal check succeeded, because that check throws when the
                // assembly is missing.
                CheckJavaRuntimeInstalled();

                // Set the runtime status
                RunTimeValid = CR2008Valid && JavaValid;

            }
            catch
            {
                throw;
            }
        }

        private void CheckIfCR2008RuntimeIsInstalled()
        {
            CR2008Valid = false;

            try
            {
                // Loading the engine assembly by its full strong name shows whether the matching
                // runtime is installed. A missing file becomes an InvalidProgramException, while
                // other load errors propagate unchanged.
                System.Reflection.Assembly.Load("CrystalDecisions.CrystalReports.Engine, Version=12.0.2000.0, Culture=neutral,PublicKeyToken=692fbea5521e1304");
                CR2008Valid = true;
            }
            catch (FileNotFoundException)
            {
                throw new System.InvalidProgramException("The Crystal Runtime for BELMEVEL Reporting Services has not been installed. Please ensure BELMEVEL Reporting Services has been installed.");
            }
        }

        private void CheckJavaRuntimeInstalled()
        {
            JavaValid = false;
            try
            {
                // Either Java registry key under the local machine hive counts as an installed
                // Java runtime. With neither present, an InvalidProgramException is thrown and
                // JavaValid stays false.
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\JavaSoft\Java Web Start");
                if (regKey == null)
                {
                    regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\JavaSoft\Prefs");
                }

                if (regKey == null)
                {
                    throw new System.InvalidProgramException("The Java Runtime for BELMEVEL Reporting Services has not been installed. Please ensure BELMEVEL Reporting Services has been installed.");
                }

                JavaValid = true;
            }
            catch 
            {
                throw;
            }
        }

        #endregion

        /// <summary>
        /// One print target: a printer name or one of the special names "{No Printer}" and
        /// "{Crystal printer}", the number of copies, and whether copies are collated. As a struct,
        /// it is copied by value into each list.
        /// </summary>
        private struct sPrinter
        {
            internal string Name;
            internal Int16 Copies;
            internal bool Collate;

            /// <summary>
            /// Initializes a new instance of the <see cref="sPrinter"/> structure.
            /// </summary>
            /// <param name="name">The name.</param>
            /// <param name="copies">The copies.</param>
            /// <param name="collate">if set to <c>true</c> collate copies of document.</param>
            internal sPrinter(string name, Int16 copies, bool collate)
            {
                this.Name = name;
                this.Copies = copies;
                this.Collate = collate;
            }
        }

        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only the designer's component container is disposed here. The report documents are
            // closed by UnLoadSrsControl, UserControlDestroyed and the finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.crvPreview = new CrystalDecisions.Windows.Forms.CrystalReportViewer();
            this.tabPreview = new System.Windows.Forms.TabControl();
            this.tpPDF = new System.Windows.Forms.TabPage();
            this.tpRPT = new System.Windows.Forms.TabPage();
            this.webPreview = new System.Windows.Forms.WebBrowser();
            this.crvHidden = new CrystalDecisions.Windows.Forms.CrystalReportViewer();
            this.tabPreview.SuspendLayout();
            this.SuspendLayout();
            // 
            // crvPreview
            // 
            this.crvPreview.ActiveViewIndex = -1;
            this.crvPreview.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.crvPreview.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.crvPreview.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.crvPreview.CachedPageNumberPerDoc = 10;
            this.crvPreview.Cursor = System.Windows.Forms.Cursors.Default;
            this.crvPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.crvPreview.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.crvPreview.Location = new System.Drawing.Point(0, 0);
            this.crvPreview.Name = "crvPreview";
            this.crvPreview.ReuseParameterValuesOnRefresh = true;
            this.crvPreview.ShowCloseButton = false;
            this.crvPreview.ShowGroupTreeButton = false;
            this.crvPreview.ShowPrintButton = false;
            this.crvPreview.ShowTextSearchButton = false;
            this.crvPreview.Size = new System.Drawing.Size(622, 496);
            this.crvPreview.TabIndex = 0;
            this.crvPreview.ToolPanelView = CrystalDecisions.Windows.Forms.ToolPanelViewType.None;
            // 
            // tabPreview
            // 
            this.tabPreview.Controls.Add(this.tpPDF);
            this.tabPreview.Controls.Add(this.tpRPT);
            this.tabPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabPreview.Location = new System.Drawing.Point(0, 0);
            this.tabPreview.Name = "tabPreview";
            this.tabPreview.SelectedIndex = 0;
            this.tabPreview.Size = new System.Drawing.Size(622, 496);
            this.tabPreview.TabIndex = 1;
            // 
            // tpPDF
            // 
            this.tpPDF.Location = new System.Drawing.Point(4, 22);
            this.tpPDF.Name = "tpPDF";
            this.tpPDF.Padding = new System.Windows.Forms.Padding(3);
            this.tpPDF.Size = new System.Drawing.Size(614, 470);
            this.tpPDF.TabIndex = 0;
            this.tpPDF.Text = "Portable document format";
            this.tpPDF.UseVisualStyleBackColor = true;
            // 
            // tpRPT
            // 
            this.tpRPT.Location = new System.Drawing.Point(4, 22);
            this.tpRPT.Name = "tpRPT";
            this.tpRPT.Padding = new System.Windows.Forms.Padding(3);
            this.tpRPT.Size = new System.Drawing.Size(614, 470);
            this.tpRPT.TabIndex = 1;
            this.tpRPT.Text = "Crystal document format";
            this.tpRPT.UseVisualStyleBackColor = true;
            // 
            // webPreview
            // 
            this.webPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webPreview.Location = new System.Drawing.Point(0, 0);
            this.webPreview.MinimumSize = new System.Drawing.Size(20, 20);
            this.webPreview.Name = "webPreview";
            this.webPreview.Size = new System.Drawing.Size(622, 496);
            this.webPreview.TabIndex = 2;
            // 
            // crvHidden
            // 
            this.crvHidden.ActiveViewIndex = -1;
            this.crvHidden.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.crvHidden.CachedPageNumberPerDoc = 10;
            this.crvHidden.Cursor = System.Windows.Forms.Cursors.Default;
            this.crvHidden.Dock = System.Windows.Forms.DockStyle.Fill;
            this.crvHidden.Location = new System.Drawing.Point(0, 0);
            this.crvHidden.Name = "crvHidden";
            this.crvHidden.Size = new System.Drawing.Size(622, 496);
            this.crvHidden.TabIndex = 0;
            this.crvHidden.Visible = false;
            // 
            // PreviewControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.crvHidden);
            this.Controls.Add(this.crvPreview);
            this.Controls.Add(this.webPreview);
            this.Controls.Add(this.tabPreview);
            this.Name = "PreviewControl";
            this.Size = new System.Drawing.Size(622, 496);
            this.tabPreview.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
   }
}
