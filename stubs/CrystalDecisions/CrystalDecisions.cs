// STAND-IN for the Crystal Reports 2008 runtime and viewer, which cannot be had here. It is not a report
// engine: it holds only the members that DraroVik calls. A report file is this stand-in's own plain XML:
// its tables (name, XML and schema file) and, once data is set, the data with its schema. A report shows,
// prints and exports as text: its file name, then each table's name and each row (column = value).
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CrystalDecisions.ReportAppServer.ClientDoc;
using CrystalDecisions.ReportAppServer.Controllers;
using CrystalDecisions.ReportAppServer.DataDefModel;
using CrystalDecisions.Shared;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;

namespace CrystalDecisions.Shared
{
    public enum ExportFormatType { CrystalReport, PortableDocFormat, HTML32, Excel, RichText }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private string fileName = string.Empty;
        private DataSet data;
        private ISCDReportClientDocument clientDocument;

        // Each table: name, XML file, schema file
        internal readonly List<string[]> Tables = new List<string[]>();

        static ReportDocument()
        {
            GlobalFontSettings.FontResolver = new FailsafeFontResolver();
        }

        public ISCDReportClientDocument ReportClientDocument
        {
            get { return clientDocument ?? (clientDocument = new ReportClientDocument(this)); }
        }

        public void Load(string filename)
        {
            XmlDocument report = new XmlDocument();
            report.Load(filename);
            if (report.DocumentElement.Name != "Report")
            {
                throw new InvalidDataException(string.Format("'{0}' is not a report file", filename));
            }

            Clear();
            foreach (XmlElement table in report.SelectNodes("/Report/Table"))
            {
                Tables.Add(new string[] { table.GetAttribute("Name"), table.GetAttribute("XmlFile"), table.GetAttribute("SchemaFile") });
            }
            XmlNode dataNode = report.SelectSingleNode("/Report/Data/*");
            if (dataNode != null)
            {
                data = new DataSet();
                data.ReadXml(new XmlNodeReader(dataNode), XmlReadMode.ReadSchema);
            }
            fileName = filename;
        }

        public void SaveAs(string filename)
        {
            WriteReport(filename);
            fileName = filename;
        }

        public void SetDataSource(DataSet dataSet)
        {
            data = dataSet;
        }

        /// <summary>
        /// Excel output here is tab-separated text lines, not the binary workbook that Crystal
        /// Reports writes.
        /// </summary>
        public void ExportToDisk(ExportFormatType formatType, string filename)
        {
            switch (formatType)
            {
                case ExportFormatType.CrystalReport:
                    WriteReport(filename);
                    break;
                case ExportFormatType.PortableDocFormat:
                    WritePdf(filename);
                    break;
                case ExportFormatType.HTML32:
                    StringBuilder html = new StringBuilder("<html><body><h1>" + WebUtility.HtmlEncode(Path.GetFileName(fileName)) + "</h1>");
                    foreach (DataTable table in DataTables())
                    {
                        html.Append("<table border=\"1\"><caption>" + WebUtility.HtmlEncode(table.TableName) + "</caption><tr>");
                        foreach (DataColumn column in table.Columns) html.Append("<th>" + WebUtility.HtmlEncode(column.ColumnName) + "</th>");
                        html.Append("</tr>");
                        foreach (DataRow row in table.Rows)
                        {
                            html.Append("<tr>" + string.Concat(row.ItemArray.Select(value => "<td>" + WebUtility.HtmlEncode(value.ToString()) + "</td>")) + "</tr>");
                        }
                        html.Append("</table>");
                    }
                    File.WriteAllText(filename, html.Append("</body></html>").ToString());
                    break;
                case ExportFormatType.Excel:
                    List<string> rows = new List<string>();
                    foreach (DataTable table in DataTables())
                    {
                        rows.Add(string.Join("\t", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName)));
                        rows.AddRange(table.Rows.Cast<DataRow>().Select(row => string.Join("\t", row.ItemArray)));
                    }
                    File.WriteAllLines(filename, rows);
                    break;
                case ExportFormatType.RichText:
                    IEnumerable<string> paragraphs = TextLines().Select(line => line.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}") + @"\par");
                    File.WriteAllText(filename, @"{\rtf1\ansi\deff0{\fonttbl{\f0 Courier New;}}" + string.Join("\n", paragraphs) + "}");
                    break;
            }
        }

        /// <summary>
        /// startPageN and endPageN are ignored and every line prints, unlike Crystal Reports, which
        /// limits printing to that page range.
        /// </summary>
        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            PrinterSettings settings = new PrinterSettings();
            settings.Copies = (short)nCopies;
            settings.Collate = collated;
            Print(settings);
        }

        public void PrintToPrinter(PrinterSettings printerSettings, PageSettings pageSettings, bool reformatReportPageSettings)
        {
            // The stand-in has no page setup: the page settings change nothing
            Print(printerSettings);
        }

        public void Close()
        {
            Clear();
            fileName = string.Empty;
        }

        public void Dispose()
        {
            Close();
        }

        internal void Clear()
        {
            Tables.Clear();
            data = null;
        }

        internal List<string> TextLines()
        {
            List<string> lines = new List<string> { Path.GetFileName(fileName) };
            if (data == null)
            {
                lines.AddRange(Tables.Select(table => table[0]));
            }
            foreach (DataTable table in DataTables())
            {
                lines.Add(table.TableName);
                foreach (DataRow row in table.Rows)
                {
                    lines.Add("  " + string.Join(", ", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName + " = " + row[column])));
                }
            }
            return lines;
        }

        private IEnumerable<DataTable> DataTables()
        {
            return data == null ? Enumerable.Empty<DataTable>() : data.Tables.Cast<DataTable>();
        }

        private void WriteReport(string filename)
        {
            using (XmlWriter writer = XmlWriter.Create(filename, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("Report");
                foreach (string[] table in Tables)
                {
                    writer.WriteStartElement("Table");
                    writer.WriteAttributeString("Name", table[0]);
                    writer.WriteAttributeString("XmlFile", table[1]);
                    writer.WriteAttributeString("SchemaFile", table[2]);
                    writer.WriteEndElement();
                }
                if (data != null)
                {
                    writer.WriteStartElement("Data");
                    data.WriteXml(writer, XmlWriteMode.WriteSchema);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private void WritePdf(string filename)
        {
            using (PdfDocument pdf = new PdfDocument())
            {
                XFont font = new XFont("Courier New", 9);
                XGraphics graphics = null;
                double y = 0;
                foreach (string line in TextLines())
                {
                    if (graphics == null || y > pdf.Pages[pdf.PageCount - 1].Height.Point - 40)
                    {
                        if (graphics != null) graphics.Dispose();
                        graphics = XGraphics.FromPdfPage(pdf.AddPage());
                        y = 40;
                    }
                    graphics.DrawString(line, font, XBrushes.Black, 40, y);
                    y += 12;
                }
                graphics.Dispose();
                pdf.Save(filename);
            }
        }

        private void Print(PrinterSettings settings)
        {
            List<string> lines = TextLines();
            int next = 0;
            using (PrintDocument printDocument = new PrintDocument())
            using (Font font = new Font(FontFamily.GenericMonospace, 9))
            {
                printDocument.PrinterSettings = settings;
                printDocument.DocumentName = Path.GetFileName(fileName);
                printDocument.PrintPage += delegate (object sender, PrintPageEventArgs e)
                {
                    float y = e.MarginBounds.Top;
                    for (; next < lines.Count && y < e.MarginBounds.Bottom; next++, y += font.GetHeight(e.Graphics))
                    {
                        e.Graphics.DrawString(lines[next], font, Brushes.Black, e.MarginBounds.Left, y);
                    }
                    e.HasMorePages = next < lines.Count;
                };
                printDocument.Print();
            }
        }
    }
}

namespace CrystalDecisions.ReportAppServer.ClientDoc
{
    public interface ISCDReportClientDocument
    {
        bool AutoClose { get; set; }
        DatabaseController DatabaseController { get; }
        void New();
        void Close();
    }

    internal class ReportClientDocument : ISCDReportClientDocument
    {
        private readonly CrystalDecisions.CrystalReports.Engine.ReportDocument report;

        internal ReportClientDocument(CrystalDecisions.CrystalReports.Engine.ReportDocument report)
        {
            this.report = report;
            DatabaseController = new DatabaseController(report);
        }

        public bool AutoClose { get; set; }
        public DatabaseController DatabaseController { get; private set; }

        public void New()
        {
            report.Clear();
        }

        /// <summary>
        /// Empty in this stub, unlike the real client document, whose Close closes the opened
        /// report.
        /// </summary>
        public void Close()
        {
        }
    }
}

namespace CrystalDecisions.ReportAppServer.Controllers
{
    public class DatabaseController
    {
        private readonly CrystalDecisions.CrystalReports.Engine.ReportDocument report;

        internal DatabaseController(CrystalDecisions.CrystalReports.Engine.ReportDocument report)
        {
            this.report = report;
        }

        /// <summary>
        /// relatedTableNames is ignored here, while the real controller uses it to link the added
        /// table to the named tables.
        /// </summary>
        public void AddTable(Table table, object relatedTableNames)
        {
            PropertyBag logon = (PropertyBag)table.ConnectionInfo.Attributes["QE_LogonProperties"];
            report.Tables.Add(new string[] { table.Name, (string)logon["Local XML File"], (string)logon["Local Schema File"] });
        }
    }
}

namespace CrystalDecisions.ReportAppServer.DataDefModel
{
    public enum CrConnectionInfoKindEnum { crConnectionInfoKindCRQE = 5 }

    public class PropertyBag : Dictionary<string, object> { }

    public class PropertyBagClass : PropertyBag { }

    public class ConnectionInfoClass
    {
        public PropertyBag Attributes { get; set; }
        public CrConnectionInfoKindEnum Kind { get; set; }
    }

    public class Table
    {
        public string Name { get; set; }
        public string QualifiedName { get; set; }
        public string Alias { get; set; }
        public ConnectionInfoClass ConnectionInfo { get; set; }
    }

    public class TableClass : Table { }
}

namespace CrystalDecisions.Windows.Forms
{
    public enum ToolPanelViewType { None }

    public class CrystalReportViewer : UserControl
    {
        private readonly TextBox reportText = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false };
        private object reportSource;

        public CrystalReportViewer()
        {
            Controls.Add(reportText);
        }

        /// <summary>
        /// These viewer settings are only stored here and change nothing shown, unlike the Crystal
        /// viewer, whose toolbar buttons and panels follow them.
        /// </summary>
        public bool ShowLogo { get; set; }
        public bool ShowPrintButton { get; set; }
        public bool ShowExportButton { get; set; }
        public bool ShowGroupTreeButton { get; set; }
        public bool ShowCloseButton { get; set; }
        public bool ShowTextSearchButton { get; set; }
        public int ActiveViewIndex { get; set; }
        public int CachedPageNumberPerDoc { get; set; }
        public bool ReuseParameterValuesOnRefresh { get; set; }
        public ToolPanelViewType ToolPanelView { get; set; }

        public object ReportSource
        {
            get { return reportSource; }
            set
            {
                reportSource = value;
                CrystalDecisions.CrystalReports.Engine.ReportDocument report = value as CrystalDecisions.CrystalReports.Engine.ReportDocument;
                reportText.Text = report == null ? string.Empty : string.Join(Environment.NewLine, report.TextLines());
            }
        }
    }
}
