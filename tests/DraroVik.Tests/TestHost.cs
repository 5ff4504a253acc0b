/*
 * Stands in for the host application: the first call to Run starts an STA thread that runs one
 * form, and Run then queues each job onto that thread and waits for its result, so controls are
 * created, read and disposed there. NewWork and Input build a temporary work folder and a
 * CreateDocument XML input for a PreviewControl, and Field and ViewerText read its private state
 * by reflection. PrintJobs, DocumentTables and the Outbox helpers check side effects: CUPS job ids
 * from lpstat, PostgreSQL tables named after a document GUID, and .eml files written by the mail
 * client. Test parallelization is off for the assembly, and all tests share the one form and the
 * Outbox folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraroVik.Tests
{
    /// <summary>
    /// Plays the ERP host: one UI thread runs a form that holds the PreviewControl; the tests call it there.
    /// </summary>
    internal static class TestHost
    {
        internal static readonly string Outbox = Path.Combine(Path.GetTempPath(), "Outbox");
        internal const string SrsConnection = "Host=localhost;Database=drarovik_SRS;Username=drarovik;Password=drarovik";
        /// <summary>
        /// {0} is a format placeholder for the SQL server name; the database, user and password
        /// match SrsConnection.
        /// </summary>
        internal const string SqlOptions = "<UseSqlDriver>true</UseSqlDriver><SRSOptimization><SQLServerName>{0}</SQLServerName>" +
            "<DatabaseName>drarovik_SRS</DatabaseName><UserId>drarovik</UserId><Password>drarovik</Password></SRSOptimization>";
        /// <summary>
        /// Null until the first Run; it is assigned on the UI thread and used by every later call.
        /// </summary>
        private static Form form;

        internal static T Run<T>(Func<T> job)
        {
            // Only the first call starts the UI thread; later calls reuse the form it created.
            if (form == null)
            {
                ManualResetEvent shown = new ManualResetEvent(false);
                // As a background thread it does not keep the test process alive once the tests
                // end.
                Thread thread = new Thread(() =>
                {
                    form = new Form();
                    // Shown fires after the form's handle exists, and BeginInvoke needs that
                    // handle.
                    form.Shown += delegate { shown.Set(); };
                    Application.Run(form);
                }) { IsBackground = true };
                // Windows Forms controls need a single-threaded apartment.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                if (!shown.WaitOne(TimeSpan.FromMinutes(1))) throw new TimeoutException("The host form did not show");
            }
            // The job runs on the UI thread; EndInvoke returns its result as object and rethrows
            // any exception the job threw.
            IAsyncResult call = form.BeginInvoke(job);
            if (!call.AsyncWaitHandle.WaitOne(TimeSpan.FromMinutes(2))) throw new TimeoutException("The UI thread did not answer");
            return (T)form.EndInvoke(call);
        }

        internal static PreviewControl NewControl()
        {
            return Run(() =>
            {
                // Only one PreviewControl is on the form at a time, so each test starts from a
                // fresh one.
                DisposeControls();
                PreviewControl control = new PreviewControl { Dock = DockStyle.Fill };
                form.Controls.Add(control);
                return control;
            });
        }

        /// <summary>
        /// Disposes the controls on the form, which also spares them their finalizer at exit
        /// </summary>
        internal static int DisposeControls()
        {
            while (form.Controls.Count > 0) form.Controls[0].Dispose();
            // Disposing a control removes it from the form's collection, which is what ends the
            // loop; returning 0 lets the method serve as a Func<int> for Run.
            return 0;
        }

        /// <summary>
        /// A new work folder with the sample data and an empty template
        /// </summary>
        internal static string NewWork()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call gets its own folder.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "drarovik-tests", Guid.NewGuid().ToString("N"))).FullName;
            // Copies every file in the "sample" folder beside the test assembly.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(folder, "template.rpt"), "<Report />");
            return folder;
        }

        /// <summary>
        /// Writes a CreateDocument input; the first of two Type or TemplateFile nodes counts
        /// </summary>
        internal static string Input(string folder, string options, string details = "", string root = "", string company = "UseEmailClient=\"true\"")
        {
            string path = Path.Combine(folder, "input.xml");
            // The details go before the fixed Type and TemplateFile nodes, so one passed there
            // comes first; company holds the Company element's attributes and root is appended
            // inside DocumentServices.
            File.WriteAllText(path, "<DocumentServices><DocumentDetails>" + details + "<LogFile>" + folder + "/log.txt</LogFile><Type>INV</Type>" +
                "<Folder>" + folder + "</Folder><SchemaFile>invoice.xsd</SchemaFile><XmlFile>invoice.xml</XmlFile><TemplateFile>template.rpt</TemplateFile>" +
                "<DocumentKey>100042</DocumentKey><DefEmailTo>accounts@example.com</DefEmailTo><ProcessOptions>" + options + "</ProcessOptions></DocumentDetails>" +
                "<Credentials><Operator OperCode=\"ADMIN\">admin</Operator><Company " + company + ">A</Company><ClientServer>false</ClientServer>" +
                "<PortNumber /><ipAddress /><Server /><IniFile /><WrkFile /></Credentials>" + root + "</DocumentServices>");
            return path;
        }

        internal static T Field<T>(PreviewControl control, string name)
        {
            // Reads a non-public instance field by name on the UI thread; T must match the field's
            // type or the cast throws.
            return Run(() => (T)typeof(PreviewControl).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control));
        }

        /// <summary>
        /// What the report viewer shows
        /// </summary>
        internal static string ViewerText(PreviewControl control)
        {
            // The text comes from the viewer's first child control.
            Control viewer = Field<Control>(control, "crvPreview");
            return Run(() => viewer.Controls[0].Text);
        }

        /// <summary>
        /// The jobs that the queue holds or has held, as far as CUPS keeps its history
        /// </summary>
        internal static string[] PrintJobs(string queue)
        {
            // "-W all" lists completed jobs as well as pending ones, and "-o" limits the list to
            // the queue.
            using (Process lpstat = Process.Start(new ProcessStartInfo("lpstat", "-W all -o " + queue) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string jobs = lpstat.StandardOutput.ReadToEnd();
                lpstat.WaitForExit();
                // Each line starts with the job id, such as "office-12", so the first
                // space-separated word is kept.
                return jobs.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(job => job.Split(' ')[0]).ToArray();
            }
        }

        internal static int NewPrintJobs(string queue, string[] before)
        {
            // Except is a set difference, so only ids absent from the earlier snapshot are
            // counted.
            return PrintJobs(queue).Except(before).Count();
        }

        internal static long DocumentTables(string documentGuid)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(SrsConnection))
            using (NpgsqlCommand command = new NpgsqlCommand("SELECT count(*) FROM pg_class WHERE relkind = 'r' AND starts_with(relname, @guid)", connection))
            {
                connection.Open();
                // Counts ordinary tables (relkind 'r') whose names start with the GUID; count(*)
                // is a bigint, hence the cast to long.
                command.Parameters.AddWithValue("guid", documentGuid);
                return (long)command.ExecuteScalar();
            }
        }

        internal static void ClearOutbox()
        {
            // Deletes the folder and everything in it, so WaitForMail cannot pick up an old
            // message.
            if (Directory.Exists(Outbox)) Directory.Delete(Outbox, true);
        }

        /// <summary>
        /// Waits for the mail client to write one message into the Outbox and returns it
        /// </summary>
        internal static string WaitForMail()
        {
            // 300 tries at 100 ms each allow about 30 seconds.
            for (int wait = 0; wait < 300; wait++)
            {
                string message = Directory.Exists(Outbox) ? Directory.GetFiles(Outbox, "*.eml").Select(File.ReadAllText).FirstOrDefault() : null;
                // A message is returned only once it ends with a closing MIME boundary, so a file
                // still being written is skipped.
                if (message != null && message.EndsWith("--\r\n")) return message;
                Thread.Sleep(100);
            }
            throw new TimeoutException("No message reached the Outbox");
        }

        /// <summary>
        /// The name and the content of the message's attachment
        /// </summary>
        internal static Tuple<string, byte[]> Attachment(string message)
        {
            // Takes the first filename header followed by a blank line and a base64 body; the line
            // breaks inside the body are ignored by FromBase64String.
            Match attachment = Regex.Match(message, "filename=\"([^\"]+)\"\r\n\r\n([A-Za-z0-9+/=\r\n]+)");
            Assert.True(attachment.Success, "The message has no attachment");
            return Tuple.Create(attachment.Groups[1].Value, Convert.FromBase64String(attachment.Groups[2].Value));
        }

        /// <summary>
        /// Fills and sends the open email dialog of that type, as a user would
        /// </summary>
        internal static void SendFromDialog<TForm>(Action<Form> fill = null) where TForm : Form
        {
            Run(() =>
            {
                // If several dialogs of that type are open, the most recently opened one is used.
                Form dialog = Application.OpenForms.OfType<TForm>().Last();
                if (fill != null) fill(dialog);
                ((Button)dialog.Controls["btnSend"]).PerformClick();
                // The 0 only gives the lambda a result for Run.
                return 0;
            });
        }
    }
}
