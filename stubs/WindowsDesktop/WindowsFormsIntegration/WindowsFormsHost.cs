// Stand-in for WPF's WindowsFormsHost (WindowsFormsIntegration): a WPF element holding one WinForms control, with no
// window of its own.
namespace System.Windows.Forms.Integration
{
    public class WindowsFormsHost : FrameworkElement
    {
        public Control? Child { get; set; }
    }
}
