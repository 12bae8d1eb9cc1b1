// A plain stand-in, compiled only in builds off Windows: Mono's Windows Forms lacks the .NET 4.7
// DPI members (Control.DeviceDpi, Form.OnDpiChanged, DpiChangedEventArgs). A type in the file's
// own namespace wins over the usings, so the launcher's forms and panel bind to these. Xvfb's DPI is 96.
namespace DesktopShell
{
    internal class Form : System.Windows.Forms.Form
    {
        public new int DeviceDpi => 96;

        protected virtual void OnDpiChanged(System.Windows.Forms.DpiChangedEventArgs e) { }
    }

    internal class Panel : Launcher.Panel { }
}

namespace Launcher
{
    internal class Form : System.Windows.Forms.Form
    {
        public new int DeviceDpi => 96;
    }

    internal class Panel : System.Windows.Forms.Panel
    {
        public new int DeviceDpi => 96;
    }
}

namespace System.Windows.Forms
{
    public class DpiChangedEventArgs : EventArgs { }
}
