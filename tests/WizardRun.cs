// Runs Setup's wizard from the folder option page on, as /snapshot= steps through it (on Linux the first page
// stops at its Windows 10 check): WizardRun.exe, placed beside a payload, installs into the folder given and
// prints the title of the page it ends on. "WizardRun.exe Setup.exe DIR uninstall" presses Uninstall in the
// uninstall window instead and answers the message it ends with. "WizardRun.exe Setup.exe DIR cancel" runs Setup as
// the uninstaller's TEMP copy runs (this exe stands for that copy, which Setup deletes at the end) and presses Cancel.
using System;
using System.Reflection;
using System.Windows.Forms;

static class WizardRun
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    static void Main(string[] args)
    {
        if (args.Length > 2 && args[2] == "cancel")
        {
            Timer press = new Timer { Interval = 300 };
            press.Tick += delegate
            {
                if (Application.OpenForms.Count == 0) return;
                press.Stop();
                Form f = Application.OpenForms[0];
                ((Button)f.GetType().BaseType.GetField("cancel", Any).GetValue(f)).PerformClick();
            };
            press.Start();
            Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, new object[] { new[] { "/uninstall", "/from=" + args[1] } });
            return;
        }
        if (args.Length > 2)
        {
            Form u = (Form)Activator.CreateInstance(Assembly.LoadFrom(args[0]).GetType("DMAIProSetup.UninstallWindow"), Any, null, new object[] { args[1] }, null);
            u.Show();
            // The message box that ends the uninstall is closed as soon as it shows.
            Timer ok = new Timer { Interval = 300 };
            ok.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                {
                    if (f != u)
                    {
                        f.Close();
                        return;
                    }
                }
            };
            ok.Start();
            ((Button)u.GetType().BaseType.GetField("next", Any).GetValue(u)).PerformClick();
            return;
        }
        Type t = Assembly.LoadFrom(args[0]).GetType("DMAIProSetup.SetupWizard");
        Form w = (Form)Activator.CreateInstance(t, true);
        ((TextBox)t.GetField("dir", Any).GetValue(w)).Text = args[1];
        ((CheckBox)t.GetField("open", Any).GetValue(w)).Checked = false;
        w.Show();
        t.GetMethod("NavigateTo").Invoke(w, new object[] { 2 });
        t.GetMethod("NavigateTo").Invoke(w, new object[] { 3 });
        Label title = (Label)t.BaseType.GetField("title", Any).GetValue(w);
        for (int i = 0; i < 600 && title.Text.EndsWith("ing DMAI Pro"); i++)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(50);
        }
        Console.WriteLine(title.Text);
    }
}
