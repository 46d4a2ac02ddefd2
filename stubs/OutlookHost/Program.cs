// Stand-in for the Outlook host program: it does what Outlook and the VSTO
// loader do for the add-in, so the add-in can run here without Office.
//   OutlookHost <mailbox.json> [step ...]
// It loads the mailbox into the stand-in Outlook, constructs ThisAddIn and
// hands it that Outlook (ThisAddIn would activate Outlook by COM class id,
// which Mono cannot do), runs Initialize, asks for the ribbon and calls its
// onLoad, runs Startup, performs the steps in order, and ends with Shutdown.
// Steps:
//   select:E1,E2         the user selects these items in the explorer
//   open:E1 / open:      the user opens an item in an inspector / closes it
//   click:<control id>   clicks a ribbon control through the callbacks the ribbon XML names
//   newmail:E1,E2        new mail arrives (NewMailEx)
//   send:E1              the user sends this item (ItemSend)
//   sleep:<ms>           lets background work (the licence server refresh) finish
// Dialog steps act on the dialog the add-in opens next, in order; a dialog left
// without steps is closed (Cancel). Message boxes are printed and closed.
//   type:<label>=<text>  types into the box that follows that label
//   check:<text>=true|false, press:<button text>, wait:<ms> (then prints the dialog again)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using MailNavigator.Outlook.Vsto;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Outlook = Microsoft.Office.Interop.Outlook;

internal static class Program
{
    private static readonly Queue<string> DialogSteps = new Queue<string>();
    private static readonly HashSet<Form> Seen = new HashSet<Form>();
    private static DateTime waitUntil;

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: OutlookHost <mailbox.json> [step ...]");
            return 2;
        }

        Outlook.Application outlook = new Outlook.Application(args[0]);
        ThisAddIn addIn = new ThisAddIn(null, null);
        typeof(ThisAddIn).GetField("outlookApplication", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(addIn, outlook);

        IEntryPoint entryPoint = addIn;
        entryPoint.Initialize();
        object ribbon = addIn.RequestService(typeof(IRibbonExtensibility).GUID);
        XElement ribbonXml = XElement.Parse(((IRibbonExtensibility)ribbon).GetCustomUI("Microsoft.Outlook.Explorer"));
        Call(ribbon, (string)ribbonXml.Attribute("onLoad"), new HostRibbonUI());
        entryPoint.OnStartup();

        System.Windows.Forms.Timer driver = new System.Windows.Forms.Timer { Interval = 100 };
        driver.Tick += (sender, e) => DriveDialogs();
        driver.Start();

        for (int i = 1; i < args.Length; i++)
        {
            string step = args[i];
            string verb = step.Split(':')[0];
            string value = step.Substring(Math.Min(step.Length, verb.Length + 1));
            Console.WriteLine("> " + step);
            switch (verb)
            {
                case "select":
                    outlook.Select(value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    break;
                case "open":
                    outlook.Open(value.Length == 0 ? null : value);
                    break;
                case "newmail":
                    outlook.RaiseNewMailEx(value.Split(','));
                    break;
                case "send":
                    Console.WriteLine("  cancelled: " + outlook.RaiseItemSend(value));
                    break;
                case "sleep":
                    Thread.Sleep(int.Parse(value));
                    break;
                case "click":
                    while (i + 1 < args.Length && IsDialogStep(args[i + 1]))
                    {
                        DialogSteps.Enqueue(args[++i]);
                    }

                    Click(ribbon, ribbonXml, value);
                    DialogSteps.Clear();
                    break;
                default:
                    Console.Error.WriteLine("unknown step: " + step);
                    return 2;
            }
        }

        driver.Stop();
        entryPoint.OnShutdown();
        Console.WriteLine("> shutdown");
        return 0;
    }

    private static bool IsDialogStep(string step)
    {
        return new[] { "type:", "check:", "press:", "wait:" }.Any(step.StartsWith);
    }

    private static void Click(object ribbon, XElement ribbonXml, string controlId)
    {
        XElement control = ribbonXml.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == controlId)
            ?? throw new ArgumentException("No ribbon control with id " + controlId);
        HostRibbonControl ribbonControl = new HostRibbonControl(controlId);
        if (control.Name.LocalName == "toggleButton")
        {
            bool pressed = !(bool)Call(ribbon, (string)control.Attribute("getPressed"), ribbonControl);
            Call(ribbon, (string)control.Attribute("onAction"), ribbonControl, pressed);
            Console.WriteLine("  " + controlId + " pressed: " + Call(ribbon, (string)control.Attribute("getPressed"), ribbonControl));
        }
        else
        {
            Call(ribbon, (string)control.Attribute("onAction"), ribbonControl);
        }
    }

    private static object Call(object target, string callback, params object[] args)
    {
        return target.GetType().GetMethod(callback).Invoke(target, args);
    }

    // Runs on the UI thread inside the add-in's modal dialogs: prints each new
    // dialog, then plays the next dialog step on it.
    private static void DriveDialogs()
    {
        Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
        if (form == null || DateTime.UtcNow < waitUntil)
        {
            return;
        }

        if (Seen.Add(form))
        {
            Print(form);
        }

        if (form.GetType().Name == "MessageBoxForm" || DialogSteps.Count == 0)
        {
            form.Close();
            return;
        }

        string step = DialogSteps.Dequeue();
        string verb = step.Split(':')[0];
        string[] pair = step.Substring(verb.Length + 1).Split(new[] { '=' }, 2);
        Console.WriteLine("  > " + step);
        List<Control> controls = form.Controls.Cast<Control>().ToList();
        switch (verb)
        {
            case "type":
                int label = controls.FindIndex(c => c is Label && c.Text.Trim() == pair[0]);
                Control box = controls.Skip(label + 1).First(c => c is TextBox || c is DateTimePicker);
                if (box is DateTimePicker picker) picker.Value = DateTime.Parse(pair[1]);
                else box.Text = pair[1];
                break;
            case "check":
                controls.OfType<CheckBox>().First(c => c.Text == pair[0]).Checked = bool.Parse(pair[1]);
                break;
            case "press":
                // Posted, not run inside this Tick: a dialog the click opens needs ticks of its own.
                Button button = controls.OfType<Button>().First(c => c.Text == pair[0]);
                form.BeginInvoke((Action)button.PerformClick);
                break;
            case "wait":
                waitUntil = DateTime.UtcNow.AddMilliseconds(int.Parse(pair[0]));
                Seen.Remove(form);
                break;
        }
    }

    private static void Print(Form form)
    {
        Console.WriteLine("  [dialog] " + form.Text);
        FieldInfo messageText = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        if (messageText != null)
        {
            Console.WriteLine("    " + ((string)messageText.GetValue(form)).Replace("\n", "\n    "));
        }

        foreach (Control control in form.Controls)
        {
            if (control is TextBox || control is DateTimePicker) Console.WriteLine("    " + control.GetType().Name + " = " + control.Text);
            else if (control is CheckBox check) Console.WriteLine("    " + check.Text + (check.Checked ? " [x]" : " [ ]"));
            else if (!string.IsNullOrEmpty(control.Text)) Console.WriteLine("    " + control.Text);
        }
    }

    private sealed class HostRibbonUI : IRibbonUI
    {
        public void Invalidate() => Console.WriteLine("  ribbon invalidated");
    }

    private sealed class HostRibbonControl : IRibbonControl
    {
        public HostRibbonControl(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
