using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace SolreNor.Ssms
{
    /// <summary>
    /// Watches the query tabs and, when one goes away for good, writes its text to the tab history,
    /// so that closing a tab still holding a half-written query does not throw the work away.
    ///
    /// Every failure, including the unresolvable ones (a document that is not a text buffer, a buffer
    /// that cannot be read), comes out as a one-line log entry and leaves the tab closing as usual.
    /// </summary>
    internal sealed class TabHistoryRecorder : IVsRunningDocTableEvents, IDisposable
    {
        // Past this size the tab is far more likely to be a data dump than text anyone rewrites, and it
        // is not saved.
        private const int MaxChars = 20 * 1024 * 1024;

        private readonly TabHistoryStore _store;
        private readonly IVsRunningDocumentTable _rdt;
        private uint _adviseCookie;

        // Which server and database each open query tab was on, as last read from its editor.
        private sealed class Seen
        {
            public string Server;
            public string Database;
        }
        private readonly Dictionary<uint, Seen> _queryDocs = new Dictionary<uint, Seen>();

        public TabHistoryRecorder(TabHistoryStore store)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _store = store;
            _rdt = ServiceProvider.GlobalProvider.GetService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
            if (_rdt == null)
            {
                Log.Write("tab history: running document table not available; not recording");
                return;
            }

            // The tabs already open when recording starts are remembered as well.
            foreach (QueryTab tab in QueryTab.GetOpenTabs())
            {
                object cookieValue;
                if (!ErrorHandler.Succeeded(tab.Frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocCookie, out cookieValue)))
                    continue;
                // The frame property may come back boxed as an int or as another integer type; a
                // negative int is reinterpreted bit for bit rather than rejected.
                uint cookie = cookieValue is int ? (uint)(int)cookieValue : Convert.ToUInt32(cookieValue);
                Remember(cookie, tab.Frame);
            }

            // Advising comes after the open tabs are remembered, so no event arrives while the
            // dictionary is still being filled; if advising throws, the constructor throws and
            // nothing is recorded.
            ErrorHandler.ThrowOnFailure(_rdt.AdviseRunningDocTableEvents(this, out _adviseCookie));
            Log.Write("tab history: recording, SSMS " + Log.SsmsVersion() + ", " + _queryDocs.Count + " query tab(s) already open");
        }

        public void Dispose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // A zero cookie means never advised or already unadvised, so Dispose can run twice
            // without calling the table again.
            if (_rdt != null && _adviseCookie != 0)
            {
                _rdt.UnadviseRunningDocTableEvents(_adviseCookie);
                _adviseCookie = 0;
            }
        }

        public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Each show and hide refreshes the remembered server and database, so the values saved
            // are the last ones seen before the close, not those at open.
            Remember(docCookie, pFrame);
            return VSConstants.S_OK;
        }

        public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Remember(docCookie, pFrame);
            return VSConstants.S_OK;
        }

        public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Only when the last lock goes is the document closed for good.
            if (dwReadLocksRemaining + dwEditLocksRemaining == 0)
                Capture(docCookie);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// These events carry nothing the history needs, but the interface requires them to return
        /// S_OK.
        /// </summary>
        public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) { return VSConstants.S_OK; }
        public int OnAfterSave(uint docCookie) { return VSConstants.S_OK; }
        public int OnAfterAttributeChange(uint docCookie, uint grfAttribs) { return VSConstants.S_OK; }

        private void Remember(uint cookie, IVsWindowFrame frame)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                object view;
                if (frame == null || ErrorHandler.Failed(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out view)))
                    return;
                SqlEditor editor = SqlEditor.TryCreate(view);
                if (editor == null)
                    return;                                 // not a query tab (a table list, a profiler, ...)
                Seen seen;
                if (!_queryDocs.TryGetValue(cookie, out seen))
                    _queryDocs[cookie] = seen = new Seen();
                // A null from the editor keeps the earlier value, so a tab that loses its
                // connection before closing is still saved with the server it was last on.
                seen.Server = editor.ServerName ?? seen.Server;
                seen.Database = editor.CurrentDatabase ?? seen.Database;
            }
            catch (Exception ex)
            {
                // Exceptions stop here so a failing read never breaks the shell's window events;
                // the log gets only the exception type.
                Log.Write("tab history: reading tab state threw " + Log.Describe(ex));
            }
        }

        private void Capture(uint docCookie)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                Seen seen;
                if (!_queryDocs.TryGetValue(docCookie, out seen))
                    return;                                 // not one we were watching
                // Removed before the save is attempted, so a failing save cannot leave a stale
                // entry that a reused cookie would inherit.
                _queryDocs.Remove(docCookie);

                IntPtr docData = IntPtr.Zero;
                string path;
                object resolved;
                try
                {
                    uint flags, readLocks, editLocks;
                    IVsHierarchy hierarchy;
                    uint itemId;
                    ErrorHandler.ThrowOnFailure(_rdt.GetDocumentInfo(docCookie, out flags, out readLocks, out editLocks, out path, out hierarchy, out itemId, out docData));
                    // The object is resolved inside the try so the pointer can be released in the
                    // finally whatever GetDocumentInfo or the marshalling does.
                    resolved = docData != IntPtr.Zero ? Marshal.GetObjectForIUnknown(docData) : null;
                }
                finally
                {
                    // GetDocumentInfo addrefs the object, so whatever came back has to be let go here in
                    // either case; the pointer is in hand as a managed object by now.
                    if (docData != IntPtr.Zero)
                        Marshal.Release(docData);
                }

                string text = ReadText(resolved);
                if (text == null)
                {
                    Log.Write("tab history: closed query document has no readable text (" + (resolved == null ? "no doc data" : resolved.GetType().Name) + ")");
                    return;
                }
                // MaxChars counts UTF-16 characters, not bytes: 20 * 1024 * 1024 = 20,971,520
                // characters.
                if (text.Length > MaxChars)
                {
                    Log.Write("tab history: skipped a " + text.Length.ToString("N0") + "-character document (limit " + MaxChars.ToString("N0") + ")");
                    return;
                }

                // Save returns null for blank text and for text whose hash matches the last save
                // of the same path; both end up as the same log line.
                TabHistoryEntry saved = _store.Save(path, seen.Server, seen.Database, text);
                Log.Write(saved == null
                    ? "tab history: closed tab blank or unchanged since last saved; not saved"
                    : "tab history: saved " + saved.Id + " (" + saved.Lines + " lines) " + Log.Id("srv", seen.Server) + " " + Log.Id("db", seen.Database));
            }
            catch (Exception ex)
            {
                Log.Write("tab history: saving a closed tab threw " + Log.Describe(ex));
            }
        }

        // The document data of a query tab at the moment it goes for good. A query window's buffer is a
        // text buffer, or something that provides one; anything else is left alone rather than guessed at.
        private static string ReadText(object docData)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            IVsTextLines lines = docData as IVsTextLines;
            if (lines == null)
            {
                IVsTextBufferProvider provider = docData as IVsTextBufferProvider;
                IVsTextLines buffer;
                if (provider != null && ErrorHandler.Succeeded(provider.GetTextBuffer(out buffer)))
                    lines = buffer;
            }
            if (lines == null)
                return null;

            int lineCount, lastLength;
            // GetLastLineIndex gives the last line's index and length, so reading from (0,0) to
            // that point covers the whole buffer, including an empty one.
            if (ErrorHandler.Failed(lines.GetLastLineIndex(out lineCount, out lastLength)))
                return null;
            string text;
            if (ErrorHandler.Failed(lines.GetLineText(0, 0, lineCount, lastLength, out text)))
                return null;
            return text;
        }
    }
}
