// Stand-in for the Visual Studio SDK (Microsoft.VisualStudio.Shell): the package base class, its
// registration attributes and the shell helpers that src/ calls, with only the members it calls.
using System;
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    /// <summary>A package that the shell loads in the background and initializes asynchronously.</summary>
    public abstract class AsyncPackage : IServiceProvider, IDisposable
    {
        private IServiceProvider _site;
        private OleMenuCommandService _menuCommands;

        public JoinableTaskFactory JoinableTaskFactory { get; private set; }

        /// <summary>
        /// What the shell does when it loads the package: sites it with the shell's services, makes the
        /// calling thread the UI thread and awaits <see cref="InitializeAsync"/>. The host calls it on its UI thread.
        /// </summary>
        public Task LoadAsync(IServiceProvider site, CancellationToken cancellationToken)
        {
            _site = site;
            ThreadHelper.MainThread = Thread.CurrentThread;
            ServiceProvider.GlobalProvider = new ServiceProvider(site);
            JoinableTaskFactory = new JoinableTaskContext().Factory;
            return InitializeAsync(cancellationToken, new Progress<ServiceProgressData>());
        }

        protected virtual Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            return Task.CompletedTask;
        }

        public Task<object> GetServiceAsync(Type serviceType)
        {
            return Task.FromResult(GetService(serviceType));
        }

        /// <summary>The package's own menu command service; every other service comes from the shell.</summary>
        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IMenuCommandService))
                return _menuCommands ?? (_menuCommands = new OleMenuCommandService(this));
            return _site?.GetService(serviceType);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class OleMenuCommandService : MenuCommandService
    {
        public OleMenuCommandService(IServiceProvider serviceProvider) : base(serviceProvider)
        {
        }
    }

    public class ServiceProgressData
    {
    }

    /// <summary>The shell's global service provider; set when the host loads a package.</summary>
    public sealed class ServiceProvider : IServiceProvider
    {
        private readonly IServiceProvider _services;

        public ServiceProvider(IServiceProvider services)
        {
            _services = services;
        }

        public static ServiceProvider GlobalProvider { get; internal set; }

        public object GetService(Type serviceType)
        {
            return _services.GetService(serviceType);
        }
    }

    public static class ThreadHelper
    {
        private const int RPC_E_WRONG_THREAD = unchecked((int)0x8001010E);

        internal static Thread MainThread { get; set; }

        public static bool CheckAccess()
        {
            return Thread.CurrentThread == MainThread;
        }

        public static void ThrowIfNotOnUIThread([CallerMemberName] string callerMemberName = "")
        {
            if (!CheckAccess())
                throw new COMException(callerMemberName + " must be called on the UI thread.", RPC_E_WRONG_THREAD);
        }
    }

    public static class VsShellUtilities
    {
        /// <summary>A message box through the shell's <see cref="IVsUIShell"/>; returns the button pressed.</summary>
        public static int ShowMessageBox(IServiceProvider serviceProvider, string message, string title, OLEMSGICON icon,
            OLEMSGBUTTON msgButton, OLEMSGDEFBUTTON defaultButton)
        {
            var uiShell = (IVsUIShell)serviceProvider.GetService(typeof(SVsUIShell));
            Guid clsid = Guid.Empty;
            ErrorHandler.ThrowOnFailure(uiShell.ShowMessageBox(0, ref clsid, title, message, null, 0, msgButton, defaultButton, icon, 0, out int result));
            return result;
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
        public bool AllowsBackgroundLoading { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideMenuResourceAttribute : Attribute
    {
        public ProvideMenuResourceAttribute(string resourceID, int version)
        {
            ResourceID = resourceID;
            Version = version;
        }

        public string ResourceID { get; }
        public int Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        public ProvideAutoLoadAttribute(string cmdUiContextGuid, PackageAutoLoadFlags flags)
        {
            LoadGuid = new Guid(cmdUiContextGuid);
            Flags = flags;
        }

        public Guid LoadGuid { get; }
        public PackageAutoLoadFlags Flags { get; }
    }

    [Flags]
    public enum PackageAutoLoadFlags
    {
        None = 0,
        BackgroundLoad = 2
    }
}
