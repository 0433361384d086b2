// Stands in for the CustomWindow library (not in the tree, served by no registry): the state of
// a window button drawn by EssentialWindow.
namespace CustomWindow
{
    public enum WindowButtonState
    {
        Normal,
        Disabled,
        Hidden,
    }
}
