// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows (not AutoCAD): the main window handle.
namespace Autodesk.AutoCAD.Windows
{
    public partial class Window
    {
        public IntPtr Handle => IntPtr.Zero;
        public string Text { get; set; } = "AutoCAD";
    }
}
