// Stand-in for the gong-wpf-dragdrop package, which no registry here serves. It holds only the
// types the client's drop targets use: what is dragged, where from, and how the drop is shown.
using System;
using System.Collections;
using System.Windows.Documents;

namespace GongSolutions.Wpf.DragDrop
{
    public interface IDragInfo
    {
        IEnumerable SourceCollection { get; }
    }

    public interface IDropInfo
    {
        object Data { get; }
        IDragInfo DragInfo { get; }
        bool NotHandled { get; set; }
        Type DropTargetAdorner { get; set; }
    }

    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);
        void Drop(IDropInfo dropInfo);
    }

    /// <summary>The adorner types a drop target can ask for.</summary>
    public static class DropTargetAdorners
    {
        public static Type Insert { get; } = typeof(Adorner);
    }
}
