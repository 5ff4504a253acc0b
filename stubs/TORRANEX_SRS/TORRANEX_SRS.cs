// REPLACEMENT for the SRS assembly and the reporting-services COM type that PreviewControl.CreateDocumentFile
// creates, which cannot be had here: only the members that DraroVik calls. It sets a report's data from the
// XML data and its schema (XML driver), or through a table per schema table on PostgreSQL (SQL driver, Npgsql),
// which stands in for the SQL server.
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Xml;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.ReportAppServer.ClientDoc;
using Npgsql;

namespace sysproreportingservices
{
    // The COM type: nothing calls a member on it
    public interface sysproreportingservices { }

    public class sysproreportingservicesClass : sysproreportingservices { }
}

namespace TORRANEX_SRS
{
    public static class SRS_COMPRF
    {
        public static XmlDocument CompanyProfile { get; private set; }

        public static void InitializeObject(XmlDocument COMPRF)
        {
            CompanyProfile = COMPRF;
        }
    }

    public class SRS_XML_DSSetup
    {
        public bool isDocument;

        private readonly string xmlFile;
        private readonly string schemaFile;
        private readonly ReportDocument report;

        public SRS_XML_DSSetup(string XmlFile, string SchemaFile, ref ReportDocument Report)
        {
            xmlFile = XmlFile;
            schemaFile = SchemaFile;
            report = Report;
        }

        public void SetupLegacyReportingXmlAndWebService()
        {
            report.SetDataSource(ReadData(xmlFile, schemaFile));
        }

        public void UseLegacyReporting(sysproreportingservices.sysproreportingservices SRSApp, bool PrintCoverSheet, object CoverPage, int PaperSize)
        {
            // The stand-in engine has no page setup or cover page: those arguments change nothing
            SetupLegacyReportingXmlAndWebService();
        }

        internal static DataSet ReadData(string XmlFile, string SchemaFile)
        {
            DataSet data = new DataSet();
            data.ReadXmlSchema(SchemaFile);
            data.ReadXml(XmlFile, XmlReadMode.IgnoreSchema);
            return data;
        }
    }

    public static class SRS_DB_Manager
    {
        /// <summary>
        /// Creates the SRS database when it is missing and returns its connection string
        /// </summary>
        public static string CheckIfTheDBExist(string ServerName, string DatabaseName, string UserName, string Password,
                                               bool IntegratedSecurity, string SrsDatabaseName, object Options)
        {
            NpgsqlConnectionStringBuilder builder = ConnectionBuilder(ServerName, "postgres", UserName, Password, IntegratedSecurity);
            using (NpgsqlConnection connection = Open(builder.ConnectionString))
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", connection))
            {
                command.Parameters.AddWithValue("name", SrsDatabaseName);
                if (command.ExecuteScalar() == null)
                {
                    Execute(connection, "CREATE DATABASE " + QuoteIdentifier(SrsDatabaseName));
                }
            }
            builder.Database = SrsDatabaseName;
            return builder.ConnectionString;
        }

        /// <summary>
        /// Drops the tables of the document
        /// </summary>
        public static void DropReportTables(string DocumentGuid, string ServerName, string SrsDatabaseName, string UserName,
                                            string Password, bool IntegratedSecurity)
        {
            using (NpgsqlConnection connection = Open(ConnectionBuilder(ServerName, SrsDatabaseName, UserName, Password, IntegratedSecurity).ConnectionString))
            {
                foreach (string table in DocumentTables(connection, DocumentGuid))
                {
                    Execute(connection, "DROP TABLE IF EXISTS " + QuoteIdentifier(table));
                }
            }
        }

        internal static NpgsqlConnection Open(string ConnectionString)
        {
            NpgsqlConnection connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        internal static void Execute(NpgsqlConnection connection, string sql)
        {
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection)) { command.ExecuteNonQuery(); }
        }

        internal static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The document's tables ("guid_table"), in the order they were created
        /// </summary>
        internal static List<string> DocumentTables(NpgsqlConnection connection, string DocumentGuid)
        {
            List<string> tables = new List<string>();
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT relname FROM pg_class WHERE relkind = 'r' AND " +
                "relnamespace = current_schema()::regnamespace AND starts_with(relname, @prefix) ORDER BY oid", connection))
            {
                command.Parameters.AddWithValue("prefix", DocumentGuid + "_");
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) tables.Add(reader.GetString(0));
                }
            }
            return tables;
        }

        private static NpgsqlConnectionStringBuilder ConnectionBuilder(string ServerName, string Database, string UserName, string Password, bool IntegratedSecurity)
        {
            NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder();
            builder.Host = ServerName;
            builder.Database = Database;
            builder.Username = UserName;
            if (!IntegratedSecurity) builder.Password = Password;
            return builder;
        }
    }

    public class SRS_SQL_Utilities
    {
        private static readonly Dictionary<System.Type, string> SqlTypes = new Dictionary<System.Type, string>
        {
            { typeof(int), "integer" }, { typeof(long), "bigint" }, { typeof(decimal), "numeric" },
            { typeof(double), "double precision" }, { typeof(bool), "boolean" }, { typeof(System.DateTime), "timestamp" }
        };

        private readonly string connectionString;
        private readonly string documentGuid;

        public SRS_SQL_Utilities(ref ReportDocument Report, string ConnectionString, string XmlFile, string DocumentGuid, string UserCode)
        {
            connectionString = ConnectionString;
            documentGuid = DocumentGuid;
        }

        /// <summary>
        /// Creates a table for each table of the schema and adds its name to the list
        /// </summary>
        public void CreateSQLTablesFromXSD(string SchemaFile, List<string> Tables)
        {
            DataSet schema = new DataSet();
            schema.ReadXmlSchema(SchemaFile);
            using (NpgsqlConnection connection = SRS_DB_Manager.Open(connectionString))
            {
                foreach (DataTable table in schema.Tables)
                {
                    string columns = string.Join(", ", table.Columns.Cast<DataColumn>().Select(column =>
                        SRS_DB_Manager.QuoteIdentifier(column.ColumnName) + " " + (SqlTypes.ContainsKey(column.DataType) ? SqlTypes[column.DataType] : "text")));
                    SRS_DB_Manager.Execute(connection, "CREATE TABLE " + SRS_DB_Manager.QuoteIdentifier(documentGuid + "_" + table.TableName) + " (" + columns + ")");
                    Tables.Add(documentGuid + "_" + table.TableName);
                }
            }
        }

        /// <summary>
        /// Inserts the rows of the XML data into the document's tables
        /// </summary>
        public void PeformSQLBulkCopy(string XmlFile, string SchemaFile)
        {
            DataSet data = SRS_XML_DSSetup.ReadData(XmlFile, SchemaFile);
            using (NpgsqlConnection connection = SRS_DB_Manager.Open(connectionString))
            using (NpgsqlTransaction transaction = connection.BeginTransaction())
            {
                foreach (DataTable table in data.Tables)
                {
                    List<DataColumn> columns = table.Columns.Cast<DataColumn>().ToList();
                    string sql = "INSERT INTO " + SRS_DB_Manager.QuoteIdentifier(documentGuid + "_" + table.TableName) +
                        " (" + string.Join(", ", columns.Select(column => SRS_DB_Manager.QuoteIdentifier(column.ColumnName))) +
                        ") VALUES (" + string.Join(", ", columns.Select(column => "@p" + column.Ordinal)) + ")";
                    foreach (DataRow row in table.Rows)
                    {
                        using (NpgsqlCommand command = new NpgsqlCommand(sql, connection, transaction))
                        {
                            foreach (DataColumn column in columns) command.Parameters.AddWithValue("p" + column.Ordinal, row[column]);
                            command.ExecuteNonQuery();
                        }
                    }
                }
                transaction.Commit();
            }
        }
    }

    public class SRS_Setup_ODBC_DataSource
    {
        public XmlNode xnTableLinks;

        private readonly string connectionString;
        private readonly string documentGuid;
        private readonly ReportDocument report;

        public SRS_Setup_ODBC_DataSource(string ConnectionString, ref ReportDocument Report, string XmlFile, string DocumentGuid,
                                         string DSNName, string ConnectionMethod, string SrsConnectionString)
        {
            connectionString = ConnectionString;
            report = Report;
            documentGuid = DocumentGuid;
        }

        public SRS_Setup_ODBC_DataSource(string ConnectionString, ref ReportDocument Report, string XmlFile, string DocumentGuid,
                                         string DSNName, string ConnectionMethod, string SrsConnectionString,
                                         sysproreportingservices.sysproreportingservices SRSApp, bool PrintCoverSheet, object CoverPage, int PaperSize)
            : this(ConnectionString, ref Report, XmlFile, DocumentGuid, DSNName, ConnectionMethod, SrsConnectionString)
        {
        }

        public void SetupDocumentODBCDataSource()
        {
            report.SetDataSource(ReadTables());
        }

        public void SetupReportODBCDataSource()
        {
            report.SetDataSource(ReadTables());
        }

        /// <summary>
        /// Reads the document's tables back, each as a table of the report's data
        /// </summary>
        private DataSet ReadTables()
        {
            DataSet data = new DataSet();
            using (NpgsqlConnection connection = SRS_DB_Manager.Open(connectionString))
            {
                foreach (string table in SRS_DB_Manager.DocumentTables(connection, documentGuid))
                {
                    using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter("SELECT * FROM " + SRS_DB_Manager.QuoteIdentifier(table), connection))
                    {
                        adapter.Fill(data.Tables.Add(table.Substring(documentGuid.Length + 1)));
                    }
                }
            }
            return data;
        }
    }

    public class SRS_Print_Library
    {
        public void PrintToPDFprinter(PrinterSettings printerSettings, ReportDocument Report, ISCDReportClientDocument ClientDocument)
        {
            Report.PrintToPrinter(printerSettings, printerSettings.DefaultPageSettings, false);
        }
    }
}
