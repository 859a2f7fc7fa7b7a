/*
 * Lists the attached FTDI USB devices whose description matches the U2004 server name, shows them
 * in a combo box, and on Connect builds a U2004 hardware interface on the chosen device's COM
 * port. The interface, port name and serial number are stored in App.S2309 for the main window to
 * use. A false or throwing connect leaves Hardware_Interface null, and that null is the only sign
 * the caller gets that the dialog did not connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using U2004_11_Dll_Library;
using FTD2XX_NET;

namespace S2309_02_APPLICATION
{
    public partial class ConnectWindow : Window
    {
        /// <summary>
        /// Holds an interface object and a text description, with no logic of its own.
        /// </summary>
        public class ConnectInterface
        {
            public Object Interface { get; set; }
            public string HardwareDescription { get; set; }
        }        
        
        public ConnectWindow()
        {
            InitializeComponent();

            // Only devices whose description equals this string exactly are listed. Each item
            // shows the serial number and carries its FTDI_Port in Tag, so the Connect handler can
            // read the COM port name and serial back.
            foreach (FTDI_Port port in FindFtdiUsbDevices().Where(pred => (pred.NodeDescription == "U2004 Arinc 429 Server")).ToList())
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "u2004 - " + port.NodeSerialNumber;
                item.Tag = port;
                COMComboBox.Items.Add(item);
            }
            COMComboBox.Items.Refresh();

            // With an empty list the dialog still opens, and Connect then closes it without
            // touching Hardware_Interface.
            if (COMComboBox.Items.Count == 0)
            {
                MessageBox.Show("there aren't any ports to connect to\nclose this window, connect devices, and connect again :)");
            }

            // The first device is preselected so Connect works without the user picking one.
            if ((COMComboBox.SelectedIndex < 0) && (COMComboBox.Items.Count > 0))
            {
                COMComboBox.SelectedIndex = 0;
            }
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the window just closes and App.S2309 keeps its previous values.
            if (COMComboBox.SelectedItem != null)
            {
                try
                {
                    // ConnectionName and SerialNumber are set before the connect attempt, so they
                    // keep the chosen device's values even when the interface is then nulled.
                    App.S2309.Hardware_Interface = new U2004_11_Dll_Library.U2004();
                    App.S2309.ConnectionName = ((FTDI_Port)((ComboBoxItem)COMComboBox.SelectedItem).Tag).NodeComportName;
                    App.S2309.SerialNumber = ((FTDI_Port)((ComboBoxItem)COMComboBox.SelectedItem).Tag).NodeSerialNumber;

                    // On a failed connect the interface is nulled so the main window won't start
                    // the data worker, and the disconnect button stays dimmed.
                    if (App.S2309.Hardware_Interface.UsbConnect(App.S2309.ConnectionName) == false)
                    {
                        App.S2309.Hardware_Interface = null;
                        MessageBox.Show("unable to connect to " + ((ComboBoxItem)COMComboBox.SelectedItem).Content.ToString());
                    }
                    else ((MainWindow)Application.Current.MainWindow).DisconnectButton.Opacity = 1.0;
                }
                catch
                {
                    // Any exception from construction, the casts or UsbConnect ends the same way
                    // as a false return.
                    MessageBox.Show("unable to connect to " + ((ComboBoxItem)COMComboBox.SelectedItem).Content.ToString());
                    App.S2309.Hardware_Interface = null;
                }
            }
            // Runs on every path, so the modal ShowDialog in the main window returns whether or
            // not a connection was made.
            Close();
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Plain data for one device: COM port name, description and serial number.
        /// </summary>
        public class FTDI_Port
        {
            public string NodeComportName;
            public string NodeDescription;
            public string NodeSerialNumber;
        }
        /// <summary>
        /// Returns only devices that open by location and report a non-empty COM port name. If
        /// counting or listing fails, a console warning is written and an empty list is returned.
        /// </summary>
        public static List<FTDI_Port> FindFtdiUsbDevices()
        {
            List<FTDI_Port> details = new List<FTDI_Port>();

            // Create new instance of the FTDI device class
            FTDI ftdiDevice = new FTDI();

            // Determine the number of FTDI devices connected to the machine
            UInt32 deviceCount = 0;
            FTDI.FT_STATUS status = ftdiDevice.GetNumberOfDevices(ref deviceCount);

            // Check status
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("log.Warn: Unable to access FTDI");
                return details;
            }

            // Sized from the count so GetDeviceList fills one node per device.
            FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[deviceCount];

            // Populate our device list
            status = ftdiDevice.GetDeviceList(deviceList);

            // Check status
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                Console.WriteLine("log.Warn: Unable to access FTDI");
                return details;
            }

            foreach (FTDI.FT_DEVICE_INFO_NODE device in deviceList)
            {
                // Devices that fail to open are skipped without a message.
                status = ftdiDevice.OpenByLocation(device.LocId);
                if (status == FTDI.FT_STATUS.FT_OK)
                {
                    try
                    {
                        string comport;
                        // The status of GetCOMPort is not checked; only the null or empty test
                        // below decides whether the device is kept.
                        ftdiDevice.GetCOMPort(out comport);
                        if ((comport != null) && (comport.Length > 0))
                        {
                            FTDI_Port portItem = new FTDI_Port();

                            portItem.NodeComportName = comport;
                            portItem.NodeDescription = device.Description.ToString();
                            portItem.NodeSerialNumber = device.SerialNumber.ToString();
                            details.Add(portItem);
                        }
                    }
                    finally
                    {
                        // Closing in finally releases this handle before the next device is
                        // opened, even if reading its fields throws.
                        ftdiDevice.Close();
                    }
                }
            }
            return details;
        }
    }
}
