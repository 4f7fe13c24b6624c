// Stand-in for the Visual Studio SDK (Microsoft.VisualStudio.Interop, Microsoft.VisualStudio.Shell.Framework):
// the interop interfaces, enums, service types and helpers that src/ and the stand-in host call, with
// the real names, values and signatures and only the members that are called.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio
{
    public static class VSConstants
    {
        public const int S_OK = 0;
        public const int E_FAIL = unchecked((int)0x80004005);

        public enum VSSELELEMID
        {
            SEID_DocumentFrame = 2
        }
    }

    public static class ErrorHandler
    {
        public static bool Succeeded(int hr)
        {
            return hr >= 0;
        }

        public static bool Failed(int hr)
        {
            return hr < 0;
        }

        public static int ThrowOnFailure(int hr)
        {
            if (Failed(hr))
                Marshal.ThrowExceptionForHR(hr);
            return hr;
        }
    }
}

namespace Microsoft.VisualStudio.Shell.Interop
{
    public enum __VSFPROPID
    {
        VSFPROPID_DocView = -3001,
        VSFPROPID_Caption = -3004,
        VSFPROPID_DocCookie = -4000,
        VSFPROPID_pszMkDocument = -4003
    }

    public enum OLEMSGICON
    {
        OLEMSGICON_CRITICAL = 1,
        OLEMSGICON_WARNING = 3,
        OLEMSGICON_INFO = 4
    }

    public enum OLEMSGBUTTON
    {
        OLEMSGBUTTON_OK = 0,
        OLEMSGBUTTON_YESNOCANCEL = 3
    }

    public enum OLEMSGDEFBUTTON
    {
        OLEMSGDEFBUTTON_FIRST = 0
    }

    public interface SVsUIShell { }
    public interface SVsShellMonitorSelection { }
    public interface SVsStatusbar { }
    public interface SVsRunningDocumentTable { }

    /// <summary>
    /// Unlike the SDK's interop interface, this one has no ComImport or Guid attribute and declares
    /// only Show and GetProperty, so it cannot stand in for a real COM window frame.
    /// </summary>
    public interface IVsWindowFrame
    {
        int Show();
        int GetProperty(int propid, out object pvar);
    }

    public interface IEnumWindowFrames
    {
        int Next(uint celt, IVsWindowFrame[] rgelt, out uint pceltFetched);
    }

    public interface IVsUIShell
    {
        int GetDocumentWindowEnum(out IEnumWindowFrames ppenum);
        int GetDialogOwnerHwnd(out IntPtr phwnd);
        int ShowMessageBox(uint dwCompRole, ref Guid rclsidComp, string pszTitle, string pszText, string pszHelpFile,
            uint dwHelpContextID, OLEMSGBUTTON msgbtn, OLEMSGDEFBUTTON msgdefbtn, OLEMSGICON msgicon, int fSysAlert, out int pnResult);
    }

    public interface IVsMonitorSelection
    {
        int GetCurrentElementValue(uint elementid, out object pvarValue);
    }

    public interface IVsStatusbar
    {
        int SetText(string pszText);
    }

    public interface IVsHierarchy { }

    public interface IVsRunningDocTableEvents
    {
        int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining);
        int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame);
        int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame);
    }

    public interface IVsRunningDocumentTable
    {
        int AdviseRunningDocTableEvents(IVsRunningDocTableEvents pSink, out uint pdwCookie);
        int UnadviseRunningDocTableEvents(uint dwCookie);
        int GetDocumentInfo(uint docCookie, out uint pgrfRDTFlags, out uint pdwReadLocks, out uint pdwEditLocks,
            out string pbstrMkDocument, out IVsHierarchy ppHier, out uint pitemid, out IntPtr ppunkDocData);
    }

    public interface IVsTextBufferProvider
    {
        int GetTextBuffer(out TextManager.Interop.IVsTextLines ppTextBuffer);
    }
}

namespace Microsoft.VisualStudio.TextManager.Interop
{
    public interface IVsTextLines
    {
        int GetLastLineIndex(out int piLine, out int piIndex);
        int GetLineText(int iStartLine, int iStartIndex, int iEndLine, int iEndIndex, out string pbstrBuf);
    }
}

namespace EnvDTE
{
    public interface DTE
    {
        void ExecuteCommand(string CommandName, string CommandArgs = "");
    }
}
