using System;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SolreNor.Ssms
{
    /// <summary>Small Visual Studio shell helpers.</summary>
    internal static class Shell
    {
        /// <summary>The document window that is currently active in the IDE, or null.</summary>
        public static IVsWindowFrame GetActiveDocumentFrame()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var monitor = (IVsMonitorSelection)ServiceProvider.GlobalProvider.GetService(typeof(SVsShellMonitorSelection));
            // A failed lookup or a value that is not a window frame both give null.
            if (monitor != null && ErrorHandler.Succeeded(monitor.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_DocumentFrame, out var value)))
                return value as IVsWindowFrame;
            return null;
        }

        /// <summary>The IDE's main window, for dialogs the add-in opens itself.</summary>
        public static IWin32Window MainWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var uiShell = (IVsUIShell)ServiceProvider.GlobalProvider.GetService(typeof(SVsUIShell));
            // A zero handle is treated as no owner, so the caller gets null instead of a window
            // wrapping handle zero.
            if (uiShell != null && ErrorHandler.Succeeded(uiShell.GetDialogOwnerHwnd(out var hwnd)) && hwnd != IntPtr.Zero)
                return new WindowHandle(hwnd);
            return null;
        }

        /// <summary>Show a short note in the IDE's status bar.</summary>
        public static void SetStatusBarText(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var bar = (IVsStatusbar)ServiceProvider.GlobalProvider.GetService(typeof(SVsStatusbar));
            // A missing status bar service is ignored rather than thrown.
            bar?.SetText(text);
        }

        /// <summary>A modal message box with a title, for the things a plain status-bar note would hide.</summary>
        public static void ShowMessage(IServiceProvider package, string title, string text, OLEMSGICON icon)
        {
            // Only an OK button is offered, so the result is not returned.
            VsShellUtilities.ShowMessageBox(package, text, title, icon, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        private sealed class WindowHandle : IWin32Window
        {
            /// <summary>
            /// Wraps a raw HWND for Windows Forms, which wants IWin32Window as a dialog owner.
            /// </summary>
            public WindowHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
