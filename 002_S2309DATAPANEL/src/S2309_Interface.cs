using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Xceed.Wpf.AvalonDock.Layout;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// One board of the panel. The main window finds, connects and disconnects boards through
    /// this type, and each board docks its own panels.
    /// </summary>
    public abstract class S2309_Interface
    {
        public object Hardware_Interface { get; set; }
        public string SerialNumber { get; set; }
        public string ConnectionName { get; set; }
        public string Handle { get; set; }
        /// <summary>
        /// Every panel this board docked, shown or closed, so a closed one can be shown again.
        /// </summary>
        public List<LayoutContent> Layouts = new List<LayoutContent>();

        public abstract bool Connect();
        public abstract void Disconnect();
        public abstract List<object> Find();
        public abstract List<LogRecord> GetLogRecords(object args = null);
        public abstract string GetHardwareDescription();
        public abstract string Command(string command);
        public abstract byte[] Frame(byte[] frame);

        /// <summary>
        /// Docks the panel in the main window under the title and returns its LayoutContent.
        /// </summary>
        public object AddNewLayout(UserControl layout, string title, bool can_close)
        {
            LayoutDocument document = new LayoutDocument() { Title = title, Content = layout, CanClose = can_close };
            ((MainWindow)Application.Current.MainWindow).DocumentPane.Children.Add(document);
            Layouts.Add(document);
            return document;
        }

        /// <summary>
        /// Closes every panel of this board. It runs on the UI thread, because a data worker
        /// disconnects too.
        /// </summary>
        public void RemoveLayouts()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (LayoutContent layout in Layouts)
                {
                    layout.Close();
                }
                Layouts.Clear();
            });
        }

        public class LogRecord
        {
            public LogRecord(DateTimeOffset time, string message)
            {
                Time = time;
                Message = message;
            }
            public DateTimeOffset Time { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Asks for a .txt file and writes one line a record in time order, the UTC time first:
        /// "12:34:56.7890,port,label,0x…". The Playback Host plays this file.
        /// </summary>
        public static void SaveRecords(List<LogRecord> records, string description)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = "save the logs of " + description;
            dlg.DefaultExt = ".txt";
            dlg.Filter = "arinc 429 recording (.txt)|*.txt";
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    File.WriteAllLines(dlg.FileName, records.OrderBy(pred => pred.Time).Select(pred =>
                        pred.Time.UtcDateTime.ToString("HH:mm:ss.ffff", CultureInfo.InvariantCulture) + "," + pred.Message));
                }
                catch (Exception e)
                {
                    MessageBox.Show("error saving logs\n" + e.Message);
                }
            }
        }
    }
}
