// Stands in for the CustomWindow library (not in the tree, served by no registry): a CustomDialog
// the user can resize.
using System;
using System.Windows;

namespace CustomWindow
{
    public class CustomResizableDialog : CustomDialog
    {
        public CustomResizableDialog(Window owner, string title, bool showOkCancel, UIElement content,
            Func<object, bool> okClicked = null)
            : base(owner, title, showOkCancel, content, okClicked)
        {
            this.ResizeMode = ResizeMode.CanResizeWithGrip;
        }
    }
}
