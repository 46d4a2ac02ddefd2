/*
 * Outlook add-in entry class. It makes sure dependency loading and exception logging are installed
 * once, whether the host first asks for the ribbon or raises Startup. It creates the Outlook
 * Application object and the MailNavigatorRuntime lazily, turns on auto-save subscription at
 * startup, and releases the runtime at shutdown. The Startup and Shutdown handlers are attached in
 * Initialize, even when the base initialization throws.
 */
using System;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace MailNavigator.Outlook.Vsto;

[Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
public sealed class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
{
    private MailNavigatorRuntime? mailNavigatorRuntime;
    private bool exceptionLoggingInitialized;
    private bool coreServicesInitialized;

    /// <summary>
    /// Outlook Application object, created lazily from its COM class id.
    /// </summary>
    private Application? outlookApplication;
    internal Application Application => outlookApplication ??= (Application)System.Activator.CreateInstance(
        System.Runtime.InteropServices.Marshal.GetTypeFromCLSID(
            new Guid("0006F03A-0000-0000-C000-000000000046")))!;

    /// <summary>
    /// Created on first access. After Shutdown clears the field, the next access creates a new
    /// runtime bound to the same Application.
    /// </summary>
    internal MailNavigatorRuntime Runtime
    {
        get
        {
            mailNavigatorRuntime ??= new MailNavigatorRuntime(Application);
            return mailNavigatorRuntime;
        }
    }

    protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
    {
        // The host may ask for the ribbon before Startup fires, so dependency
        // resolution and exception logging are set up here first.
        EnsureCoreServices();
        // The ribbon gets a delegate instead of the runtime itself, so the runtime is created only
        // when a ribbon callback first needs it.
        return new MailNavigatorRibbon(() => Runtime);
    }

    /// <summary>
    /// Installs dependency resolution and exception logging once, whichever
    /// entry point (ribbon creation or Startup) runs first.
    /// </summary>
    internal void EnsureCoreServices()
    {
        if (coreServicesInitialized) return;
        // The flag is set before the calls below, so a throwing bootstrap or logger setup is not
        // repeated on the next entry point.
        coreServicesInitialized = true;
        MailNavigatorDependencyBootstrap.Install();
        InitializeExceptionLogging();
        MailNavigatorLogger.Info($"Core services initialized. Assembly: {System.Reflection.Assembly.GetExecutingAssembly().Location}");
    }

    private void ThisAddIn_Startup(object? sender, EventArgs e)
    {
        EnsureCoreServices(); // idempotent
        MailNavigatorLogger.Info("VSTO add-in startup completed.");
        try
        {
            Runtime.ApplyAutoSaveSubscription();
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Startup initialization failed.", ex);
        }
    }

    private void ThisAddIn_Shutdown(object? sender, EventArgs e)
    {
        MailNavigatorLogger.Info("VSTO add-in shutdown starting.");
        try
        {
            mailNavigatorRuntime?.Shutdown();
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Shutdown cleanup failed.", ex);
        }
        finally
        {
            // Clearing in finally drops the reference even when Shutdown throws, so a
            // half-shut-down runtime is never reused.
            mailNavigatorRuntime = null;
        }
    }

    private void InitializeExceptionLogging()
    {
        if (exceptionLoggingInitialized) return;
        exceptionLoggingInitialized = true;
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            MailNavigatorLogger.Error("Unhandled AppDomain exception.", args.ExceptionObject as Exception);
        System.Windows.Forms.Application.ThreadException += (sender, args) =>
            MailNavigatorLogger.Error("Unhandled WinForms thread exception.", args.Exception);
        AppDomain.CurrentDomain.FirstChanceException += (sender, args) =>
        {
            // Fires for every exception thrown in the process, including ones caught later. Only
            // those whose stack trace contains "MailNavigator" (case-insensitive) are logged,
            // which also records exceptions this code handles itself.
            if (args.Exception?.StackTrace is not null
                && args.Exception.StackTrace.IndexOf("MailNavigator", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MailNavigatorLogger.Error("First chance MailNavigator exception.", args.Exception);
            }
        };
    }

    private void InternalStartup()
    {
        Startup += ThisAddIn_Startup;
        Shutdown += ThisAddIn_Shutdown;
    }

    public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, IServiceProvider serviceProvider)
        : base(factory, serviceProvider, "AddIn", "ThisAddIn")
    {
    }

    // A failing base.Initialize() must not keep the Startup/Shutdown
    // handlers from being wired.
    protected override void Initialize()
    {
        try
        {
            // Wiring comes after the base call because base.Initialize() may prepare the host-side
            // objects that the Startup and Shutdown events depend on.
            base.Initialize();
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("base.Initialize() threw; VSTO Startup event may not fire.", ex);
        }
        InternalStartup();
    }
}
