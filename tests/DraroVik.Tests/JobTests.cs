/*
 * Tests that drive PreviewControl through the entry points its host calls, one job per test. Each
 * job is fed an XML input file built by the TestHost helpers in a fresh work folder. Every control
 * call goes through Run, and the tests check what comes back: an empty string for success, a file
 * path for PDF jobs, and "Exception: " plus a message for failures. They also check the files left
 * or removed, the viewer text, the print jobs added, and the mail in the outbox. Archive and
 * ArchiveInput build an archived document that the archive tests then reopen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using static DraroVik.Tests.TestHost;

namespace DraroVik.Tests
{
    /// <summary>
    /// One test a job, through PreviewControl as the host calls it
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates this class for each test and disposes it afterwards, so DisposeControls
        /// runs once after every test, through Run like the other control calls.
        /// </summary>
        public void Dispose()
        {
            Run(DisposeControls);
        }

        /// <summary>
        /// With an empty Printers list, a later call to print has no preview printer to use and
        /// falls back to DefaultPrinter, as
        /// PrintSendsThePreviewToThePreviewPrintersElseTheDefaultPrinter shows.
        /// </summary>
        private const string Preview = "<Preview>true</Preview><Printers />";
        /// <summary>
        /// The email tests expect this address in the To header of the mail and in the EmailTo
        /// element handed to the other mail program.
        /// </summary>
        private const string Email = "<Email>true</Email><EmailAddress>accounts@example.com</EmailAddress>";

        [Fact]
        public void CreateDocumentPreviewsTheDataInTheViewer()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            string input = Input(work, Preview);

            // A preview job returns an empty string. The input XML is then expected to be gone.
            Assert.Equal("", Run(() => control.CreateDocument(input, "")));
            Assert.False(File.Exists(input));
            string shown = ViewerText(control);
            // The default input makes the report INV_100042.rpt, and the viewer text starts with
            // that name followed by the header and line rows of the data.
            Assert.StartsWith("INV_100042.rpt", shown);
            Assert.Contains("InvoiceNo = 100042, Customer = Bayside Bikes", shown);
            Assert.Contains("StockCode = B220, Quantity = 5, Price = 12.25", shown);
        }

        [Fact]
        public void CreateDocumentPrintsToEachPrinter()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            // The print jobs are captured before the run, so that NewPrintJobs counts only the
            // jobs that this CreateDocument adds.
            string[] first = PrintJobs("DraroVik_PDF"), second = PrintJobs("DraroVik_PDF2");
            string printers = "<Print>true</Print><Printers><Printer Copies=\"2\">DraroVik_PDF</Printer><Printer>{No Printer}</Printer>" +
                              "<Printer>DraroVik_PDF2</Printer><Printer>{Crystal printer}</Printer></Printers>";

            Assert.Equal("", Run(() => control.CreateDocument(Input(work, printers), "")));
            // {Crystal printer} is the default printer, DraroVik_PDF
            Assert.Equal(2, NewPrintJobs("DraroVik_PDF", first));
            // Only the two named printers are counted. The {No Printer} entry adds no job to
            // either of them.
            Assert.Equal(1, NewPrintJobs("DraroVik_PDF2", second));
        }

        [Fact]
        public void CreateDocumentEmailReturnsThePdfEncryptedPerPrintFlags()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            // Each character is written as two hex digits of its code. For example, '2' becomes 32
            // and ';' becomes 3B, so the flags start "323B6D". The asserts below show the result:
            // no password is refused, and "user" opens the file.
            string flags = string.Concat("2;master;user".Select(c => ((int)c).ToString("X2")));

            string pdf = Run(() => control.CreateDocument(Input(work, Email, root: "<PrintFlags>" + flags + "</PrintFlags>"), ""));
            // An email job returns the PDF it exported into the work folder, named after type and
            // number.
            Assert.Equal(Path.Combine(work, "INV_100042.pdf"), pdf);
            Assert.ThrowsAny<Exception>(() => PdfReader.Open(pdf, PdfDocumentOpenMode.Import));
            using (PdfDocument document = PdfReader.Open(pdf, "user", PdfDocumentOpenMode.Import)) Assert.Equal(1, document.PageCount);

            // Without PrintFlags, the same job gives a PDF that opens with no password.
            pdf = Run(() => control.CreateDocument(Input(work, Email), ""));
            using (PdfDocument document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import)) Assert.Equal(1, document.PageCount);
        }

        [Fact]
        public void CreateDocumentHandsTheEmailXmlToTheOtherMailProgram()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            string program = Path.Combine(work, "mailer.sh");
            // The script copies its first argument to handed.xml, so the test can read whatever
            // file the control passes to the other mail program. chmod makes the script runnable
            // on a Unix host.
            File.WriteAllText(program, "#!/bin/sh\ncp \"$1\" \"" + work + "/handed.xml\"\n");
            Process.Start("chmod", "+x " + program).WaitForExit();

            string options = Email + "<EmailSubject>Invoice</EmailSubject><EmailUsingOther>true</EmailUsingOther><OtherApplication>" + program + "</OtherApplication>";
            // CreateDocument returns an empty string here, not the PDF path, because
            // EmailUsingOther hands the mail to OtherApplication.
            Assert.Equal("", Run(() => control.CreateDocument(Input(work, options), "")));
            // The script may still be running when CreateDocument returns, so the test polls up to
            // 100 times at 100 ms, about ten seconds, for the copied file.
            for (int wait = 0; wait < 100 && !File.Exists(Path.Combine(work, "handed.xml")); wait++) Thread.Sleep(100);
            XmlDocument handed = new XmlDocument();
            handed.Load(Path.Combine(work, "handed.xml"));
            Assert.Equal("accounts@example.com", handed.SelectSingleNode("/BELMEVELEmail/EmailTo").InnerText);
            Assert.Equal("Invoice", handed.SelectSingleNode("/BELMEVELEmail/EmailSubject").InnerText);
            // The attachment named in the handed XML is the PDF that the job wrote into the work
            // folder.
            Assert.Equal(Path.Combine(work, "INV_100042.pdf"), handed.SelectSingleNode("//Attachment").InnerText);
        }

        [Fact]
        public void CreateDocumentFaxReturnsThePdf()
        {
            string work = NewWork();
            PreviewControl control = NewControl();

            string pdf = Run(() => control.CreateDocument(Input(work, "<Fax>true</Fax><FaxNumber>5550100</FaxNumber>"), ""));
            Assert.Equal(Path.Combine(work, "INV_100042.pdf"), pdf);
            // The first four bytes must be the PDF header.
            Assert.Equal("%PDF", Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateDocumentTakesTheRowsThroughPostgreSqlAndUnloadDropsTheTables(bool printReport)
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            // SqlOptions takes the server as its {0} argument. Here "localhost" is a server that
            // can be reached, so the SQL driver is used.
            string sql = string.Format(SqlOptions, "localhost");

            // PrintReport is written through bool.ToString, giving <PrintReport>True</PrintReport>
            // or <PrintReport>False</PrintReport>.
            Assert.Equal("", Run(() => control.CreateDocument(Input(work, Preview, "<PrintReport>" + printReport + "</PrintReport>", sql), "")));
            // The document GUID is read from the control's private DocumentGuidName field. Its
            // tables are named with that GUID and an underscore as prefix.
            string previewed = Field<string>(control, "DocumentGuidName");
            // The invoice schema holds two tables, so two tables are expected under the GUID while
            // the preview is open.
            Assert.Equal(2, DocumentTables(previewed));
            Assert.Contains("Customer = Bayside Bikes", ViewerText(control));
            Assert.Contains("Generated with SQL driver", File.ReadAllText(Path.Combine(work, "log.txt")));

            // A previewed document keeps its tables until it is unloaded. With PrintReport, the
            // teardown call is UserControlDestroyed; otherwise it is UnLoadSrsControl. Either one
            // must leave no tables behind.
            Assert.Equal("", Run(() => printReport ? control.UserControlDestroyed("", "") : control.UnLoadSrsControl("", "")));
            Assert.Equal(0, DocumentTables(previewed));

            // Not previewing: the tables go at once
            Assert.EndsWith(".pdf", Run(() => control.CreateDocument(Input(work, "<Fax>true</Fax>", "<PrintReport>" + printReport + "</PrintReport>", sql), "")));
            // The fax job takes a new GUID, and that GUID must already have no tables when
            // CreateDocument returns.
            Assert.Equal(0, DocumentTables(Field<string>(control, "DocumentGuidName")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CreateDocumentFallsBackToXmlWhenTheSqlServerCannotBeReached(bool printReport)
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            // Host and port point to a place where the server cannot be reached, so the connection
            // fails and the job must still preview through the XML driver.
            string sql = string.Format(SqlOptions, "localhost:1");

            Assert.Equal("", Run(() => control.CreateDocument(Input(work, Preview, "<PrintReport>" + printReport + "</PrintReport>", sql), "")));
            Assert.Contains("Customer = Bayside Bikes", ViewerText(control));
            // The fallback is expected to be written to log.txt in the work folder.
            Assert.Contains("Switching to XML driver", File.ReadAllText(Path.Combine(work, "log.txt")));
        }

        [Fact]
        public void CreateDocumentNamesAReportAfterTheTypeAndTemplate()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            // The template is renamed to tem_sales.rpt so that the report name has a template part
            // to be built from.
            File.Move(Path.Combine(work, "template.rpt"), Path.Combine(work, "tem_sales.rpt"));

            string input = Input(work, Preview, "<PrintReport>true</PrintReport><TemplateFile>tem_sales.rpt</TemplateFile><Type>Sales Order</Type>");
            Assert.Equal("", Run(() => control.CreateDocument(input, "")));
            // The expected name joins the type "Sales Order", with its space turned into an
            // underscore, and the template name "tem_sales.rpt" without its "tem_" prefix, giving
            // Sales_Order_sales.rpt.
            Assert.StartsWith("Sales_Order_sales.rpt", ViewerText(control));
        }

        [Fact]
        public void NewDocumentSavesAnEmptyReportBesideTheSchema()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            string input = Path.Combine(work, "new.xml");
            // The input names its schema and data files, and the assert below expects both of
            // them, and the input itself, to be deleted once the report is saved.
            File.WriteAllText(input, "<DocumentServices><DocumentDetails><Type>Sales Order/Credit</Type><Folder>" + work + "</Folder>" +
                                     "<SchemaFile>invoice.xsd</SchemaFile><XmlFile>invoice.xml</XmlFile></DocumentDetails></DocumentServices>");

            string report = Run(() => control.NewDocument(input, ""));
            // The expected name is the type "Sales Order/Credit" in lower case, with the space and
            // the slash turned into underscores, followed by "_new.rpt".
            Assert.Equal(Path.Combine(work, "sales_order_credit_new.rpt"), report);
            Assert.False(File.Exists(Path.Combine(work, "invoice.xml")) || File.Exists(Path.Combine(work, "invoice.xsd")) || File.Exists(input));
            Assert.Equal("", Run(() => control.PreviewReport(report, "")));
            // The new empty report shows only its file name and the text "Documents" in the
            // viewer.
            Assert.Equal("sales_order_credit_new.rpt" + Environment.NewLine + "Documents", ViewerText(control));
        }

        [Fact]
        public void PreviewReportShowsTheFileOrSaysItIsMissing()
        {
            string work = NewWork();
            PreviewControl control = NewControl();

            Assert.Equal("", Run(() => control.PreviewReport(Path.Combine(work, "template.rpt"), "")));
            Assert.Equal("template.rpt", ViewerText(control));
            string missing = Path.Combine(work, "missing.rpt");
            // A missing report is reported in the return string, not thrown.
            Assert.Equal("Exception: The file '" + missing + "' does not exist", Run(() => control.PreviewReport(missing, "")));
        }

        [Fact]
        public void PrintSendsThePreviewToThePreviewPrintersElseTheDefaultPrinter()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            // The jobs are captured once, so the second count of 2 includes the job sent by the
            // first print.
            string[] jobs = PrintJobs("DraroVik_PDF2");

            // The preview lists DraroVik_PDF2 as a printer, so print sends the shown report there.
            Run(() => control.CreateDocument(Input(work, "<Preview>true</Preview><Printers><Printer>DraroVik_PDF2</Printer></Printers>"), ""));
            Assert.Equal("", Run(() => control.print("", "")));
            Assert.Equal(1, NewPrintJobs("DraroVik_PDF2", jobs));

            // Preview carries an empty Printers list, so print must use DefaultPrinter, which here
            // is the same DraroVik_PDF2.
            Run(() => control.CreateDocument(Input(work, Preview, "<DefaultPrinter>DraroVik_PDF2</DefaultPrinter>"), ""));
            Assert.Equal("", Run(() => control.print("", "")));
            Assert.Equal(2, NewPrintJobs("DraroVik_PDF2", jobs));
        }

        [Fact]
        public void PreviewFromArchiveShowsEachArchiveTypeInItsViewer()
        {
            string work = Archive();
            PreviewControl control = NewControl();

            // Archive type 1 is the archived report, shown in the report viewer with its data.
            Assert.Equal("", Run(() => control.PreviewFromArchive(ArchiveInput(work, 1, false), "")));
            Assert.Contains("Customer = Bayside Bikes", ViewerText(control));

            Assert.Equal("", Run(() => control.PreviewFromArchive(ArchiveInput(work, 2, true), "")));
            // The browser is read from the private webPreview field once. The later assert expects
            // the same instance to be moved into the tab.
            WebBrowser browser = Field<WebBrowser>(control, "webPreview");
            // Archive type 2 is the PDF. When PDF preview is allowed, the browser sits directly on
            // the control.
            Assert.True(Run(() => browser.Visible && browser.Parent == control));

            Assert.Equal("", Run(() => control.PreviewFromArchive(ArchiveInput(work, 3, true), "")));
            Control viewer = Field<Control>(control, "crvPreview"), tabs = Field<Control>(control, "tabPreview");
            // Archive type 3 holds both formats. They are shown in the tab control, the report
            // viewer in the tpRPT tab and the browser in the tpPDF tab.
            Assert.True(Run(() => tabs.Visible && viewer.Parent.Name == "tpRPT" && browser.Parent.Name == "tpPDF"));
        }

        [Fact]
        public void PreviewFromArchiveRefusesDeniedPdfsUnknownTypesAndMissingFiles()
        {
            string work = Archive();
            PreviewControl control = NewControl();

            // A PDF-only archive is refused when AllowPreviewPDF is false.
            Assert.Equal("Exception: You have been denied access to PDF documents in the archive viewer.",
                         Run(() => control.PreviewFromArchive(ArchiveInput(work, 2, false), "")));
            // The expected message has two spaces before the type, exactly as the control writes
            // it.
            Assert.Equal("Exception: An invalid archive type  '7' was received", Run(() => control.PreviewFromArchive(ArchiveInput(work, 7, true), "")));
            File.Delete(Path.Combine(work, "INV_100042.pdf"));
            // With the PDF deleted, type 3 reports the missing PDF and not the report.
            Assert.Equal("Exception: The file '" + Path.Combine(work, "INV_100042.pdf") + "' does not exist",
                         Run(() => control.PreviewFromArchive(ArchiveInput(work, 3, true), "")));
        }

        [Fact]
        public void CleanupArchiveClearsTheViewerAndDeletesTheFolder()
        {
            string work = Archive();
            PreviewControl control = NewControl();
            Run(() => control.PreviewFromArchive(ArchiveInput(work, 1, false), ""));

            // CleanupArchive takes the archive folder path and must delete it and empty the
            // viewer.
            Assert.Equal("", Run(() => control.CleanupArchive(work, "")));
            Assert.False(Directory.Exists(work));
            Assert.Equal("", ViewerText(control));
        }

        [Fact]
        public void LoadEnvChecksTheRuntimesOnANewControl()
        {
            PreviewControl control = NewControl();
            // LoadEnv on a control that has run no job must still return an empty string.
            Assert.Equal("", Run(() => control.LoadEnv("", "")));
        }

        [Fact]
        public void DeleteTempFolderDeletesTheFolderOfTheLastInput()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            Run(() => control.CreateDocument(Input(work, "<Fax>true</Fax>"), ""));

            // DeleteTempFolder takes no folder argument. It removes the folder of the input last
            // given to CreateDocument.
            Assert.Equal("", Run(() => control.DeleteTempFolder("", "")));
            Assert.False(Directory.Exists(work));
        }

        #region email

        [Fact]
        public void EmailThroughFormEmailLightSendsTheChosenFormatUnderTheCustomName()
        {
            // The company fragment becomes attributes of the Company element. UseEmailClient true
            // sends through formEmailLight, which offers a format choice because
            // AllowChangeAttachFormat is true.
            PreviewControl control = Previewed("UseEmailClient=\"true\"",
                "<AllowChangeAttachFormat>true</AllowChangeAttachFormat><CustomPrintFile>Invoice 100042</CustomPrintFile><CustomSubject>Your invoice</CustomSubject>");

            // email returns as soon as the dialog is open. The mail is only written once
            // SendFromDialog sends it.
            Assert.Equal("", Run(() => control.email("", "")));
            // Index 2 of cboAttachAs is HTML, the same code that ExportPreviewDocument maps to
            // .html in the RuleTests theory.
            SendFromDialog<formEmailLight>(dialog => ((ComboBox)dialog.Controls["cboAttachAs"]).SelectedIndex = 2);
            string mail = WaitForMail();
            // The client mail starts with the X-Unsent header, so it opens as an unsent draft,
            // followed by the To header.
            Assert.StartsWith("X-Unsent: 1\r\nTo: accounts@example.com\r\n", mail);
            Assert.Contains("Subject: Your invoice", mail);
            Tuple<string, byte[]> attachment = Attachment(mail);
            // The attachment takes the CustomPrintFile name with the extension of the chosen
            // format.
            Assert.Equal("Invoice 100042.html", attachment.Item1);
            Assert.Contains("<td>Bayside Bikes</td>", Encoding.UTF8.GetString(attachment.Item2));
        }

        [Fact]
        public void EmailStraightToTheClientAttachesThePdf()
        {
            // No extra options are given here, so no dialog is opened. The PDF goes straight to
            // the client under the type and number name.
            PreviewControl control = Previewed("UseEmailClient=\"true\"", "");

            Assert.Equal("", Run(() => control.email("", "")));
            string mail = WaitForMail();
            Assert.StartsWith("X-Unsent: 1\r\nTo: accounts@example.com\r\n", mail);
            Assert.Equal("INV_100042.pdf", Attachment(mail).Item1);
        }

        [Fact]
        public void EmailThroughFormEmailSendsWhatTheUserWrote()
        {
            // UseEmailClient false opens formEmail. The mail it sends has no X-Unsent header, and
            // its headers run To, Cc, Subject.
            PreviewControl control = Previewed("UseEmailClient=\"false\"", "<CustomSubject>Your invoice</CustomSubject>");

            Assert.Equal("", Run(() => control.email("", "")));
            SendFromDialog<formEmail>(dialog => { dialog.Controls["txtCC"].Text = "boss@example.com"; dialog.Controls["txtBody"].Text = "Please find it attached."; });
            string mail = WaitForMail();
            Assert.StartsWith("To: accounts@example.com\r\nCc: boss@example.com\r\nSubject: Your invoice\r\n", mail);
            Assert.Contains("Please find it attached.", mail);
            Tuple<string, byte[]> attachment = Attachment(mail);
            Assert.Equal("INV_100042.pdf", attachment.Item1);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(attachment.Item2, 0, 4));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EmailSendsTheArchivedPdfAsItIsElseTheArchivedReport(bool useEmailClient)
        {
            string work = Archive();
            PreviewControl control = NewControl();
            // The outbox is cleared first, so WaitForMail returns the mail of this job and not an
            // earlier one.
            ClearOutbox();
            Run(() => control.PreviewFromArchive(ArchiveInput(work, 2, true, "UseEmailClient=\"" + useEmailClient + "\""), ""));

            Assert.Equal("", Run(() => control.email("", "")));
            if (!useEmailClient) SendFromDialog<formEmail>(dialog => dialog.Controls["txtTo"].Text = "archive@example.com");
            string mail = WaitForMail();
            // The archive input carries no address. The client mail therefore has an empty To,
            // while formEmail sends to what the test typed.
            Assert.Contains(useEmailClient ? "To: \r\n" : "To: archive@example.com\r\n", mail);
            Tuple<string, byte[]> attachment = Attachment(mail);
            Assert.Equal("INV_100042.pdf", attachment.Item1);
            // An archived PDF is sent as it is, byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(work, "INV_100042.pdf")), attachment.Item2);

            // Both formats archived, but the PDF denied: the report that the viewer shows is sent
            ClearOutbox();
            // Type 3 with AllowPreviewPDF false shows only the report, so the mail must carry a
            // new PDF export of it. It is still a PDF, but its bytes differ from the archived
            // file.
            Run(() => control.PreviewFromArchive(ArchiveInput(work, 3, false, "UseEmailClient=\"" + useEmailClient + "\""), ""));
            Assert.Equal("", Run(() => control.email("", "")));
            if (!useEmailClient) SendFromDialog<formEmail>(dialog => dialog.Controls["txtTo"].Text = "archive@example.com");
            attachment = Attachment(WaitForMail());
            Assert.Equal("%PDF", Encoding.ASCII.GetString(attachment.Item2, 0, 4));
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(work, "INV_100042.pdf")), attachment.Item2);
        }

        /// <summary>
        /// Runs a preview job in a new work folder with the given company attributes and extra
        /// options. The outbox is cleared first so each email test sees only its own mail.
        /// </summary>
        private static PreviewControl Previewed(string company, string options)
        {
            PreviewControl control = NewControl();
            ClearOutbox();
            Assert.Equal("", Run(() => control.CreateDocument(Input(NewWork(), Preview + options, company: company), "")));
            return control;
        }

        #endregion

        /// <summary>
        /// A work folder holding an archived document: INV_100042.rpt with its data and INV_100042.pdf
        /// </summary>
        private static string Archive()
        {
            string work = NewWork();
            PreviewControl control = NewControl();
            // Preview plus Email makes the job return the exported PDF path, which the assert
            // checks. The control used here is a separate one from the control the calling test
            // uses.
            Assert.EndsWith(".pdf", Run(() => control.CreateDocument(Input(work, Preview + Email), "")));
            return work;
        }

        /// <summary>
        /// ArchiveFile carries no extension. archiveType and allowPreviewPdf are written through
        /// ToString, so archive type 3 with PDF allowed gives
        /// &lt;ArchiveType&gt;3&lt;/ArchiveType&gt;&lt;AllowPreviewPDF&gt;True&lt;/AllowPreviewPDF&gt;.
        /// </summary>
        private static string ArchiveInput(string work, int archiveType, bool allowPreviewPdf, string company = "UseEmailClient=\"true\"")
        {
            string path = Path.Combine(work, "archive.xml");
            File.WriteAllText(path, "<DocumentServices><DocumentDetails><Type>INV</Type><ArchiveType>" + archiveType + "</ArchiveType>" +
                "<AllowPreviewPDF>" + allowPreviewPdf + "</AllowPreviewPDF><ArchiveFile>INV_100042</ArchiveFile><Folder>" + work + "</Folder>" +
                "<ProcessOptions /></DocumentDetails><Credentials><Company " + company + ">A</Company></Credentials></DocumentServices>");
            return path;
        }
    }
}
