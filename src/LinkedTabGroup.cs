using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;

namespace SolreNor.Ssms
{
    /// <summary>Which tabs were linked last time the command ran, to pre select them the next time.
    /// Session only, never written anywhere.</summary>
    internal sealed class LinkedTabGroup
    {
        private readonly List<IVsWindowFrame> _frames = new List<IVsWindowFrame>();

        public int Count => _frames.Count;

        /// <summary>
        /// Frames are compared with the tab's own frame check, not by reference to a QueryTab,
        /// because tab objects are rebuilt on every run.
        /// </summary>
        public bool Contains(QueryTab tab) => _frames.Any(tab.IsSameFrame);

        /// <summary>
        /// Replaces the whole group, so tabs that are no longer picked drop out of it.
        /// </summary>
        public void Set(IEnumerable<QueryTab> tabs)
        {
            _frames.Clear();
            _frames.AddRange(tabs.Select(t => t.Frame));
        }

        public void Clear()
        {
            _frames.Clear();
        }

        /// <summary>Drop anything whose tab has been closed, so a later change never targets it.</summary>
        public void Prune(IReadOnlyList<QueryTab> openTabs)
        {
            // A frame stays only while some open tab still owns it. With no open tabs, the group
            // empties.
            _frames.RemoveAll(frame => !openTabs.Any(t => t.IsSameFrame(frame)));
        }
    }
}
