/*
 * Connects the panel to one U2004 ARINC 429 unit over its FTDI USB serial port and mirrors the
 * hardware into WPF views. Connect builds eight receive and four transmit port views plus a
 * discrete-signal view, then starts DataWorker. DataWorker is a background loop that drains
 * asynchronous records from the device, feeds each port's view model, pushes user edits (scheduled
 * words, speed, run state) back to the hardware, and refreshes the discrete and counter displays.
 * Received records are also copied into per-port ring buffers, which Frame drains when a caller
 * sends verb 0x12; Frame forwards other known opcodes straight to the device. The worker leaves
 * its loop and calls Disconnect once it finds the serial port closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Linq.Expressions;
using System.Windows.Controls;
using System.Threading;
using System.Xml.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Windows.Documents;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Members cast Hardware_Interface back to the U2004 driver type to reach the device, so it
    /// must hold one; the full constructor sets it.
    /// </summary>
    public class U2004_Interface : S2309_Interface
    {
        /// <summary>
        /// Leaves Hardware_Interface, A429_PORTs and DiscretePorts unset, so an instance built this
        /// way can run Find but lacks the state Connect needs.
        /// </summary>
        public U2004_Interface() { }
        /// <summary>
        /// ftdi_serial becomes SerialNumber, which prefixes every port description and the hardware
        /// description; com_port_name is what Connect passes to UsbConnect.
        /// </summary>
        public U2004_Interface(U2004_11_Dll_Library.U2004 hardware, string ftdi_serial, string com_port_name)
        {
            Hardware_Interface = hardware;
            SerialNumber = ftdi_serial;
            ConnectionName = com_port_name;
            Handle = "U2004";
            A429_PORTs = new List<A429_PORT>();
            DiscretePorts = new ObservableCollection<DiscretePort>();
        }

        /// <summary>
        /// One property per physical port, filled by Connect; A429_PORTs holds the same twelve
        /// objects in creation order (rx0..rx7, then tx0..tx3), and that list is what the lookup
        /// and update loops walk.
        /// </summary>
        public A429_PORT A429_RX_0 { get; set; }
        public A429_PORT A429_RX_1 { get; set; }
        public A429_PORT A429_RX_2 { get; set; }
        public A429_PORT A429_RX_3 { get; set; }
        public A429_PORT A429_RX_4 { get; set; }
        public A429_PORT A429_RX_5 { get; set; }
        public A429_PORT A429_RX_6 { get; set; }
        public A429_PORT A429_RX_7 { get; set; }
        public A429_PORT A429_TX_0 { get; set; }
        public A429_PORT A429_TX_1 { get; set; }
        public A429_PORT A429_TX_2 { get; set; }
        public A429_PORT A429_TX_3 { get; set; }
        public List<A429_PORT> A429_PORTs { get; set; }

        /// <summary>
        /// Holds eleven entries after Connect: indices 0-2 are the ground discrete inputs and 3-10
        /// the outputs, and DataWorker writes them by those fixed indices.
        /// </summary>
        ObservableCollection<DiscretePort> DiscretePorts { get; set; }

        /// <summary>
        /// Bundles a hardware port with its view model and its grid layout; construction creates
        /// the view model first and hands that same instance to the layout.
        /// </summary>
        public class A429_PORT
        {
            public A429_PORT(U2004_Interface iF, U2004_11_Dll_Library.U2004.A429Port port, string description, bool is_tx_port)
            {
                Interface = iF;
                // For example, SerialNumber "X1" and description "rx0" give "X1 - rx0", and this
                // prefixed text is what the view model receives.
                Description = iF.SerialNumber + " - " + description;
                ViewModel = new A429_Layout.A429ViewModel(iF.Hardware_Interface, port, Description, is_tx_port);
                Layout = new A429_Layout(iF, port, ViewModel);
                Layout.A429DataGrid.AlternatingRowBackground = Utilities.GetNewColorBrush();
                Port = port;
                // Only transmit ports keep the add and remove buttons; on receive ports both are
                // collapsed.
                if (is_tx_port == false)
                {
                    Layout.AddButton.Visibility = System.Windows.Visibility.Collapsed;
                    Layout.RemoveButton.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            public U2004_Interface Interface { get; set; }
            public A429_Layout.A429ViewModel ViewModel { get; set; }
            public A429_Layout Layout { get; set; }
            public String Description { get; set; }
            public U2004_11_Dll_Library.U2004.A429Port Port { get; set; }
        }

        /// <summary>
        /// Bindable model for one discrete checkbox: IsSet drives the check state, and Opacity dims
        /// the box for one UI tick after its value changes.
        /// </summary>
        public class DiscretePort : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises PropertyChanged only if a listener is attached; with none the call does
            /// nothing.
            /// </summary>
            protected void NotifyPropertyChange(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
            }

            bool _is_set = false;
            /// <summary>
            /// The setter stores the raw hardware bit, while the getter inverts it for inputs: an
            /// input whose bit is 1 reads as false, and an output whose bit is 1 reads as true.
            /// </summary>
            public bool IsSet
            {
                get
                {
                    if (IsInput) return !_is_set; else return _is_set;
                }
                set
                {
                    // DataWorker writes this on every UI tick, so a changed bit dims the box to
                    // 0.5 and the next write of the same value restores full opacity; a bit that
                    // keeps toggling stays dim.
                    if (_is_set != value)
                    {
                        _is_set = value;
                        Opacity = 0.5;
                        NotifyPropertyChange("IsSet");
                    }
                    else
                    {
                        Opacity = 1;
                    }
                }
            }

            /// <summary>
            /// Set once in Connect; it decides whether the IsSet getter inverts the stored bit.
            /// </summary>
            public bool IsInput { get; set; }

            double _opacity = 1;
            public double Opacity
            {
                get
                {
                    return _opacity;
                }
                set
                {
                    if (_opacity != value)
                    {
                        _opacity = value;
                        NotifyPropertyChange("Opacity");
                    }
                }
            }

            string _name = "";
            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        NotifyPropertyChange("Name");
                    }
                }
            }
        }

        /// <summary>
        /// The discrete and counter view; Connect creates it, and DataWorker writes its fault text
        /// through the dispatcher.
        /// </summary>
        U2004_Disc_Layout disc_layout;

        /// <summary>
        /// Each of the 12 ports (codes 0x10..0x1B) has a ring of 128 records. AsyncIsPut marks the
        /// slots that are filled and not yet read, and it is the only handshake between the two
        /// indices.
        /// </summary>
        U2004_11_Dll_Library.U2004.A429Record[,] AsyncRecords = new U2004_11_Dll_Library.U2004.A429Record[12, 128];
        bool[,] AsyncIsPut = new bool[12, 128];
        /// <summary>
        /// Next slot Frame reads for each port; it advances only past slots that were filled.
        /// </summary>
        int[] AsyncRecordsGetIndex = new int[12];
        /// <summary>
        /// Next slot addA429RecordsToUnProcessedRecordsBuffer writes for each port; it does not
        /// advance while that slot is still unread, so a full ring drops new records instead of
        /// overwriting old ones.
        /// </summary>
        int[] AsyncRecordsPutIndex = new int[12];

        /// <summary>
        /// Runs as a background thread, so it does not keep the process alive; it runs DataWorker
        /// until the port closes.
        /// </summary>
        Thread DataWorkerThread;
        /// <summary>
        /// DataWorker sets this each UI tick from the managed heap size; while it is true, each
        /// port's record list is trimmed as records arrive.
        /// </summary>
        bool collectionsAreTooLarge = false;

        /// <summary>
        /// Opens the USB port, switches the driver to asynchronous reporting, builds all port and
        /// discrete views, then starts DataWorker; it returns true only when every step completes.
        /// A refused connection or any exception shows a message box and returns false.
        /// </summary>
        public override bool Connect()
        {
            try
            {
                if (((U2004_11_Dll_Library.U2004)Hardware_Interface).UsbConnect(ConnectionName))
                {
                    ((U2004_11_Dll_Library.U2004)Hardware_Interface).AsyncMode(true);
                    // FirmwareVersion is read as Unix seconds so the warning can show its month
                    // and year.
                    var dateTimeOffset = (DateTimeOffset.FromUnixTimeSeconds(((U2004_11_Dll_Library.U2004)Hardware_Interface).FirmwareVersion));
                    // Older firmware only triggers a warning; the connection still goes ahead.
                    if (((U2004_11_Dll_Library.U2004)Hardware_Interface).FirmwareVersion < 0x68963640)
                    {
                        MessageBox.Show("the U2004 driver is dated " + dateTimeOffset.Month + "/" + dateTimeOffset.Year + ", \n" + "and might not be compatilbe with this version of Canvas.\n" +
                                "Belvarex Avionics supports software dataloads of this unit");
                    }
                    // Each port is created, given its own layout through AddNewLayout and added to
                    // A429_PORTs, and this order is the order the later loops use.
                    A429_RX_0 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_RX_0, "rx0", false);
                    AddNewLayout(A429_RX_0.Layout, "rx0", true);
                    A429_PORTs.Add(A429_RX_0);
                    A429_RX_1 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_RX_1, "rx1", false);
                    AddNewLayout(A429_RX_1.Layout, "rx1", true);
                    A429_PORTs.Add(A429_RX_1);
                    A429_RX_2 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_RX_2, "rx2", false);
                    AddNewLayout(A429_RX_2.Layout, "rx2", true);
                    A429_PORTs.Add(A429_RX_2);
                    A429_RX_3 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_RX_3, "rx3", false);
                    AddNewLayout(A429_RX_3.Layout, "rx3", true);
                    A429_PORTs.Add(A429_RX_3);
                    A429_RX_4 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_RX_4, "rx4", false);
                    AddNewLayout(A429_RX_4.Layout, "rx4", true);
                    A429_PORTs.Add(A429_RX_4);
                    A429_RX_5 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_RX_5, "rx5", false);
                    AddNewLayout(A429_RX_5.Layout, "rx5", true);
                    A429_PORTs.Add(A429_RX_5);
                    A429_RX_6 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_RX_6, "rx6", false);
                    AddNewLayout(A429_RX_6.Layout, "rx6", true);
                    A429_PORTs.Add(A429_RX_6);
                    A429_RX_7 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_RX_7, "rx7", false);
                    AddNewLayout(A429_RX_7.Layout, "rx7", true);
                    A429_PORTs.Add(A429_RX_7);
                    A429_TX_0 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_TX_0, "tx0", true);
                    AddNewLayout(A429_TX_0.Layout, "tx0", true);
                    A429_PORTs.Add(A429_TX_0);
                    A429_TX_1 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_TX_1, "tx1", true);
                    AddNewLayout(A429_TX_1.Layout, "tx1", true);
                    A429_PORTs.Add(A429_TX_1);
                    A429_TX_2 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_TX_2, "tx2", true);
                    AddNewLayout(A429_TX_2.Layout, "tx2", true);
                    A429_PORTs.Add(A429_TX_2);
                    A429_TX_3 = new A429_PORT(this, U2004_11_Dll_Library.U2004.A429Port.A429_TX_3, "tx3", true);
                    AddNewLayout(A429_TX_3.Layout, "tx3", true);
                    A429_PORTs.Add(A429_TX_3);
                    // The discrete layout binds to this interface, while each checkbox gets its
                    // own DiscretePort as DataContext; the indices set here must match the bit
                    // masks used in DataWorker.
                    disc_layout = new U2004_Disc_Layout();
                    disc_layout.DataContext = this;
                    AddNewLayout(disc_layout, "disc", true);
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_IN_0", IsInput = true });
                    disc_layout.DiscreteIn_0_CheckBox.DataContext = DiscretePorts[0];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_IN_1", IsInput = true });
                    disc_layout.DiscreteIn_1_CheckBox.DataContext = DiscretePorts[1];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_IN_2", IsInput = true });
                    disc_layout.DiscreteIn_2_CheckBox.DataContext = DiscretePorts[2];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_OUT_0" });
                    disc_layout.DiscreteOut_0_CheckBox.DataContext = DiscretePorts[3];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_OUT_1" });
                    disc_layout.DiscreteOut_1_CheckBox.DataContext = DiscretePorts[4];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_OUT_2" });
                    disc_layout.DiscreteOut_2_CheckBox.DataContext = DiscretePorts[5];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_OUT_3" });
                    disc_layout.DiscreteOut_3_CheckBox.DataContext = DiscretePorts[6];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_OUT_4" });
                    disc_layout.DiscreteOut_4_CheckBox.DataContext = DiscretePorts[7];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_OUT_5" });
                    disc_layout.DiscreteOut_5_CheckBox.DataContext = DiscretePorts[8];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_OUT_6" });
                    disc_layout.DiscreteOut_6_CheckBox.DataContext = DiscretePorts[9];
                    DiscretePorts.Add(new DiscretePort { Name = "GND_DISC_OUT_7" });
                    disc_layout.DiscreteOut_7_CheckBox.DataContext = DiscretePorts[10];
                    Thread.Sleep(1000);
                    // The worker starts only after all port views, disc_layout and the eleven
                    // DiscretePorts exist, because it indexes DiscretePorts[0..10] and disc_layout
                    // directly.
                    DataWorkerThread = new Thread(new ThreadStart(DataWorker));
                    DataWorkerThread.IsBackground = true;
                    DataWorkerThread.Start();
                    return true;
                }
                else
                {
                    MessageBox.Show("cannot connect '" + GetHardwareDescription() + "' unable to connect", "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("unexpected error connecting to '" 
                    + GetHardwareDescription() + "' unable to connect\n" 
                    + "err: " + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }
        /// <summary>
        /// Closing the serial port is also what ends DataWorker's loop, since the loop checks
        /// IsOpen on each pass. If Close throws, the layouts and the registration in
        /// App.S2309.Interfaces stay, because the later steps are skipped.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                ((U2004_11_Dll_Library.U2004)Hardware_Interface).CommPort.Close();
                RemoveLayouts();
                App.S2309.Interfaces.Remove(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show("unexpected error disconnecting '" 
                    + GetHardwareDescription() + "'\n" 
                    + "err: " + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns one new, unconnected interface for each FTDI device whose node description
        /// matches, taking the serial and COM name from that device's entry. An error shows a
        /// message and returns whatever was collected before it.
        /// </summary>
        public override List<object> Find()
        {
            List<object> found_list = new List<object>();
            try
            {
                List<S2309_02_APPLICATION.ConnectWindow.FTDI_Port> ports = S2309_02_APPLICATION.ConnectWindow.FindFtdiUsbDevices().Where(x => x.NodeDescription == "U2004 Arinc 429 Server").ToList();
                foreach(var port in ports)
                {
                    U2004_Interface iface = new U2004_Interface(new U2004_11_Dll_Library.U2004(),port.NodeSerialNumber, port.NodeComportName);
                    found_list.Add(iface);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("unexpected error discovering U2004\n" + ex.Message);
            }
            return found_list;
        }
        /// <summary>
        /// When args is null, records come from every port; an A429Port value limits them to that
        /// port; any other type, or a port with no view, yields an empty list.
        /// </summary>
        public override List<LogRecord> GetLogRecords(object args = null)
        {
            List<LogRecord> list = new List<LogRecord>();
            try
            {
                List<A429_PORT> ports = new List<A429_PORT>();
                if (args == null)
                {
                    ports.AddRange(A429_PORTs.ToList());
                }
                else if (args.GetType() == typeof(U2004_11_Dll_Library.U2004.A429Port))
                {
                    U2004_11_Dll_Library.U2004.A429Port port = (U2004_11_Dll_Library.U2004.A429Port)args;
                    if (A429_PORTs.Any(pred => pred.Port == port))
                    {
                        A429_PORT a429_port = A429_PORTs.First(pred => pred.Port == port);
                        ports.Add(a429_port);
                    }
                }
                foreach (A429_PORT port in ports)
                {
                    list.AddRange(port.ViewModel.GetLogRecords());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("unexpected error getting logs for the U2004 Server\n" + ex.Message);
            }
            return list;
        }
        /// <summary>
        /// For example, serial "X1" gives "u2004 - X1".
        /// </summary>
        public override string GetHardwareDescription()
        {
            return "u2004" + " - " + SerialNumber;

        }
        /// <summary>
        /// Tries the command against this interface first; only a null reply sends it on to the
        /// U2004 driver object.
        /// </summary>
        public override string Command(string command)
        {
            string reply = Utilities.Command(typeof(U2004_Interface), this, command);
            if (reply == null)
            {
                reply = Utilities.Command(typeof(U2004_11_Dll_Library.U2004), Hardware_Interface, command);
            }
            return reply;
        }
        /// <summary>
        /// Answers one 75-byte request frame that has sync byte 0xA5 twice at each end, with
        /// channel at offset 2, verb at 3 and sequence at 4. On channel 0, verb 0x12 is served
        /// locally from the async rings, and any other verb defined in the driver's Opcode enum
        /// goes to the device. Every other case returns null.
        /// </summary>
        public override byte[] Frame(byte[] frame)
        {
            if (frame.Count() == 75) //what we will expect should look like this
            {
                int i = 0;
                // When both leading checks pass, i is 2, so the next three reads take offsets 2, 3
                // and 4.
                if (frame[i++] == 0xA5 &&
                    frame[i++] == 0xA5 &&
                    frame[74] == 0xA5 &&
                    frame[73] == 0xA5)
                {
                    byte channel = frame[i++];
                    byte verb = frame[i++];
                    byte sequence = frame[i++];
                    if (channel == 0)
                    {
                        if (verb == 0x12)
                        {
                            // Offset 7 names the ring by port code and offset 8 gives how many
                            // records are wanted; for example, port 0x13 selects ring 3, and a
                            // count of 20 is capped at 8 by the loop.
                            byte port = frame[7];
                            byte count = frame[8];
                            if (port >= 16 && port <= 27)
                            {
                                List<U2004_11_Dll_Library.U2004.A429Record> records = new List<U2004_11_Dll_Library.U2004.A429Record>();
                                int index = port - 0x10;
                                // The loop stops at the first empty or already-read slot, so the
                                // reply may carry fewer records than asked, or none. Each record
                                // taken clears its flag and advances the read index modulo 128, so
                                // index 127 wraps to 0.
                                for (int j = 0; j < count && j < 8; j++)
                                {
                                    if (AsyncRecords[index, AsyncRecordsGetIndex[index]] != null)
                                    {
                                        if (AsyncIsPut[index, AsyncRecordsGetIndex[index]])
                                        {
                                            records.Add(AsyncRecords[index, AsyncRecordsGetIndex[index]]);
                                            AsyncIsPut[index, AsyncRecordsGetIndex[index]] = false;
                                            AsyncRecordsGetIndex[index] = (AsyncRecordsGetIndex[index] + 1) % 128;
                                            continue;
                                        }
                                    }
                                    break;
                                }
                                // An empty list still produces a reply frame, which then carries
                                // only the port and sequence.
                                return GetFrameFromRecords(port, sequence, records);
                            }
                            return null;
                        }
                        else if (Enum.IsDefined(typeof(U2004_11_Dll_Library.U2004.Opcode), verb))
                        {
                            byte[] reply = ((U2004_11_Dll_Library.U2004)Hardware_Interface).Communicate(frame, true);
                            if (reply != null)
                            {
                                // The reply is accepted only if it echoes the request's verb
                                // (offset 3) and sequence (offset 4); otherwise the result is
                                // null, as it is for a missing reply.
                                if (frame[4] == reply[4] && frame[3] == reply[3])
                                {
                                    return reply;
                                }
                                return null;
                            }
                            return null;
                        }
                        return null;
                    }
                    return null;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Builds the reply for verb 0x12 with the sequence at offset 4 and the port at 7, followed
        /// by up to eight 8-byte records from offset 8, each a word then its ticks, both
        /// little-endian. For example, record 0 fills offsets 8-15 and record 7 fills 64-71. The
        /// checksum is written to offset 5 after every other byte is set, so any later change to
        /// the frame would invalidate it.
        /// </summary>
        byte[] GetFrameFromRecords(byte port, byte seq_num, List<U2004_11_Dll_Library.U2004.A429Record> records)
        {
            byte[] frame = ((U2004_11_Dll_Library.U2004)Hardware_Interface).CommFrame(0, 0x12);
            frame[4] = seq_num;
            frame[7] = port;
            int j = 0;
            foreach (var record in records)
            {
                frame[7 + j * 8 + 1] = (byte)((record.Word) & 0xFF);
                frame[7 + j * 8 + 2] = (byte)((record.Word >> 8) & 0xFF);
                frame[7 + j * 8 + 3] = (byte)((record.Word >> 16) & 0xFF);
                frame[7 + j * 8 + 4] = (byte)((record.Word >> 24) & 0xFF);
                frame[7 + j * 8 + 5] = (byte)((record.Ticks) & 0xFF);
                frame[7 + j * 8 + 6] = (byte)((record.Ticks >> 8) & 0xFF);
                frame[7 + j * 8 + 7] = (byte)((record.Ticks >> 16) & 0xFF);
                frame[7 + j * 8 + 8] = (byte)((record.Ticks >> 24) & 0xFF);
                j++;
                // Caps the payload at eight records even if more are passed.
                if (j == 8) break;
            }
            frame[5] = ((U2004_11_Dll_Library.U2004)Hardware_Interface).Checksum(frame);            
            return frame;
        }

        /// <summary>
        /// Each pass sleeps INTERFACE_IDLE_MS and then drains device records, while parameter
        /// updates and UI/status updates run on their own timers. The loop ends and disconnects
        /// when the port is found closed; an exception instead shows a message and ends the thread
        /// without disconnecting.
        /// </summary>
        public void DataWorker()
        {
            // Separate timestamps give the two periodic jobs independent rates. With
            // PARAMETER_PROCESS_RATE 100 and UI_UPDATE_RATE 500, for example, parameters update on
            // the first pass more than 100 ms after the last update, and the UI after 500 ms.
            DateTime DTNowInterface = DateTime.Now;
            DateTime DTNowParameter = DateTime.Now;
            try
            {
                U2004_11_Dll_Library.U2004 Inf = (U2004_11_Dll_Library.U2004)Hardware_Interface;
                while (true)
                {
                    Thread.Sleep((int)Properties.Settings.Default.INTERFACE_IDLE_MS);
                    // While CommPort is null, the loop keeps sleeping without polling.
                    if (((U2004_11_Dll_Library.U2004)Hardware_Interface).CommPort != null)
                    {
                        if (((U2004_11_Dll_Library.U2004)Hardware_Interface).CommPort.IsOpen == false)
                        {
                            break;
                        }
                        addA429RecordsToUnProcessedRecordsBuffer();
                        if (DateTime.Now.Subtract(DTNowParameter).TotalMilliseconds > Properties.Settings.Default.PARAMETER_PROCESS_RATE)
                        {
                            DTNowParameter = DateTime.Now;
                            updateA429Parameters();
                        }
                        if (DateTime.Now.Subtract(DTNowInterface).TotalMilliseconds > Properties.Settings.Default.UI_UPDATE_RATE)
                        {
                            DTNowInterface = DateTime.Now;
                            // Bits 0-2 of DiscreteInputs feed entries 0-2 and bits 0-7 of
                            // DiscreteOutputs feed entries 3-10; for example, outputs 0x05 sets
                            // GND_DISC_OUT_0 and GND_DISC_OUT_2.
                            DiscretePorts[0].IsSet = (Inf.DiscreteInputs & 0x01) != 0;
                            DiscretePorts[1].IsSet = (Inf.DiscreteInputs & 0x02) != 0;
                            DiscretePorts[2].IsSet = (Inf.DiscreteInputs & 0x04) != 0;
                            DiscretePorts[3].IsSet = (Inf.DiscreteOutputs & 0x01) != 0;
                            DiscretePorts[4].IsSet = (Inf.DiscreteOutputs & 0x02) != 0;
                            DiscretePorts[5].IsSet = (Inf.DiscreteOutputs & 0x04) != 0;
                            DiscretePorts[6].IsSet = (Inf.DiscreteOutputs & 0x08) != 0;
                            DiscretePorts[7].IsSet = (Inf.DiscreteOutputs & 0x10) != 0;
                            DiscretePorts[8].IsSet = (Inf.DiscreteOutputs & 0x20) != 0;
                            DiscretePorts[9].IsSet = (Inf.DiscreteOutputs & 0x40) != 0;
                            DiscretePorts[10].IsSet = (Inf.DiscreteOutputs & 0x80) != 0;
                            // Runs on each UI tick, pushing queued word edits and speed and run
                            // changes to the hardware and reading back port status.
                            updateA429Status();
                            // GetTotalMemory(false) reports the managed heap without forcing a
                            // collection; for example, 1.5 GB gives 1536 MB, which is compared
                            // against MAX_PROGRAM_MEMORY_SIZE.
                            long mb_used = GC.GetTotalMemory(false) / 1024 / 1024;
                            collectionsAreTooLarge = mb_used > Properties.Settings.Default.MAX_PROGRAM_MEMORY_SIZE;
                            // The counters are written through the application dispatcher, and
                            // Invoke blocks the worker until the text has been set.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                disc_layout.FaultTextBlock.Text = "async:          " + ((U2004_11_Dll_Library.U2004)Hardware_Interface).FramesAsyncCount +
                                                   "\nreceived:       " + ((U2004_11_Dll_Library.U2004)Hardware_Interface).FramesReceivedCount +
                                                   "\ntransmitted:    " + ((U2004_11_Dll_Library.U2004)Hardware_Interface).FramesTransmittedCount +
                                                   "\nchecksum fault: " + ((U2004_11_Dll_Library.U2004)Hardware_Interface).FramesChecksumError +
                                                   "\nmisalign fault: " + ((U2004_11_Dll_Library.U2004)Hardware_Interface).FramesMisalignedError +
                                                   "\ntime out fault: " + ((U2004_11_Dll_Library.U2004)Hardware_Interface).FramesTimedOut;
                            });
                        }
                    }
                }
                // Reached only through the break on a closed port.
                Disconnect();
            }
            catch (Exception e)
            {
                MessageBox.Show("data worker error with U2004 Server\n" + e.Message);
            }
        }

        /// <summary>
        /// Drains the records the driver has collected and routes each one two ways: into the
        /// port's ring for Frame, and, while the port's view model is running, into its record list
        /// and unprocessed buffer.
        /// </summary>
        void addA429RecordsToUnProcessedRecordsBuffer()
        {
            List<U2004_11_Dll_Library.U2004.A429Record> recs = ((U2004_11_Dll_Library.U2004)Hardware_Interface).AsyncCommunicate();
            foreach (var nRec in recs)
            {
                // A record whose word and ticks are both zero is skipped entirely.
                if (nRec.Word == 0 && nRec.Ticks == 0) continue;
                // Port codes 0x10..0x1B map to rings 0..11; for example, 0x1A gives 10.
                int x = (byte)((int)nRec.Port - 0x10);
                // If the put slot is still unread, the ring is full and this record is not stored
                // there, though it still reaches the view model below.
                if (AsyncIsPut[x, AsyncRecordsPutIndex[x]] == false)
                {
                    AsyncRecords[x, AsyncRecordsPutIndex[x]] = nRec;
                    AsyncIsPut[x, AsyncRecordsPutIndex[x]] = true;
                    AsyncRecordsPutIndex[x] = (AsyncRecordsPutIndex[x] + 1) % 128;
                }
                if (A429_PORTs.Any(pred => pred.Port == nRec.Port))
                {
                    A429_PORT a429 = A429_PORTs.First(pred => pred.Port == nRec.Port);
                    if (a429.ViewModel.IsRun)
                    {
                        A429_Layout.A429Record rec = new A429_Layout.A429Record(nRec.Word, nRec.Time);
                        rec.Ticks = nRec.Ticks;
                        // The add locks Records, the same object the trim below locks.
                        lock (a429.ViewModel.Records) a429.ViewModel.Records.Add(rec);
                        if (collectionsAreTooLarge)
                        {
                            // Trimming happens only under memory pressure and above 1024 records,
                            // and each trim removes the oldest 256; for example, 1025 records drop
                            // to 769.
                            if (a429.ViewModel.Records.Count > 1024)
                            {
                                lock (a429.ViewModel.Records) a429.ViewModel.Records.RemoveRange(0, 256);
                            }
                        }
                        a429.ViewModel.UnProcessedRecordsBuffer.Add(rec);
                    }
                }
            }
        }

        /// <summary>
        /// Lets each port's view model run its parameter processing at PARAMETER_PROCESS_RATE; this
        /// is called on the worker thread, not through the dispatcher.
        /// </summary>
        void updateA429Parameters()
        {
            foreach (var a429 in A429_PORTs)
            {
                a429.ViewModel.Update();
            }            
        }

        /// <summary>
        /// For each port, first lets its view model process new active words on the UI thread, then
        /// turns the queued remove, add and update lists into driver calls. Finally it reconciles
        /// speed, run state and the unique-SDI flags with the status the driver reports.
        /// </summary>
        void updateA429Status()
        {
            foreach(var a429 in A429_PORTs)
            {
                var vm = a429.ViewModel;
                // Invoke waits, so ProcessNewActiveWords has finished before the queues below are
                // read.
                a429.Layout.Dispatcher.Invoke(new Action(() =>
                {
                    vm.ProcessNewActiveWords();
                }));
                foreach (var word in vm.A429WordsToRemove)
                {
                    // Only transmit ports get driver calls; remove and update requests on receive
                    // ports are dropped when the lists are cleared.
                    if ((U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_0 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_1 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_2 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_3)
                    {
                        ((U2004_11_Dll_Library.U2004)Hardware_Interface).UnScheduleTxWord((U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort, word.Word);
                    }
                }
                vm.A429WordsToRemove.Clear();
                foreach (var word in vm.A429WordsToAdd)
                {
                    // The sign of the rate is dropped; for example, -50 becomes 50.
                    var rate = Convert.ToUInt16(Math.Abs(word.Rate));
                    ((U2004_11_Dll_Library.U2004)Hardware_Interface).PutIsUniqueSdi((U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort, word.Word, word.IsUniqueSdi);
                    // The unique-SDI setting above is sent for every port, receive or transmit,
                    // but scheduling is limited to transmit ports.
                    if ((U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_0 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_1 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_2 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_3)
                    {
                        // Only rates from 1 to 1000 are scheduled; a word with rate 0 or above
                        // 1000 is still taken off the add queue but never scheduled.
                        if (rate > 0 && rate <= 1000)
                        {
                            ((U2004_11_Dll_Library.U2004)Hardware_Interface).ScheduleTxWords((U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort, word.Word, 0, rate, false);
                        }
                    }
                }
                vm.A429WordsToAdd.Clear();
                foreach (var word in vm.A429WordsToUpdate)
                {
                    if ((U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_0 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_1 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_2 ||
                        (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort == U2004_11_Dll_Library.U2004.A429Port.A429_TX_3)
                    {
                        ((U2004_11_Dll_Library.U2004)Hardware_Interface).UpdateTxWord((U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort, word.Word);
                    }
                }
                vm.A429WordsToUpdate.Clear();
                // Ports with no entry in the driver's Status list keep their view state unchanged.
                if (((U2004_11_Dll_Library.U2004)Hardware_Interface).Status.Any(pred => pred.Port == (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort))
                {
                    var hw = ((U2004_11_Dll_Library.U2004)Hardware_Interface).Status.First(pred => pred.Port == (U2004_11_Dll_Library.U2004.A429Port)vm.HardwarePort);
                    if (hw.IsBufferFull)
                    {
                        vm.Status = "buffer full";
                    }
                    else
                    {
                        vm.Status = "";
                    }
                    // When view and hardware differ, a user edit wins and is sent to the device,
                    // and the control dims to 0.6 until a later tick sees the two agree; without a
                    // user edit the view takes the hardware value.
                    if (vm.IsHs != hw.IsHighSpeed)
                    {
                        if (vm.IsHsUserEdit)
                        {
                            if (vm.IsHs)
                            {
                                ((U2004_11_Dll_Library.U2004)Hardware_Interface).PortHs(hw.Port);
                            }
                            else
                            {
                                ((U2004_11_Dll_Library.U2004)Hardware_Interface).PortLs(hw.Port);
                            }
                            vm.SpeedOpacity = 0.6;
                            vm.IsHsUserEdit = false;
                        }
                        else
                        {
                            vm.IsHs = hw.IsHighSpeed;
                        }
                    }
                    else
                    {
                        vm.SpeedOpacity = 1;
                    }
                    // Run state follows the same reconcile rule as speed.
                    if (vm.IsRun != hw.IsRunning)
                    {
                        if (vm.IsRunUserEdit)
                        {
                            if (vm.IsRun)
                            {
                                ((U2004_11_Dll_Library.U2004)Hardware_Interface).PortStart(hw.Port);
                            }
                            else
                            {
                                ((U2004_11_Dll_Library.U2004)Hardware_Interface).PortStop(hw.Port);
                            }
                            vm.StopRunOpacity = 0.6;
                            vm.IsRunUserEdit = false;
                        }
                        else
                        {
                            vm.IsRun = hw.IsRunning;
                        }
                    }
                    else
                    {
                        vm.StopRunOpacity = 1;
                    }
                    // Each label's flag is copied to all four SDI entries of that label, which
                    // means 1024 cache writes per port on every UI tick.
                    for (uint label = 0; label < 256; label++)
                    {
                        for (uint sdi = 0; sdi < 4; sdi++)
                        {
                            vm.GetCache(label, sdi).IsUniqueSDI = hw.IsUniqueSdi[(int)label];
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Loads the ICD bus definition named bus_name from the file into the view model of the
        /// port whose enum name matches port, then clears its active words. It returns true once a
        /// port matches; an unparsable or out-of-range name, no match, or any exception returns
        /// false.
        /// </summary>
        public bool LoadIcdFromPath(string absolute_path, string port, string bus_name)
        {
            U2004_11_Dll_Library.U2004.A429Port u2004_port;
            bool isFound = false;
            try
            {
                // TryParse also accepts numeric text, which the range check below then bounds.
                if (Enum.TryParse(port, out u2004_port))
                {
                    if(u2004_port >= U2004_11_Dll_Library.U2004.A429Port.A429_RX_0 && u2004_port <= U2004_11_Dll_Library.U2004.A429Port.A429_TX_3)
                    {
                        foreach (var a429 in A429_PORTs)
                        {
                            // Each port is visited through its own layout's dispatcher, and the
                            // loop returns right after the matching port.
                            a429.Layout.Dispatcher.Invoke(new Action(() =>
                            {
                                if (a429.Port == u2004_port)
                                {
                                    a429.ViewModel.XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "a429Bus", bus_name);
                                    a429.ViewModel.ClearActiveWords();
                                    isFound = true;
                                }
                            }));
                            if(isFound) return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
