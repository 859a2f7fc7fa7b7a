// Stand-in for the docking library (not available here): the panels show as tabs of a plain tab control; there is no floating, splitting or layout saving.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]

namespace Xceed.Wpf.AvalonDock
{
    public class DockingManager : ContentControl
    {
    }
}

namespace Xceed.Wpf.AvalonDock.Layout
{
    public class LayoutRoot : ContentControl
    {
    }

    public class LayoutPanel : ContentControl
    {
    }

    /// <summary>Holds the documents as tabs.</summary>
    public class LayoutDocumentPane : TabControl
    {
        public ItemCollection Children
        {
            get { return Items; }
        }
    }

    /// <summary>A tab whose title is its header.</summary>
    public class LayoutContent : TabItem
    {
        public string Title
        {
            get { return Header as string; }
            set { Header = value; }
        }

        public bool CanClose { get; set; } = true;

        /// <summary>Takes the tab out of its pane, unless CanClose is false.</summary>
        public void Close()
        {
            if (!CanClose)
            {
                return;
            }
            ItemsControl pane = ItemsControl.ItemsControlFromItemContainer(this) ?? Parent as ItemsControl;
            if (pane != null)
            {
                pane.Items.Remove(this);
            }
        }
    }

    public class LayoutDocument : LayoutContent
    {
    }
}
