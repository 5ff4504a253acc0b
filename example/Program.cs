// Example host: a form holding a docked PreviewControl, as the ERP host loads it. Each line of standard input,
// "Method<TAB>Param1<TAB>Param2", calls that public method of the control on the form's thread and prints
// "Method: <returned value>". At the end of input the form closes, and the control is told it is destroyed.
using System;
using System.Threading;
using System.Windows.Forms;
using DraroVik;

namespace DraroVikHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Form form = new Form { Text = "DraroVik example host", Width = 800, Height = 600 };
            PreviewControl control = new PreviewControl { Dock = DockStyle.Fill };
            form.Controls.Add(control);
            form.FormClosed += delegate { control.UserControlDestroyed("", ""); };
            form.Shown += delegate
            {
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        string[] parts = (line + "\t\t").Split('\t');
                        if (parts[0].Length == 0) continue;
                        object result = form.Invoke(new Func<object>(() =>
                        {
                            try { return typeof(PreviewControl).GetMethod(parts[0]).Invoke(control, new object[] { parts[1], parts[2] }); }
                            catch (Exception ex) { return ex.GetBaseException().Message; }
                        }));
                        Console.WriteLine(parts[0] + ": " + result);
                    }
                    form.BeginInvoke(new Action(form.Close));
                }) { IsBackground = true }.Start();
            };
            Application.Run(form);
        }
    }
}
