// Stand-in for the Visual Studio shell's window layout manager: the stand-in SSMS host puts its document
// well here, as an element whose Children are the tabs' views in the order they are shown.
namespace Microsoft.VisualStudio.PlatformUI.Shell
{
    public sealed class ViewManager
    {
        public static ViewManager Instance { get; } = new ViewManager();

        public object WindowProfile { get; set; }
    }
}
