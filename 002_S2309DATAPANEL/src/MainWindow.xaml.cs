/*
 * Connects the boards found by discovery, on load and from the menu, and adds them to the shared
 * list App.S2309.Interfaces, which every handler here and the script link read. Loading starts the
 * script link before connecting. The Panels submenu is rebuilt each time it opens, saving gathers
 * the log records of all boards into one save, and closing disconnects every board.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Layout;

namespace S2309_DATA_PANEL
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Start catches its own failures, so a busy port costs only the script link and the
            // boards still connect.
            ScriptLink.Start();
            ConnectNewInterfaces();
        }

        /// <summary>
        /// Connects every board that discovery reports and that is not connected yet.
        /// </summary>
        void ConnectNewInterfaces()
        {
            List<object> found = new U2004_Interface().Find();
            found.AddRange(new U1713_11_Interface().Find());
            // The cast to S2309_Interface throws InvalidCastException for any other kind of object
            // either finder returns.
            foreach (S2309_Interface iface in found)
            {
                // Serials already in the list are skipped, so a second Connect only adds new
                // boards. If one pass finds a serial twice, the second is tried only when the
                // first failed to connect.
                if (App.S2309.Interfaces.Any(pred => pred.SerialNumber == iface.SerialNumber)) continue;
                if (iface.Connect())
                {
                    App.S2309.Interfaces.Add(iface);
                }
            }
        }

        private void ConnectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ConnectNewInterfaces();
        }

        /// <summary>
        /// Lists the closed panels of every board; choosing one docks it again.
        /// </summary>
        private void PanelsMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            PanelsMenuItem.Items.Clear();
            foreach (S2309_Interface iface in App.S2309.Interfaces.ToList())
            {
                foreach (LayoutContent layout in iface.Layouts.Where(pred => !DocumentPane.Children.Contains(pred)))
                {
                    MenuItem item = new MenuItem() { Header = iface.GetHardwareDescription() + " - " + layout.Title };
                    // Each item captures its own layout, and the menu is rebuilt on every opening,
                    // so a panel docked here is gone from the next list.
                    item.Click += (s, args) => DocumentPane.Children.Add(layout);
                    PanelsMenuItem.Items.Add(item);
                }
            }
            if (PanelsMenuItem.Items.Count == 0)
            {
                PanelsMenuItem.Items.Add(new MenuItem() { Header = "all panels shown", IsEnabled = false });
            }
        }

        private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            List<S2309_Interface.LogRecord> records = new List<S2309_Interface.LogRecord>();
            foreach (S2309_Interface iface in App.S2309.Interfaces.ToList())
            {
                records.AddRange(iface.GetLogRecords());
            }
            S2309_Interface.SaveRecords(records, "all boards");
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            foreach (S2309_Interface iface in App.S2309.Interfaces.ToList())
            {
                iface.Disconnect();
            }
        }
    }
}
