// STAND-IN for NinjaTrader 8's windows: NTWindow, the Control Center, charts and workspace
// persistence. NinjaTrader is the host and cannot be had here; these are plain WPF windows with
// only the members Trade Journal calls. They run only where WPF does. It is not NinjaTrader's code.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using NinjaTrader.Cbi;

namespace NinjaTrader.Gui.Tools
{
    public class NTWindow : Window
    {
        public string Caption
        {
            get { return Title; }
            set { Title = value; }
        }

        public object FindFirst(string name)
        {
            return LogicalTreeHelper.FindLogicalNode(this, name);
        }
    }

    public class NTMenuItem : MenuItem
    {
    }

    public interface IWorkspacePersistence
    {
        void Restore(XDocument document, XElement element);
        void Save(XDocument document, XElement element);
        WorkspaceOptions WorkspaceOptions { get; set; }
    }

    public class WorkspaceOptions
    {
        public WorkspaceOptions(string name, IWorkspacePersistence persistence)
        {
        }
    }
}

namespace NinjaTrader.Gui
{
    public class ControlCenter : Tools.NTWindow
    {
    }
}

namespace NinjaTrader.Gui.Chart
{
    public enum ShareScreenshotType { Chart, Window }

    public class Chart : Tools.NTWindow
    {
        /// <summary>The whole window rendered to a bitmap, whichever type is asked for.</summary>
        public BitmapSource GetScreenshot(ShareScreenshotType type, ChartControl chartControl)
        {
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            return bitmap;
        }
    }

    public class ChartControl : FrameworkElement
    {
        public Instrument Instrument { get; set; }
    }
}
