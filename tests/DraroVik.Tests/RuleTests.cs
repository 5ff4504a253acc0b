/*
 * Tests that call the lower layers directly, Helper, PdfEncrypt, formEmailLight and the SRS setup
 * classes, as well as a few PreviewControl calls. FaultTests covers how XML values are read, file
 * names for a type with a slash, a repeated email export and PreviewFromSetup on a new control.
 * RuleTests covers input validation, the attach-as export formats, the PDF encryption level and
 * the choice of email client. Static state changed here, PdfEncrypt's level and an extra file in
 * the startup folder, is restored in finally blocks so it does not reach other tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;
using PdfSharp.Pdf.IO;
using TORRANEX_SRS;
using Xunit;
using static DraroVik.Tests.TestHost;

namespace DraroVik.Tests
{
    /// <summary>
    /// The faults mended in the first commit's code: each test fails before its mend
    /// </summary>
    public class FaultTests
    {
        [Fact]
        public void AMissingAttributeIsReadAsAMissingNode()
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<Company>A</Company>");

            // The default's type sets the result type. A missing attribute that is not required
            // returns the default as given, whether a string, a bool or an int.
            Assert.Equal("EN", Helper.GetXmlAttrValue(xml.DocumentElement, "LanguageCode", false, "EN"));
            Assert.True(Helper.GetXmlAttrValue(xml.DocumentElement, "PrintCoverSheet", false, true));
            Assert.Equal(3, Helper.GetXmlAttrValue(xml.DocumentElement, "Copies", false, 3));
            // A required attribute that is absent throws a plain Exception with the same wording
            // that CreateDocument returns for a missing DocumentDetails node.
            Exception missing = Assert.Throws<Exception>(() => Helper.GetXmlAttrValue(xml.DocumentElement, "OperCode", true, string.Empty));
            Assert.Equal("Invalid XML document.  'OperCode' value is missing.", missing.Message);
        }

        [Fact]
        public void AnEmptyNumberElementIsReadAsZero()
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<DocumentDetails><ReportPageSize /></DocumentDetails>");

            // An element that is present but empty reads as 0, not as the default 2. Only a
            // missing node, which SelectSingleNode returns as null, gives the default.
            Assert.Equal(0, Helper.GetXmlNodeValue(xml.SelectSingleNode("//ReportPageSize"), "ReportPageSize", false, 2));
            Assert.Equal(2, Helper.GetXmlNodeValue(xml.SelectSingleNode("//Missing"), "Missing", false, 2));
        }

        [Fact]
        public void ASlashInTheDocumentTypeLeavesTheClientFileInTheWorkFolder()
        {
            string work = NewWork();
            PreviewControl control = NewControl();

            string pdf = Run(() => control.CreateDocument(Input(work, "<Fax>true</Fax>", "<Type>INV/CR</Type>"), ""));
            // In the name of the client file, the slash of "INV/CR" is dropped, giving INVCR, and
            // the file stays in the work folder.
            Assert.Equal(Path.Combine(work, "INVCR_100042.pdf"), pdf);
            Assert.True(File.Exists(pdf));
        }

        [Fact]
        public void EmailingTheSameDocumentTwiceReplacesTheEarlierExport()
        {
            ReportDocument report = new ReportDocument();
            report.Load(Path.Combine(NewWork(), "template.rpt"));

            // Each pass exports "Invoice 100042.pdf" into the temp folder twice: once through
            // Helper.SendEmail, and once through the private SendEmail of a shown formEmailLight,
            // called by reflection inside Run. Every pass after the first must replace an existing
            // file.
            for (int send = 0; send < 2; send++)
            {
                Helper.SendEmail(report, "accounts@example.com", "INV", "100042", "Invoice 100042", "Invoice");
                Run(() =>
                {
                    formEmailLight dialog = new formEmailLight(report, "accounts@example.com", "INV", "100042", "Invoice 100042", "Invoice");
                    dialog.Show();
                    return typeof(formEmailLight).GetMethod("SendEmail", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, null);
                });
            }
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "Invoice 100042.pdf")));
        }

        [Fact]
        public void PreviewFromSetupOnANewControlReturnsAString()
        {
            PreviewControl control = NewControl();
            // PreviewFromSetup on a control with no job must return an empty string.
            Assert.Equal("", Run(() => control.PreviewFromSetup("", "")));
        }
    }

    /// <summary>
    /// The rules and error paths that the jobs rest on
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void CreateDocumentRejectsMissingAndIncompleteInput()
        {
            string work = NewWork();
            PreviewControl control = NewControl();

            // A missing input file is reported in the return string, not thrown.
            Assert.Equal("Exception: XML Input file does not exist", Run(() => control.CreateDocument(Path.Combine(work, "none.xml"), "")));
            File.WriteAllText(Path.Combine(work, "input.xml"), "<DocumentServices><Credentials /></DocumentServices>");
            Assert.Equal("Exception: Invalid XML document.  'DocumentDetails' value is missing.",
                         Run(() => control.CreateDocument(Path.Combine(work, "input.xml"), "")));
        }

        /// <summary>
        /// The attach-as codes 0 to 4 give .rpt, .pdf, .html, .xls and .rtf. Each case gives the
        /// text its file must start with, such as the tab-separated header row for .xls.
        /// </summary>
        [Theory]
        [InlineData(0, ".rpt", "\uFEFF<?xml")]
        [InlineData(1, ".pdf", "%PDF")]
        [InlineData(2, ".html", "<html>")]
        [InlineData(3, ".xls", "InvoiceNo\tCustomer")]
        [InlineData(4, ".rtf", @"{\rtf1")]
        public void TheAttachAsChoiceSetsTheExportFormat(int attachAs, string extension, string start)
        {
            string work = NewWork();
            ReportDocument report = new ReportDocument();
            report.Load(Path.Combine(work, "template.rpt"));
            // The report is given its data through the XML driver before exporting, so the exports
            // hold the invoice rows.
            new SRS_XML_DSSetup(Path.Combine(work, "invoice.xml"), Path.Combine(work, "invoice.xsd"), ref report).SetupLegacyReportingXmlAndWebService();

            string export = Helper.ExportPreviewDocument("100042", "INV/CR", attachAs, report);
            // Here the slash of "INV/CR" becomes a space, giving "INV CR_100042", and the export
            // goes to the temp folder.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "INV CR_100042" + extension), export);
            Assert.StartsWith(start, Encoding.UTF8.GetString(File.ReadAllBytes(export)));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void TheEncryptionLevelChoosesTheKeyLength(int level)
        {
            string pdf = Helper.ExportPreviewDocument("100042", "INV", 1, new ReportDocument());
            try
            {
                // PdfEncrypt's settings are static, so the finally block sets EncryptLevel back to
                // 0. Otherwise later PDF exports in other tests would be encrypted.
                PdfEncrypt.EncryptLevel = level;
                PdfEncrypt.MasterPassword = "master";
                PdfEncrypt.UserPassword = "user";
                PdfEncrypt.EncryptPDFDocument(pdf);
            }
            finally
            {
                PdfEncrypt.EncryptLevel = 0;
            }
            // The /V entry of the encryption dictionary must equal the level, and "user" must
            // still open the file.
            Assert.Matches(@"/V\s*" + level + @"\b", Encoding.ASCII.GetString(File.ReadAllBytes(pdf)));
            Assert.Equal(1, PdfReader.Open(pdf, "user", PdfDocumentOpenMode.Import).PageCount);
        }

        [Fact]
        public void AUserEmailClientInTheStartupFolderTakesPrecedence()
        {
            string user = Path.Combine(Application.StartupPath, "UserEmailClient.exe");
            // Without a user client, the startup folder's BELMEVELEmailClient.exe is named.
            Assert.Equal(Path.Combine(Application.StartupPath, "BELMEVELEmailClient.exe"), Helper.getEmailClientName());
            // An empty file is enough, since only the presence of UserEmailClient.exe is needed to
            // change the choice. The finally block deletes it so the default returns for other
            // tests.
            File.WriteAllText(user, "");
            try
            {
                Assert.Equal(user, Helper.getEmailClientName());
            }
            finally
            {
                File.Delete(user);
            }
        }
    }
}
