using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace SolreNor.Ssms
{
    /// <summary>One open query tab: its window frame and its SQL editor.</summary>
    internal sealed class QueryTab
    {
        public QueryTab(IVsWindowFrame frame, SqlEditor editor, string name, string caption)
        {
            Frame = frame;
            Editor = editor;
            Name = name;
            Caption = caption;
        }

        public IVsWindowFrame Frame { get; }
        public SqlEditor Editor { get; }
        public string Name { get; }
        public string Caption { get; }

        /// <summary>
        /// The open query tabs, in the same order as the tab control where the layout can be read.
        /// </summary>
        public static List<QueryTab> GetOpenTabs()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var uiShell = (IVsUIShell)ServiceProvider.GlobalProvider.GetService(typeof(SVsUIShell));
            var result = new List<QueryTab>();
            if (uiShell == null || ErrorHandler.Failed(uiShell.GetDocumentWindowEnum(out var frames)) || frames == null)
                return result;

            var slot = new IVsWindowFrame[1];
            // Frames are fetched one at a time; the loop ends on anything but S_OK with exactly
            // one frame.
            while (frames.Next(1, slot, out var fetched) == VSConstants.S_OK && fetched == 1)
            {
                IVsWindowFrame frame = slot[0];
                if (ErrorHandler.Failed(frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var docView)))
                    continue;
                SqlEditor editor = SqlEditor.TryCreate(docView);
                if (editor == null)
                    continue;                               // not a query tab (a table list, a profiler, ...)

                // These lookups are not checked; a failed call leaves the value null and the name
                // falls back to the caption.
                frame.GetProperty((int)__VSFPROPID.VSFPROPID_Caption, out var caption);
                frame.GetProperty((int)__VSFPROPID.VSFPROPID_pszMkDocument, out var document);
                string docName = document as string;
                // Name prefers the document's file name; a tab without a moniker uses its caption,
                // which may be null.
                string name = !string.IsNullOrEmpty(docName) ? Path.GetFileName(docName) : caption as string;
                result.Add(new QueryTab(frame, editor, name, caption as string));
            }

            // GetDocumentWindowEnum does not give the tabs in the order they are shown, so sort them by
            // their position in the document well; ties keep the enumeration order.
            Dictionary<object, int> order = DocumentWellOrder();
            if (order.Count == 0)
                return result;
            var indexed = new List<(QueryTab tab, int enumIndex, int visual)>(result.Count);
            for (int i = 0; i < result.Count; i++)
                indexed.Add((result[i], i, VisualIndex(order, result[i].Frame)));
            // List.Sort is not stable, so the enumeration index is the explicit tie-breaker that
            // keeps equal positions in enumeration order.
            indexed.Sort((a, b) => a.visual != b.visual ? a.visual.CompareTo(b.visual) : a.enumIndex.CompareTo(b.enumIndex));
            result.Clear();
            foreach (var entry in indexed)
                result.Add(entry.tab);
            return result;
        }

        public bool IsSameFrame(IVsWindowFrame other)
        {
            return other != null && (ReferenceEquals(Frame, other) || Equals(Frame, other));
        }

        // The position of the frame's view in the document well; a frame not found there goes last.
        private static int VisualIndex(Dictionary<object, int> order, IVsWindowFrame frame)
        {
            object view = SqlEditor.GetProperty(frame, "FrameView");
            // int.MaxValue puts frames that cannot be located after all others without overflowing
            // any arithmetic.
            return view != null && order.TryGetValue(view, out int position) ? position : int.MaxValue;
        }

        // Layout elements are told apart by reference.
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            /// <summary>
            /// Layout elements may override Equals, so identity is compared by reference to keep
            /// distinct elements apart.
            /// </summary>
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }

        // Maps each element of the shell's window layout to its position, in layout order.
        private static Dictionary<object, int> DocumentWellOrder()
        {
            var order = new Dictionary<object, int>(ReferenceComparer.Instance);
            try
            {
                Type viewManager = null;
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The layout manager is found by reflection among loaded assemblies; if it is
                    // not loaded, the order stays empty and the enumeration order is used.
                    if (loaded.GetName().Name != "Microsoft.VisualStudio.Shell.ViewManager")
                        continue;
                    viewManager = loaded.GetType("Microsoft.VisualStudio.PlatformUI.Shell.ViewManager");
                    if (viewManager != null)
                        break;
                }
                object manager = viewManager?.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null);
                object root = manager != null ? SqlEditor.GetProperty(manager, "WindowProfile") : null;
                if (root != null)
                    Walk(root, order, 0);
            }
            catch
            {
                // The enumeration order then stands on its own.
                order.Clear();
            }
            return order;
        }

        // Elements with children are walked in order and the leaves are numbered as they come. The depth
        // limit guards against a tree deeper than the shell's own layout.
        private static void Walk(object element, Dictionary<object, int> order, int depth)
        {
            if (element == null || depth > 64)
                return;
            if (SqlEditor.GetProperty(element, "Children") is System.Collections.IEnumerable children && !(children is string))
            {
                // Children are copied to a list first, so a change to the layout during the walk
                // does not break the enumeration.
                foreach (object child in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(children)))
                    Walk(child, order, depth + 1);
            }
            else if (!order.ContainsKey(element))
            {
                order.Add(element, order.Count);
            }
        }
    }
}
