/*
 * Stand-in for the host's API: Autodesk.Windows, the ribbon as plain property bags. The host's
 * ribbon is present and empty until a plug-in adds a tab. Values of WPF types (orientation,
 * images) are kept as objects so that the classes load where WPF is missing.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Large }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonItem
    {
        private object image;
        private object largeImage;

        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object ToolTip { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public System.Windows.Media.ImageSource Image { get => (System.Windows.Media.ImageSource)image; set => image = value; }
        public System.Windows.Media.ImageSource LargeImage { get => (System.Windows.Media.ImageSource)largeImage; set => largeImage = value; }
    }

    public class RibbonButton : RibbonItem
    {
        private object orientation;

        public ICommand CommandHandler { get; set; }
        public System.Windows.Controls.Orientation Orientation
        {
            get => orientation is System.Windows.Controls.Orientation o ? o : default;
            set => orientation = value;
        }
    }
}
