/*
 * Sets up a background-loadable package that registers three menu commands, starts recording tab
 * history and prunes old history files on a thread-pool thread. One `_tabHistoryStore` is shared
 * by the recorder, both history commands and the pruning task. `LinkedTabs` lives as long as the
 * package, so each run of the bulk-connection command builds a new `BulkConnectionChanger` but
 * sees the links left by earlier runs. Each command runs on the UI thread through `AddCommand`,
 * which catches any exception from the handler, logs it and shows it in a message box.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace SolreNor.Ssms
{
    /// <summary>
    /// Background loading is allowed and the package asks for background auto-load on the listed
    /// context, so `InitializeAsync` may start off the UI thread.
    /// </summary>
    [PackageRegistration( UseManagedResourcesOnly = true, AllowsBackgroundLoading = true )]
    [ProvideMenuResource( "Menus.ctmenu", 1 )]
    [ProvideAutoLoad( "{E80EF1CB-6D64-4609-8FAA-FEACFD3BC89F}", PackageAutoLoadFlags.BackgroundLoad )]
    [Guid( PackageGuidString )]
    public sealed class BrillPackage : AsyncPackage
    {
        /// <summary>
        /// The `Guid` attribute reads this constant, so this string is the package's registered
        /// identity.
        /// </summary>
        public const string PackageGuidString = "f3691190-d970-4440-a4f2-4b6d6aedd22d";

        /// <summary>Command set of this extension's menu commands.</summary>
        public static readonly Guid CommandSetGuid = new Guid( "a04847c7-db02-4d95-9dc7-bf676e20a0e5" );

        /// <summary>Command ids, scoped to <see cref="CommandSetGuid"/>. The ids only need to be unique within
        /// this extension's own command set.</summary>
        public const int ChangeConnectionForTabsCommandId = 0x0100;
        /// <summary>
        /// Both history commands pass `TabHistory.Title` as their title, so their error boxes share
        /// one caption.
        /// </summary>
        public const int TabHistoryCommandId = 0x0200;
        public const int ReopenClosedTabCommandId = 0x0201;

        internal const string SuiteName = "SolreNor";

        /// <summary>
        /// Stays null if the recorder constructor throws; `Dispose` checks for that.
        /// </summary>
        private TabHistoryRecorder _tabHistoryRecorder;

        /// <summary>Which query tabs have been linked for bulk connection changes. Session only, never persisted.</summary>
        internal LinkedTabGroup LinkedTabs { get; } = new LinkedTabGroup();

        /// <summary>
        /// One store instance, read and written by the recorder, the history commands and the
        /// pruning task alike.
        /// </summary>
        private readonly TabHistoryStore _tabHistoryStore = new TabHistoryStore();

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Everything after this point runs on the UI thread, including command registration
            // and creating the recorder, which `Dispose` later only disposes from the UI thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            // If the service is missing or is not an `OleMenuCommandService`, no commands are
            // added, but recording and pruning still start.
            if (await GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commandService)
            {
                // A new changer is built per invocation; only `LinkedTabs` carries over between
                // runs.
                AddCommand(commandService, ChangeConnectionForTabsCommandId, BulkConnectionChanger.Title,
                    () => new BulkConnectionChanger(this, LinkedTabs).Run());
                AddCommand(commandService, TabHistoryCommandId, TabHistory.Title,
                    () => new TabHistory(this, _tabHistoryStore).ShowHistory());
                AddCommand(commandService, ReopenClosedTabCommandId, TabHistory.Title,
                    () => new TabHistory(this, _tabHistoryStore).ReopenLast());
            }

            // A recorder failure is logged and swallowed, so the commands registered above stay
            // usable.
            try
            {
                _tabHistoryRecorder = new TabHistoryRecorder(_tabHistoryStore);
            }
            catch (Exception e)
            {
                Log.Write("tab history: couldn't start recording: " + Log.Describe(e));
            }

            // Fire and forget, on a background thread.
            _ = JoinableTaskFactory.RunAsync(async () =>
            {
                // Moves the rest of the task off the UI thread so `Prune`'s file work does not
                // block the shell.
                await TaskScheduler.Default;
                try
                {
                    // `Prune` returns how many files it removed; nothing is logged when that count
                    // is zero.
                    int removed = _tabHistoryStore.Prune();
                    if (removed > 0)
                        Log.Write($"tab history: removed {removed} file(s) older than {TabHistoryStore.KeepDays} days");
                }
                catch (Exception e)
                {
                    // Not important to the user, but useful to be able to see in the log afterwards.
                    Log.Write("tab history: cleanup threw " + Log.Describe(e));
                }
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _tabHistoryRecorder != null)
            {
                // The recorder is disposed only when this runs on the UI thread; on any other
                // thread the reference is just dropped below.
                if (ThreadHelper.CheckAccess())
                {
                    try
                    {
                        _tabHistoryRecorder.Dispose();
                    }
                    catch
                    {
                        // Nothing to do with it while the package is going away.
                    }
                }
                // Cleared in both cases, so a second `Dispose` call does not touch the recorder
                // again.
                _tabHistoryRecorder = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Wraps `run` in a menu handler bound to `commandId` in `CommandSetGuid`; `title` is used
        /// only in the log line and the error box caption.
        /// </summary>
        private void AddCommand(OleMenuCommandService commandService, int commandId, string title, Action run)
        {
            commandService.AddCommand(new System.ComponentModel.Design.MenuCommand(
                delegate
                {
                    // This check sits outside the try, so its exception is not caught by the
                    // handler below.
                    ThreadHelper.ThrowIfNotOnUIThread();
                    try
                    {
                        run();
                    }
                    catch (Exception e)
                    {
                        // The failure is logged first, then the full `e.ToString()` text is shown
                        // to the user in a critical OK box.
                        Log.Write($"{title}: command threw {Log.Describe(e)}");
                        VsShellUtilities.ShowMessageBox(this, e.ToString(), title,
                            Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_CRITICAL,
                            Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                            Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    }
                },
                new System.ComponentModel.Design.CommandID(CommandSetGuid, commandId)));
        }
    }
}
