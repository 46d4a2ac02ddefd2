// Stand-in for the VSTO runtime (Microsoft.Office.Tools.Outlook and
// Microsoft.VisualStudio.Tools.Applications.Runtime), which only Office's
// VSTO loader provides. The host (stubs/OutlookHost) drives an add-in through
// IEntryPoint and asks it for its ribbon through RequestService, as the real
// loader does.
using System;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StartupObjectAttribute : Attribute
    {
        public StartupObjectAttribute(int index)
        {
        }
    }

    public interface IEntryPoint
    {
        void Initialize();

        void OnStartup();

        void OnShutdown();
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    public interface Factory
    {
    }

    public abstract class OutlookAddInBase : Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint
    {
        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
        {
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        protected virtual void Initialize()
        {
        }

        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        public object RequestService(Guid serviceGuid)
        {
            // Any other service GUID gives null in this stub, whereas VSTO's base class also
            // serves other requests, such as the automation object from
            // RequestComAddInAutomationService.
            return serviceGuid == typeof(Microsoft.Office.Core.IRibbonExtensibility).GUID ? CreateRibbonExtensibilityObject() : null;
        }

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.Initialize() => Initialize();

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

        void Microsoft.VisualStudio.Tools.Applications.Runtime.IEntryPoint.OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
    }
}
