/*
 * Drives one USB-attached U1713-11 board for the data panel. Find wraps each matching FTDI device
 * in an unconnected interface. Connect opens the port, builds the A429, UART and signal panels,
 * and starts a background worker, which Disconnect stops. The worker polls the board and feeds
 * received A429 records into per-port rings and view-model buffers. On two timers it also
 * refreshes parameters, sends pending view-model edits to the board and copies hardware status
 * back. Frame answers 75-byte frames from those rings or by forwarding them, so the worker and the
 * public methods share the STIM lists, the rings and the power request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Layout;
using U1713_11_Dll_Library;
using System.Management;
using System.Runtime.Serialization.Json;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Every use of Hardware_Interface casts it to U1713_11, so it must hold that type; Find and
    /// the second constructor are what set it.
    /// </summary>
    public class U1713_11_Interface : S2309_Interface
    {
        /// <summary>
        /// Leaves the hardware object, serial number and both STIM lists unset, while Connect and
        /// GetLogRecords rely on the lists that the other constructor creates.
        /// </summary>
        public U1713_11_Interface()
        {
        }
        /// <summary>
        /// Called by Find for each discovered device. com_port_name becomes ConnectionName, which
        /// Connect passes to UsbConnect. Handle is fixed, and both lists start empty so Connect can
        /// append to them.
        /// </summary>
        public U1713_11_Interface(U1713_11_Dll_Library.U1713_11 hardware, string ftdi_serial, string com_port_name)
        {
            this.Hardware_Interface = hardware;
            this.SerialNumber = ftdi_serial;
            this.ConnectionName = com_port_name;
            this.Handle = "U1713_11";
            this.A429_STIMs = new List<A429_STIM>();
            this.UART_STIMs = new List<UART_STIM>();
        }

        /// <summary>
        /// One panel per A429 port, set by Connect and null before a successful Connect. Each one
        /// is also added to A429_STIMs. The worker, GetLogRecords and LoadIcdFromPath walk that
        /// list rather than these properties.
        /// </summary>
        public A429_STIM A429_RX_0_STIM { get; set; }
        public A429_STIM A429_RX_1_STIM { get; set; }
        public A429_STIM A429_RX_2_STIM { get; set; }
        public A429_STIM A429_RX_3_STIM { get; set; }
        public A429_STIM A429_TX_0_STIM { get; set; }
        public A429_STIM A429_TX_1_STIM { get; set; }
        /// <summary>
        /// The BASE_RX panels are built with the last constructor flag false, like the TX panels,
        /// so their add and remove buttons are hidden.
        /// </summary>
        public A429_STIM A429_RX_0_BASE { get; set; }
        public A429_STIM A429_RX_1_BASE { get; set; }
        public A429_STIM A429_RX_2_BASE { get; set; }
        public A429_STIM A429_RX_3_BASE { get; set; }
        public A429_STIM A429_RX_4_BASE { get; set; }
        public A429_STIM A429_RX_5_BASE { get; set; }

        /// <summary>
        /// Connect fills this with twelve entries, in the order RX_0..RX_3, TX_0, TX_1,
        /// BASE_RX_0..BASE_RX_5. Lookups by port use First, so only the first entry for a port is
        /// ever found.
        /// </summary>
        public List<A429_STIM> A429_STIMs { get; set; }
        /// <summary>
        /// Private signal panel. The worker reads and writes it on every parameter tick and every
        /// UI tick, so Connect creates it before the worker starts.
        /// </summary>
        SIGNALS_X_STIM SIGNALS_STIM { get; set; }

        /// <summary>
        /// addUartBuffersToUnProcessedRecordsBuffer reads all four of these properties directly on
        /// every pass, so they must be set before the worker starts.
        /// </summary>
        public UART_STIM RS232_0_STIM { get; set; }
        public UART_STIM RS232_1_STIM { get; set; }
        public UART_STIM RS422_0_STIM { get; set; }
        public UART_STIM RS422_1_STIM { get; set; }

        /// <summary>
        /// LoadIcdFromPath indexes this list by a port's offset from RS232_0. The Add calls in
        /// Connect must therefore follow the order of those four ports in the enum, or definitions
        /// land in the wrong panel.
        /// </summary>
        public List<UART_STIM> UART_STIMs { get; set; }

        /// <summary>
        /// Returns true only after the port opens and every panel and the worker are set up. A
        /// refused connection or any exception shows a message box and returns false.
        /// </summary>
        public override bool Connect()
        {
            try
            {
                if (((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UsbConnect(this.ConnectionName))
                {
                    ((U1713_11)this.Hardware_Interface).AsyncMode(true);
                    // Async mode is switched on, then a fixed one-second pause passes before any
                    // panel is built or the worker starts.
                    System.Threading.Thread.Sleep(1000);

                    // The signal panel is built first. Its two power radio buttons share
                    // PowerControl_U1713 as data context, and the worker compares that object with
                    // the board's power state and sends its queued request.
                    SIGNALS_STIM = new SIGNALS_X_STIM(this);
                    this.AddNewLayout(SIGNALS_STIM.Layout, "signals", true);
                    SIGNALS_STIM.Layout.POWER_U1713_ON_RadioButton.DataContext = PowerControl_U1713;
                    SIGNALS_STIM.Layout.POWER_U1713_OFF_RadioButton.DataContext = PowerControl_U1713;

                    A429_RX_0_STIM = new A429_STIM(this, U1713_11.Port.RX_0, "rx0_stim", true);
                    this.AddNewLayout(A429_RX_0_STIM.Layout, "rx0_stim", true);
                    this.A429_STIMs.Add(A429_RX_0_STIM);

                    A429_RX_1_STIM = new A429_STIM(this, U1713_11.Port.RX_1, "rx1_stim", true);
                    this.AddNewLayout(A429_RX_1_STIM.Layout, "rx1_stim", true);
                    this.A429_STIMs.Add(A429_RX_1_STIM);

                    A429_RX_2_STIM = new A429_STIM(this, U1713_11.Port.RX_2, "rx2_stim", true);
                    // A panel that is added and then closed at once still stays in its list. The
                    // worker keeps updating it and GetLogRecords still reports it. Only signals,
                    // rx0, rx1, tx0, rs232_0 and rx3_base are left open.
                    LayoutContent a429_rx_2_content = (LayoutContent)this.AddNewLayout(A429_RX_2_STIM.Layout, "rx2_stim", true);
                    a429_rx_2_content.Close();
                    this.A429_STIMs.Add(A429_RX_2_STIM);

                    A429_RX_3_STIM = new A429_STIM(this, U1713_11.Port.RX_3, "rx3_stim", true);
                    LayoutContent a429_rx_3_content = (LayoutContent)this.AddNewLayout(A429_RX_3_STIM.Layout, "rx3_stim", true);
                    a429_rx_3_content.Close();
                    this.A429_STIMs.Add(A429_RX_3_STIM);

                    // Unlike RX_0..RX_3, the TX panels get the flag false, which hides their add
                    // and remove buttons.
                    A429_TX_0_STIM = new A429_STIM(this, U1713_11.Port.TX_0, "tx0_stim", false);
                    this.AddNewLayout(A429_TX_0_STIM.Layout, "tx0_stim", true);
                    this.A429_STIMs.Add(A429_TX_0_STIM);

                    A429_TX_1_STIM = new A429_STIM(this, U1713_11.Port.TX_1, "tx1_stim", false);
                    LayoutContent a429_tx_1_content = (LayoutContent)this.AddNewLayout(A429_TX_1_STIM.Layout, "tx1_stim", true);
                    a429_tx_1_content.Close();
                    this.A429_STIMs.Add(A429_TX_1_STIM);

                    RS232_0_STIM = new UART_STIM(this, U1713_11.Port.RS232_0, "rs232_0_stim");
                    this.AddNewLayout(RS232_0_STIM.Layout, "rs232_0_stim", true);
                    this.UART_STIMs.Add(RS232_0_STIM);

                    RS232_1_STIM = new UART_STIM(this, U1713_11.Port.RS232_1, "rs232_1_stim");
                    LayoutContent rs232_1_content = (LayoutContent)this.AddNewLayout(RS232_1_STIM.Layout, "rs232_1_stim", true);
                    rs232_1_content.Close();
                    this.UART_STIMs.Add(RS232_1_STIM);

                    RS422_0_STIM = new UART_STIM(this, U1713_11.Port.RS422_0, "rs422_0_stim");
                    LayoutContent rs422_0_content = (LayoutContent)this.AddNewLayout(RS422_0_STIM.Layout, "rs422_0_stim", true);
                    rs422_0_content.Close();
                    this.UART_STIMs.Add(RS422_0_STIM);

                    RS422_1_STIM = new UART_STIM(this, U1713_11.Port.RS422_1, "rs422_1_stim");
                    LayoutContent rs422_1_content = (LayoutContent)this.AddNewLayout(RS422_1_STIM.Layout, "rs422_1_stim", true);
                    rs422_1_content.Close();
                    this.UART_STIMs.Add(RS422_1_STIM);

                    A429_RX_0_BASE = new A429_STIM(this, U1713_11.Port.BASE_RX_0, "rx0_base", false);
                    LayoutContent a429_rx_base_0_content = (LayoutContent)this.AddNewLayout(A429_RX_0_BASE.Layout, "rx0_base", true);
                    a429_rx_base_0_content.Close();
                    this.A429_STIMs.Add(A429_RX_0_BASE);

                    A429_RX_1_BASE = new A429_STIM(this, U1713_11.Port.BASE_RX_1, "rx1_base", false);
                    LayoutContent a429_rx_base_1_content = (LayoutContent)this.AddNewLayout(A429_RX_1_BASE.Layout, "rx1_base", true);
                    a429_rx_base_1_content.Close();
                    this.A429_STIMs.Add(A429_RX_1_BASE);

                    A429_RX_2_BASE = new A429_STIM(this, U1713_11.Port.BASE_RX_2, "rx2_base", false);
                    LayoutContent a429_rx_base_2_content = (LayoutContent)this.AddNewLayout(A429_RX_2_BASE.Layout, "rx2_base", true);
                    a429_rx_base_2_content.Close();
                    this.A429_STIMs.Add(A429_RX_2_BASE);

                    A429_RX_3_BASE = new A429_STIM(this, U1713_11.Port.BASE_RX_3, "rx3_base", false);
                    this.AddNewLayout(A429_RX_3_BASE.Layout, "rx3_base", true);
                    this.A429_STIMs.Add(A429_RX_3_BASE);

                    A429_RX_4_BASE = new A429_STIM(this, U1713_11.Port.BASE_RX_4, "rx4_base", false);
                    LayoutContent a429_rx_base_4_content = (LayoutContent)this.AddNewLayout(A429_RX_4_BASE.Layout, "rx4_base", true);
                    a429_rx_base_4_content.Close();
                    this.A429_STIMs.Add(A429_RX_4_BASE);

                    A429_RX_5_BASE = new A429_STIM(this, U1713_11.Port.BASE_RX_5, "rx5_base", false);
                    LayoutContent a429_rx_base_5_content = (LayoutContent)this.AddNewLayout(A429_RX_5_BASE.Layout, "rx5_base", true);
                    a429_rx_base_5_content.Close();
                    this.A429_STIMs.Add(A429_RX_5_BASE);

                    // The worker is started last because each of its passes touches SIGNALS_STIM,
                    // the four UART panels and both lists. As a background thread it does not keep
                    // the process alive.
                    DataWorkerThread = new Thread(new ThreadStart(this.DataWorker));
                    DataWorkerThread.IsBackground = true;
                    DataWorkerThread.Start();
                    return true;
                }
                // Reached only when UsbConnect returns false. Nothing has been built at that
                // point, so both lists stay empty.
                System.Windows.MessageBox.Show("cannot connect '" + this.GetHardwareDescription() + "' unable to connect", "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception e)
            {
                // An exception partway through leaves the panels built so far in place and the
                // worker not started.
                System.Windows.MessageBox.Show("unexpected error connecting to '" + this.GetHardwareDescription() + "' unable to connect" + "\nerr: " + e.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            return false;
        }

        /// <summary>
        /// Aborts the worker, unless the worker itself calls this once the port has closed, and
        /// then closes the serial port. Errors, including a worker that was never started, are
        /// only reported in a message box.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                if (DataWorkerThread != Thread.CurrentThread) DataWorkerThread.Abort();
                ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).CommPort.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show("unexpected error disconnecting '" + this.GetHardwareDescription() + "'\nerr: " + e.Message, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Lists FTDI USB devices and keeps those whose description equals the board's text
        /// exactly. Each match is wrapped in an unconnected interface with a new hardware object;
        /// nothing is opened here. On an exception the message box is shown and the devices wrapped
        /// before it are still returned.
        /// </summary>
        public override List<object> Find()
        {
            List<object> discovered = new List<object>();
            try
            {
                List<S2309_02_APPLICATION.ConnectWindow.FTDI_Port> ftdi_ports = S2309_02_APPLICATION.ConnectWindow.FindFtdiUsbDevices().Where(pred => pred.NodeDescription == "U1713-11 Stimulation Board").ToList();
                foreach (S2309_02_APPLICATION.ConnectWindow.FTDI_Port port in ftdi_ports)
                {
                    U1713_11 u1713 = new U1713_11();
                    U1713_11_Interface u1713_interface = new U1713_11_Interface(u1713, port.NodeSerialNumber, port.NodeComportName);
                    discovered.Add(u1713_interface);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("unexpected error discovering U2004\n" + e.Message);
            }
            return discovered;
        }

        /// <summary>
        /// args selects the ports. Null takes every A429 panel, and a boxed U1713_11.Port takes the
        /// panel for that port. Any other type, or a port with no panel, yields an empty list. Only
        /// A429 panels contribute; UART traffic is not logged here.
        /// </summary>
        public override List<LogRecord> GetLogRecords(object args = null)
        {
            List<LogRecord> log_records = new List<LogRecord>();
            try
            {
                List<A429_STIM> a429_stims = new List<A429_STIM>();

                if (args == null)
                {
                    a429_stims.AddRange(this.A429_STIMs.ToList());
                }
                else if (args.GetType() == typeof(U1713_11_Dll_Library.U1713_11.Port))
                {
                    // The exact-type check above means a plain int that holds the same value as a
                    // port takes neither branch and gives an empty list.
                    U1713_11_Dll_Library.U1713_11.Port port = (U1713_11_Dll_Library.U1713_11.Port)args;
                    if (this.A429_STIMs.Any(pred => pred.Port == port))
                    {
                        A429_STIM a429_needed = this.A429_STIMs.First(pred => pred.Port == port);
                        a429_stims.Add(a429_needed);
                    }
                }

                foreach (A429_STIM a429_stim in a429_stims)
                {
                    // Takes a snapshot with ToList under the lock the worker holds while it adds
                    // and trims, so records the worker adds meanwhile do not disturb the loop.
                    List<A429_Layout.A429Record> records;
                    lock (a429_stim.ViewModel.Records) records = a429_stim.ViewModel.Records.ToList();
                    foreach (A429_Layout.A429Record record in records)
                    {
                        // Each line is the description padded to 20 columns, then the label in
                        // octal padded to three digits, then the word as eight lowercase hex
                        // digits. For example, label 0x41 and word 0xABC print as 101 and
                        // 0x00000abc.
                        string message = (a429_stim.Description.PadRight(20)) + ", " + Convert.ToString(record.Label, 8).PadLeft(3, '0') + ", 0x" + Convert.ToString(record.Word, 16).ToLower().PadLeft(8, '0');
                        LogRecord log_record = new LogRecord(record.Time, message);
                        log_records.Add(log_record);
                    }
                }

            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("unexpected error getting logs for the U1713 Base Station\n" + e.Message);
            }
            return log_records;
        }

        /// <summary>
        /// Every message box in this class uses this text, so it names the board by its FTDI serial
        /// number.
        /// </summary>
        public override string GetHardwareDescription()
        {
            return "u1713_11" + " - " + this.SerialNumber;
        }

        /// <summary>
        /// Tries the command against this interface first. A null result is taken as not handled,
        /// and the same text is then tried against the hardware object; that second result is
        /// returned, even when it is null.
        /// </summary>
        public override string Command(string command)
        {
            string rx = Utilities.Command(typeof(U1713_11_Interface), this, command);
            if (rx == null)
            {
                rx = Utilities.Command(typeof(U1713_11), this.Hardware_Interface, command);
            }

            return rx;
        }

        /// <summary>
        /// Accepts only 75-byte frames whose first two and last two bytes are 0xA5 and whose device
        /// byte, index 2, is zero; anything else returns null. Byte 3 is the opcode and byte 4 the
        /// sequence number. Opcode 0x12 is served from the async rings with no hardware round trip.
        /// Other opcodes defined in the library's Opcode enum are forwarded to the board.
        /// </summary>
        public override byte[] Frame(byte[] frame)
        {
            if (frame.Count() == 75 &&
                frame[0] == 0xA5 && frame[1] == 0xA5 && frame[74] == 0xA5 && frame[73] == 0xA5)
            {
                byte device_num = frame[2];
                switch (device_num)
                {
                    case 0x00:
                        {
                            byte opcode = frame[3];
                            byte sequence = frame[4];
                            switch (opcode)
                            {
                                case 0x12:
                                    // For opcode 0x12, byte 7 is the port id and byte 8 the number
                                    // of records wanted. Only ids 16..27 have rings, so any other
                                    // id gets null.
                                    byte port_id = frame[7];
                                    byte num_records = frame[8];

                                    if (port_id >= 16 && port_id <= 27)
                                    {
                                        List<U1713_11.A429.Record> records = new List<U1713_11.A429.Record>();
                                        // Takes up to min(num_records, 8) records from the ring's
                                        // get index and stops at the first slot not marked put.
                                        // Example: port id 18 uses row 2. With the get index at
                                        // 126 and three records wanted and present, slots 126, 127
                                        // and 0 are taken and cleared, and the index ends at 1.
                                        int index = port_id - 16;
                                        for (int i = 0; i < num_records && i < 8; i++)
                                        {
                                            if (this.AsyncRecords[index, this.AsyncRecordsGetIndex[index]] != null &&
                                                this.AsyncIsPut[index, this.AsyncRecordsGetIndex[index]] == true)
                                            {
                                                records.Add(this.AsyncRecords[index, this.AsyncRecordsGetIndex[index]]);
                                                this.AsyncIsPut[index, this.AsyncRecordsGetIndex[index]] = false;
                                                this.AsyncRecordsGetIndex[index] = (this.AsyncRecordsGetIndex[index] + 1) % 128;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        // The reply carries the request's sequence number. An
                                        // empty record list still yields a frame, just with no
                                        // records written.
                                        return this.GetFrameFromRecords(port_id, sequence, records);
                                    }
                                    else
                                    {
                                        return null;
                                    }
                                default:
                                    // Opcodes not defined in the enum are refused. A forwarded
                                    // reply is returned only if its opcode and sequence bytes
                                    // equal the request's; a null or mismatched reply gives null.
                                    if (Enum.IsDefined(typeof(U1713_11_Dll_Library.U1713_11.Opcode), opcode))
                                    {
                                        byte[] rx = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).Communicate(frame, true);
                                        if (rx != null)
                                        {
                                            if (frame[4] == rx[4] && frame[3] == rx[3])
                                            {
                                                return rx;
                                            }
                                        }
                                        return null;
                                    }
                                    else
                                    {
                                        return null;
                                    }
                            }
                        }
                    default:
                        return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Starts from CommFrame with Opcode.A429_INTERFACE and A429_Interface.ASYNCH_BLOCK_REC,
        /// then writes the sequence into byte 4 and the port id into byte 7. Record n fills bytes
        /// 8+8n to 15+8n, word then ticks, each little-endian. At most eight records fit, in bytes
        /// 8..71. Example: a first record with word 0x12345678 puts 78 56 34 12 in bytes 8..11.
        /// </summary>
        private byte[] GetFrameFromRecords(byte port, byte seq_num, List<U1713_11.A429.Record> records)
        {
            byte[] tx = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).CommFrame((byte)U1713_11.Opcode.A429_INTERFACE, (byte)U1713_11.A429_Interface.ASYNCH_BLOCK_REC);
            tx[4] = seq_num;
            tx[7] = port;

            int num_rec = 0;
            foreach (U1713_11_Dll_Library.U1713_11.A429.Record record in records)
            {
                tx[7 + num_rec * 8 + 1] = (byte)(record.Word & 0x000000FF);
                tx[7 + num_rec * 8 + 2] = (byte)((record.Word & 0x0000FF00) >> 8);
                tx[7 + num_rec * 8 + 3] = (byte)((record.Word & 0x00FF0000) >> 16);
                tx[7 + num_rec * 8 + 4] = (byte)((record.Word & 0xFF000000) >> 24);
                tx[7 + num_rec * 8 + 5] = (byte)((record.Ticks & 0x000000FF) >> 0);
                tx[7 + num_rec * 8 + 6] = (byte)((record.Ticks & 0x0000FF00) >> 8);
                tx[7 + num_rec * 8 + 7] = (byte)((record.Ticks & 0x00FF0000) >> 16);
                tx[7 + num_rec * 8 + 8] = (byte)((record.Ticks & 0xFF000000) >> 24);
                num_rec += 1;
                if (num_rec == 8) break;
            }
            // The checksum goes into byte 5 only after the sequence, port and record bytes are all
            // in place.
            tx[5] = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).Checksum(tx);
            return tx;
        }

        /// <summary>
        /// Set only by Connect. Disconnect compares it with the current thread so that the worker
        /// never aborts itself.
        /// </summary>
        private Thread DataWorkerThread;
        /// <summary>
        /// The worker rewrites this on each UI tick from the managed heap size.
        /// addA429RecordsToUnProcessedRecordsBuffer reads it to decide whether to trim record
        /// lists.
        /// </summary>
        bool collectionsAreTooLarge = false;

        /// <summary>
        /// Shared by both power radio buttons as data context. The UI side queues a request through
        /// it, and the worker sends that request and clears it.
        /// </summary>
        public PowerControl PowerControl_U1713 = new PowerControl();

        /// <summary>
        /// Twelve rings of 128 A429 records, one per port id 16..27, read by Frame. A slot is valid
        /// only while its AsyncIsPut flag is true.
        /// </summary>
        private U1713_11.A429.Record[,] AsyncRecords = new U1713_11.A429.Record[12, 128];
        /// <summary>
        /// Marks the ring slots that hold unread records. The put side sets a slot's flag, and
        /// Frame clears it when it hands the record out.
        /// </summary>
        private bool[,] AsyncIsPut = new bool[12, 128];
        /// <summary>
        /// Read and write positions for each ring, kept in 0..127 by wrapping with % 128. The put
        /// index advances only in addA429RecordsToUnProcessedRecordsBuffer and the get index only
        /// in Frame.
        /// </summary>
        private int[] AsyncRecordsGetIndex = new int[12];
        private int[] AsyncRecordsPutIndex = new int[12];

        /// <summary>
        /// Each pass sleeps INTERFACE_IDLE_MS and then drains A429 and UART data. Parameters
        /// refresh once PARAMETER_PROCESS_RATE ms have passed. Status, the memory check, the
        /// counters and power handling run once UI_UPDATE_RATE ms have passed. Both timers start at
        /// the worker's start time, so the first refreshes come only after a full period.
        /// </summary>
        public void DataWorker()
        {
            DateTime ui_update_update_time = DateTime.Now;
            DateTime parameter_process_update_time = DateTime.Now;
            try
            {
                while (true)
                {
                    System.Threading.Thread.Sleep((int)Properties.Settings.Default.INTERFACE_IDLE_MS);
                    // The else binds to the IsOpen check. A null CommPort just keeps the loop
                    // sleeping. A closed port breaks out, and Disconnect then runs on this thread,
                    // where it skips the abort.
                    if (((U1713_11)this.Hardware_Interface).CommPort != null)
                        if (((U1713_11)this.Hardware_Interface).CommPort.IsOpen == true)
                        {
                            addA429RecordsToUnProcessedRecordsBuffer();
                            addUartBuffersToUnProcessedRecordsBuffer();
                            if (DateTime.Now.Subtract(parameter_process_update_time).TotalMilliseconds > Properties.Settings.Default.PARAMETER_PROCESS_RATE)
                            {
                                parameter_process_update_time = DateTime.Now;
                                updateA429Parameters();
                                updateUARTParameters();
                                update_SIGNAL_IN_X_Parameters();
                                update_DISC_OUT_X_Parameters();
                                update_ANALOG_IN_X_Parameters();
                                update_V_DISC_OUT_X_Parameters();
                                update_PASS_THRU_X_Parameters();
                            }
                            if (DateTime.Now.Subtract(ui_update_update_time).TotalMilliseconds > Properties.Settings.Default.UI_UPDATE_RATE)
                            {
                                ui_update_update_time = DateTime.Now;
                                updateA429Status();
                                updateUARTStatus();
                                // Integer division truncates: 300,000,000 bytes gives 286 MB, so
                                // with a limit of 300 the flag stays false. GetTotalMemory(false)
                                // reads the size without forcing a collection.
                                long megabytes = GC.GetTotalMemory(false) / 1024 / 1024;
                                collectionsAreTooLarge = megabytes > Properties.Settings.Default.MAX_PROGRAM_MEMORY_SIZE;
                                // Invoke blocks the worker until the UI thread has written the
                                // frame counters and set the power buttons' opacity. Opacity is
                                // 1.0 when the board's power state equals the requested one and
                                // 0.7 while they differ.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    this.SIGNALS_STIM.Layout.FaultTextBlock.Text =
                                    "async:          " + ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).FramesAsyncCount +
                                    "\nreceived:       " + ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).FramesReceivedCount +
                                    "\ntransmitted:    " + ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).FramesTransmittedCount +
                                    "\nchecksum fault: " + ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).FramesChecksumError +
                                    "\nmisalign fault: " + ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).FramesMisalignedError +
                                    "\ntime out fault: " + ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).FramesTimedOut;

                                    if (((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).IsPowerU1713On == PowerControl_U1713.IsU1713PoweredOn)
                                    {
                                        this.SIGNALS_STIM.Layout.POWER_U1713_ON_RadioButton.Opacity = 1.0;
                                        this.SIGNALS_STIM.Layout.POWER_U1713_OFF_RadioButton.Opacity = 1.0;
                                    }
                                    else
                                    {
                                        this.SIGNALS_STIM.Layout.POWER_U1713_ON_RadioButton.Opacity = 0.7;
                                        this.SIGNALS_STIM.Layout.POWER_U1713_OFF_RadioButton.Opacity = 0.7;
                                    }
                                });

                                // -1 means no pending request, 1 means power on and 0 means power
                                // off. A request is sent once and then reset to -1.
                                if (PowerControl_U1713.PowerCommandRequest != -1)
                                {
                                    ((U1713_11)this.Hardware_Interface).PowerU1713On(PowerControl_U1713.PowerCommandRequest == 1);
                                    PowerControl_U1713.PowerCommandRequest = -1;
                                }
                            }
                        }
                        else break;
                }
                this.Disconnect();
            }
            catch (Exception e)
            {
                // Any exception ends the worker for good, and the port is not closed from here.
                System.Windows.MessageBox.Show("data worker error with U1713-11 Base Station\n" + e.Message);
            }
        }

        /// <summary>
        /// Drains the records the library has collected since the last pass. Each non-empty record
        /// goes into its port's ring for Frame whether or not the panel runs. If a panel for that
        /// port is running, the record also goes into its Records and its UnProcessedRecordsBuffer.
        /// </summary>
        private void addA429RecordsToUnProcessedRecordsBuffer()
        {
            List<U1713_11.A429.Record> records = ((U1713_11)this.Hardware_Interface).A429_AsyncCommunicate();
            foreach (U1713_11.A429.Record nRec in records)
            {
                // A record whose word and ticks are both zero is skipped entirely.
                if (nRec.Word != 0 || nRec.Ticks != 0)
                {
                    // Port ids 16..27 map to ring rows 0..11, which Frame reads. A full ring keeps
                    // its oldest unread records and drops this one.
                    int x = (int)nRec.PortId - 16;
                    if (this.AsyncIsPut[x, this.AsyncRecordsPutIndex[x]] == false)
                    {
                        this.AsyncRecords[x, this.AsyncRecordsPutIndex[x]] = nRec;
                        this.AsyncIsPut[x, this.AsyncRecordsPutIndex[x]] = true;
                        this.AsyncRecordsPutIndex[x] = (this.AsyncRecordsPutIndex[x] + 1) % 128;
                    }
                    if (this.A429_STIMs.Any(pred => pred.Port == nRec.PortId))
                    {
                        A429_STIM a429_needed = this.A429_STIMs.First(pred => pred.Port == nRec.PortId);
                        if (a429_needed.ViewModel.IsRun)
                        {
                            A429_Layout.A429Record record = new A429_Layout.A429Record(nRec.Word, nRec.Time);
                            record.Ticks = nRec.Ticks;
                            lock (a429_needed.ViewModel.Records) a429_needed.ViewModel.Records.Add(record);

                            // Trimming happens only when the memory flag is set and more than 1024
                            // records are kept. The oldest 256 are removed, so 1025 becomes 769.
                            // Without the flag the list keeps growing.
                            if (collectionsAreTooLarge)
                            {
                                if (a429_needed.ViewModel.Records.Count > 1024)
                                {
                                    lock (a429_needed.ViewModel.Records) a429_needed.ViewModel.Records.RemoveRange(0, 256);
                                }
                            }

                            // The unprocessed buffer receives the same record object that was
                            // added to Records.
                            a429_needed.ViewModel.UnProcessedRecordsBuffer.Add(record);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only running UART panels are polled. Each is asked twice, first with false and then with
        /// true, and both results are appended to its UnProcessedBuffers in that order.
        /// </summary>
        private void addUartBuffersToUnProcessedRecordsBuffer()
        {
            if (RS232_0_STIM.ViewModel.IsRun)
            {
                var records = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_AsyncCommunicate(U1713_11.Port.RS232_0, false);
                foreach (var record in records)
                {
                    this.RS232_0_STIM.ViewModel.UnProcessedBuffers.Add(record);
                }
                var records2 = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_AsyncCommunicate(U1713_11.Port.RS232_0, true);
                foreach (var record in records2)
                {
                    this.RS232_0_STIM.ViewModel.UnProcessedBuffers.Add(record);
                }
            }
            if (RS232_1_STIM.ViewModel.IsRun)
            {
                var records = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_AsyncCommunicate(U1713_11.Port.RS232_1, false);
                foreach (var record in records)
                {
                    this.RS232_1_STIM.ViewModel.UnProcessedBuffers.Add(record);
                }
                var records2 = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_AsyncCommunicate(U1713_11.Port.RS232_1, true);
                foreach (var record in records2)
                {
                    this.RS232_1_STIM.ViewModel.UnProcessedBuffers.Add(record);
                }
            }
            if (RS422_0_STIM.ViewModel.IsRun)
            {
                var records = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_AsyncCommunicate(U1713_11.Port.RS422_0, false);
                foreach (var record in records)
                {
                    this.RS422_0_STIM.ViewModel.UnProcessedBuffers.Add(record);
                }
                var records2 = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_AsyncCommunicate(U1713_11.Port.RS422_0, true);
                foreach (var record in records2)
                {
                    this.RS422_0_STIM.ViewModel.UnProcessedBuffers.Add(record);
                }
            }
            if (RS422_1_STIM.ViewModel.IsRun)
            {
                var records = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_AsyncCommunicate(U1713_11.Port.RS422_1, false);
                foreach (var record in records)
                {
                    this.RS422_1_STIM.ViewModel.UnProcessedBuffers.Add(record);
                }
                var records2 = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_AsyncCommunicate(U1713_11.Port.RS422_1, true);
                foreach (var record in records2)
                {
                    this.RS422_1_STIM.ViewModel.UnProcessedBuffers.Add(record);
                }
            }
        }

        /// <summary>
        /// Runs Update on each A429 view model on the worker thread, at the parameter rate.
        /// </summary>
        private void updateA429Parameters()
        {
            foreach (A429_STIM a429_stim in this.A429_STIMs)
            {
                a429_stim.ViewModel.Update();
            }
        }
        /// <summary>
        /// For each A429 panel, runs ProcessNewActiveWords on the UI thread and waits for it. It
        /// then sends the view model's pending removals, additions and updates to the board and
        /// clears those lists. Last, it copies the board's port status into the view model.
        /// </summary>
        private void updateA429Status()
        {
            foreach (A429_STIM a429_stim in this.A429_STIMs)
            {
                A429_Layout.A429ViewModel vm = a429_stim.ViewModel;
                a429_stim.Layout.Dispatcher.Invoke(() =>
                {
                    a429_stim.ViewModel.ProcessNewActiveWords();
                });
                foreach (A429_Layout.Interface_A429Word remove in vm.A429WordsToRemove)
                {
                    // Only RX_0..RX_3 send unschedule, schedule and update calls. For other ports
                    // the pending lists are still cleared, so their entries are dropped without
                    // reaching the board.
                    if ((U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_0 || (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_1 ||
                     (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_2 || (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_3)
                    {
                        ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_UnScheduleTxWord((U1713_11.Port)vm.HardwarePort, remove.Word);
                    }

                }
                vm.A429WordsToRemove.Clear();
                foreach (A429_Layout.Interface_A429Word add in vm.A429WordsToAdd)
                {
                    // The rate's sign is dropped and the value is converted to UInt16. Only
                    // 1..1000 is scheduled, so -50 schedules at 50 while 0 or 1500 is skipped. A
                    // magnitude above 65535 makes the conversion throw, which ends the worker. The
                    // unique-SDI flag is sent for every port and every rate.
                    UInt16 rate = System.Convert.ToUInt16(Math.Abs(add.Rate));
                    ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_PutIsUniqueSdi((U1713_11.Port)vm.HardwarePort, add.Word, add.IsUniqueSdi);
                    if ((U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_0 || (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_1 ||
                     (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_2 || (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_3)
                    {
                        if (rate > 0 && rate <= 1000)
                        {
                            ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_ScheduleTxWords((U1713_11.Port)vm.HardwarePort, add.Word, 0, rate, false);
                        }
                    }
                }
                vm.A429WordsToAdd.Clear();
                foreach (A429_Layout.Interface_A429Word update in vm.A429WordsToUpdate)
                {
                    if ((U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_0 || (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_1 ||
                     (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_2 || (U1713_11.Port)vm.HardwarePort == U1713_11.Port.RX_3)
                    {
                        ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_UpdateTxWord((U1713_11.Port)vm.HardwarePort, update.Word);
                    }
                }
                vm.A429WordsToUpdate.Clear();
                // Status is copied only when the library reports an entry for this port.
                if (((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_PortStatuses.Any(pred => pred.Port == (U1713_11.Port)vm.HardwarePort))
                {
                    U1713_11_Dll_Library.U1713_11.A429.PortStatus status = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_PortStatuses.First(pred => pred.Port == (U1713_11.Port)vm.HardwarePort);
                    if (status.IsBufferFull)
                        vm.Status = "buffer full";
                    else
                        vm.Status = "";

                    // Speed and run state follow the same rule. A user edit that disagrees with
                    // the board sends the command once, dims the control to 0.6 and clears the
                    // edit flag. On the next tick, 1.0 returns if the board now agrees; otherwise
                    // the view model takes the board's value.
                    if (vm.IsHs != status.IsHighSpeed)
                    {
                        if (vm.IsHsUserEdit)
                        {
                            if (vm.IsHs == true) ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_PortHs(status.Port);
                            else ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_PortLs(status.Port);
                            vm.SpeedOpacity = 0.6;
                            vm.IsHsUserEdit = false;
                        }
                        else
                        {
                            vm.IsHs = status.IsHighSpeed;
                        }
                    }
                    else
                    {
                        vm.SpeedOpacity = 1.0;
                    }

                    if (vm.IsRun != status.IsRunning)
                    {
                        if (vm.IsRunUserEdit)
                        {
                            if (vm.IsRun == true)
                            {
                                ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_PortStart(status.Port);
                            }
                            else ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).A429_PortStop(status.Port);
                            vm.StopRunOpacity = 0.6;
                            vm.IsRunUserEdit = false;
                        }
                        else
                        {
                            vm.IsRun = status.IsRunning;
                        }
                    }
                    else
                    {
                        vm.StopRunOpacity = 1.0;
                    }
                    // Each of the 4 cache entries under every index 0..255 gets that index's
                    // unique-SDI flag from the status, which is 1024 writes per panel per tick.
                    for (uint i = 0; i < 256; i++)
                    {
                        for (uint j = 0; j < 4; j++)
                        {
                            vm.GetCache(i, j).IsUniqueSDI = status.IsUniqueSdi[(int)i];
                        }
                    }
                }
            }
        }

        private void updateUARTParameters()
        {
            foreach (UART_STIM uart_stim in this.UART_STIMs)
            {
                uart_stim.ViewModel.Update();
            }
        }
        /// <summary>
        /// For each UART panel, applies a pending configuration first, then a start or stop
        /// request, and otherwise reads the running state back from the board.
        /// </summary>
        private void updateUARTStatus()
        {
            foreach (UART_STIM uart_stim in this.UART_STIMs)
            {
                U1713_11_UART_Layout.UART_ViewModel vm = uart_stim.ViewModel;
                if (vm.ConfigurationRequest == true)
                {
                    try
                    {
                        // Only GENERAL mode is configured. The first receive payload with memory
                        // sets the baud, data width, parity, stop bits, idle gap and receive
                        // length. The first transmit payload with memory is uploaded, with a zero
                        // rate passed as true and the rate narrowed through float.
                        if (vm.Mode == U1713_11.UART_STIM.Mode.GENERAL)
                        {
                            if (vm.Payloads.Any(pred => pred.IsRx))
                            {
                                U1713_11_UART_Layout.UART_ViewModel.Payload rx_payload = vm.Payloads.First(pred => pred.IsRx);
                                if (rx_payload != null && rx_payload.PayloadMemory != null)
                                {
                                    ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_Configure(vm.UART.Port, vm.Mode,
                                        (int)vm.Baud, vm.DataWidth, vm.Parity, vm.StopBits, (int)vm.IdleGap, (int)rx_payload.PayloadMemory.Length
                                        );
                                }

                            }


                            if (vm.Payloads.Any(pred => !pred.IsRx))
                            {
                                U1713_11_UART_Layout.UART_ViewModel.Payload tx_payload = vm.Payloads.First(pred => !pred.IsRx);
                                if (tx_payload != null && tx_payload.PayloadMemory != null)
                                {
                                    ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_Update(vm.UART.Port,
                                        tx_payload.PayloadMemory.GetMemoryPayload(), tx_payload.Rate == 0, (double)(float)tx_payload.Rate);
                                }
                            }
                        }
                    }
                    catch
                    {
                        System.Windows.MessageBox.Show("there was an issue with configuring the " + vm.UART.Port.ToString() + " port");
                    }
                }
                // The request is cleared whether configuration succeeded, failed into the message
                // box, or was skipped because of another mode.
                vm.ConfigurationRequest = false;

                // A start wins when both flags are set, and both flags are cleared either way.
                // IsRun is read back from the board only on ticks with no request, indexed by the
                // port's offset from RS232_0.
                if (vm.StartRequest == true)
                {
                    ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_Start(vm.UART.Port);
                    vm.StartRequest = false;
                    vm.StopRequest = false;
                }
                else if (vm.StopRequest == true)
                {
                    ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_Stop(vm.UART.Port);
                    vm.StartRequest = false;
                    vm.StopRequest = false;
                }
                else
                {
                    vm.IsRun = ((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface).UART_STIM_Ports[(int)vm.UART.Port - (int)U1713_11.Port.RS232_0].IsRun;
                }
            }
        }

        /// <summary>
        /// Relies on the 24 signal-in ports being consecutive from SIGNAL_IN_X_0, so entry i is
        /// updated with port SIGNAL_IN_X_0 + i.
        /// </summary>
        private void update_SIGNAL_IN_X_Parameters()
        {
            for (int i = 0; i < 24; i++)
            {
                this.SIGNALS_STIM.Layout.Context.SIGNAL_IN_STIM_X[i].Update((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface, (U1713_11.Port)(i + (int)U1713_11.Port.SIGNAL_IN_X_0));
            }
        }
        /// <summary>
        /// Same pattern for 32 consecutive ports starting at DISC_OUT_X_0.
        /// </summary>
        private void update_DISC_OUT_X_Parameters()
        {
            for (int i = 0; i < 32; i++)
            {
                this.SIGNALS_STIM.Layout.Context.DISC_OUT_STIM_X[i].Update((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface, (U1713_11.Port)(i + (int)U1713_11.Port.DISC_OUT_X_0));
            }
        }
        /// <summary>
        /// Same pattern for 8 consecutive ports starting at PASS_THRU_X_0.
        /// </summary>
        private void update_PASS_THRU_X_Parameters()
        {
            for (int i = 0; i < 8; i++)
            {
                this.SIGNALS_STIM.Layout.Context.PASS_THRU_STIM_X[i].Update((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface, (U1713_11.Port)(i + (int)U1713_11.Port.PASS_THRU_X_0));
            }
        }
        /// <summary>
        /// Same pattern for 4 consecutive ports starting at ANALOG_IN_X_0.
        /// </summary>
        private void update_ANALOG_IN_X_Parameters()
        {
            for (int i = 0; i < 4; i++)
            {
                this.SIGNALS_STIM.Layout.Context.ANALOG_IN_STIM_X[i].Update((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface, (U1713_11.Port)(i + (int)U1713_11.Port.ANALOG_IN_X_0));
            }
        }
        /// <summary>
        /// Same pattern for 2 consecutive ports starting at V_DISC_OUT_X_0.
        /// </summary>
        private void update_V_DISC_OUT_X_Parameters()
        {
            for (int i = 0; i < 2; i++)
            {
                this.SIGNALS_STIM.Layout.Context.V_DISC_OUT_STIM_X[i].Update((U1713_11_Dll_Library.U1713_11)this.Hardware_Interface, (U1713_11.Port)(i + (int)U1713_11.Port.V_DISC_OUT_X_0));
            }
        }

        /// <summary>
        /// Parses port as a Port value. An unparseable name, a port in no range, no matching A429
        /// panel, or any exception returns false. The ranges rely on enum order, so every value
        /// from RX_0 to BASE_RX_5 counts as A429. The file at absolute_path is read for bus_name
        /// under a tag chosen by the kind of port.
        /// </summary>
        public bool LoadIcdFromPath(string absolute_path, string port, string bus_name)
        {
            try
            {
                U1713_11.Port u1713_11_port;
                bool isFound = false;
                if (Enum.TryParse(port, out u1713_11_port))
                {
                    if (u1713_11_port >= U1713_11.Port.RX_0 &&
                     u1713_11_port <= U1713_11.Port.BASE_RX_5)
                    {
                        //A429 STIM
                        foreach (A429_STIM a429_stim in this.A429_STIMs)
                        {
                            // The port test runs inside the synchronous Invoke, so isFound is
                            // already set when it is checked afterwards. The first matching panel
                            // gets its XML and has its active words cleared, and then the method
                            // returns.
                            a429_stim.Layout.Dispatcher.Invoke(() =>
                            {
                                if (a429_stim.Port == u1713_11_port)
                                {
                                    a429_stim.ViewModel.XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "a429Bus", bus_name);
                                    a429_stim.ViewModel.ClearActiveWords();
                                    isFound = true;
                                }
                            });
                            if (isFound) return true;
                        }
                    }
                    else if (u1713_11_port >= U1713_11.Port.SIGNAL_IN_X_0 &&
                    u1713_11_port <= U1713_11.Port.SIGNAL_IN_X_23)
                    {
                        this.SIGNALS_STIM.Layout.Context.SIGNAL_IN_STIM_X[(int)u1713_11_port - (int)U1713_11.Port.SIGNAL_IN_X_0].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "signalIn", bus_name);
                        return true;
                    }
                    else if (u1713_11_port >= U1713_11.Port.DISC_OUT_X_0 &&
                    u1713_11_port <= U1713_11.Port.DISC_OUT_X_31)
                    {
                        // DISC_OUT, V_DISC_OUT and PASS_THRU ports all read the discOut tag.
                        this.SIGNALS_STIM.Layout.Context.DISC_OUT_STIM_X[(int)u1713_11_port - (int)U1713_11.Port.DISC_OUT_X_0].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "discOut", bus_name);
                        return true;
                    }
                    else if (u1713_11_port >= U1713_11.Port.V_DISC_OUT_X_0 &&
                   u1713_11_port <= U1713_11.Port.V_DISC_OUT_X_1)
                    {
                        this.SIGNALS_STIM.Layout.Context.V_DISC_OUT_STIM_X[(int)u1713_11_port - (int)U1713_11.Port.V_DISC_OUT_X_0].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "discOut", bus_name);
                        return true;
                    }
                    else if (u1713_11_port >= U1713_11.Port.PASS_THRU_X_0 &&
                   u1713_11_port <= U1713_11.Port.PASS_THRU_X_7)
                    {
                        this.SIGNALS_STIM.Layout.Context.PASS_THRU_STIM_X[(int)u1713_11_port - (int)U1713_11.Port.PASS_THRU_X_0].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "discOut", bus_name);
                        return true;
                    }
                    else if (u1713_11_port >= U1713_11.Port.RS232_0 &&
                     u1713_11_port <= U1713_11.Port.RS422_1)
                    {
                        // This indexes UART_STIMs rather than a signal array, so it depends on the
                        // Add order in Connect.
                        this.UART_STIMs[(int)u1713_11_port - (int)U1713_11.Port.RS232_0].ViewModel.XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "uartPort", bus_name);
                        return true;
                    }
                    else if (u1713_11_port >= U1713_11.Port.ANALOG_IN_X_0 &&
                    u1713_11_port <= U1713_11.Port.ANALOG_IN_X_3)
                    {
                        this.SIGNALS_STIM.Layout.Context.ANALOG_IN_STIM_X[(int)u1713_11_port - (int)U1713_11.Port.ANALOG_IN_X_0].XmlDefinition = Utilities.GetXmlFromIcdPathAndName(absolute_path, "analogIn", bus_name);
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bundles one A429 port's view model and grid panel. The serial-prefixed description is
        /// built first because the view model receives it and GetLogRecords prints it. Each panel
        /// gets a new alternating row brush from Utilities.GetNewColorBrush.
        /// </summary>
        public class A429_STIM
        {
            public A429_STIM(U1713_11_Interface iF, U1713_11.Port port, string description, bool is_tx_port)
            {
                this.Interface = iF;
                this.Description = iF.SerialNumber + " - " + description;
                this.ViewModel = new A429_Layout.A429ViewModel(iF.Hardware_Interface, port, this.Description, is_tx_port);
                this.Layout = new A429_Layout(iF, port, this.ViewModel);
                this.Layout.A429DataGrid.AlternatingRowBackground = Utilities.GetNewColorBrush();
                this.Port = port;
                if (!is_tx_port)
                {
                    this.Layout.AddButton.Visibility = Visibility.Collapsed;
                    this.Layout.RemoveButton.Visibility = Visibility.Collapsed;
                }
            }
            public U1713_11_Interface Interface { get; set; }
            public A429_Layout.A429ViewModel ViewModel { get; set; }
            public A429_Layout Layout { get; set; }
            public string Description { get; set; }
            public U1713_11.Port Port { get; set; }
        }
        /// <summary>
        /// Creates the HardwareContext and hands it to the signal layout. Because ViewModel is
        /// private, the worker reaches the per-signal entries through Layout.Context.
        /// </summary>
        public class SIGNALS_X_STIM
        {
            public SIGNALS_X_STIM(U1713_11_Interface iF)
            {
                this.Interface = iF;
                this.ViewModel = new U1713_11_Signal_Layout.HardwareContext();
                this.Layout = new U1713_11_Signal_Layout(this.ViewModel);
            }
            public U1713_11_Interface Interface { get; set; }
            private U1713_11_Signal_Layout.HardwareContext ViewModel { get; set; }
            public U1713_11_Signal_Layout Layout { get; set; }
        }

        /// <summary>
        /// The view model and the layout are both constructed from this object, and Port is
        /// assigned only after both are built.
        /// </summary>
        public class UART_STIM
        {
            public UART_STIM(U1713_11_Interface iF, U1713_11.Port port, string description)
            {
                this.Interface = iF;
                this.Description = iF.SerialNumber + " - " + description;
                this.ViewModel = new U1713_11_UART_Layout.UART_ViewModel(this);
                this.Layout = new U1713_11_UART_Layout(this);
                this.Port = port;
            }
            public U1713_11_Interface Interface { get; set; }
            public U1713_11_UART_Layout.UART_ViewModel ViewModel { get; set; }
            public U1713_11_UART_Layout Layout { get; set; }
            public string Description { get; set; }
            public U1713_11.Port Port { get; set; }
        }

        /// <summary>
        /// Links the power radio buttons to the worker. Setting IsU1713PoweredOn queues request 1
        /// or 0. Setting IsU1713NotPoweredOn changes the flag without queuing anything.
        /// </summary>
        public class PowerControl
        {
            public PowerControl()
            {
            }
            private bool isU1713PoweredOn = false;
            public bool IsU1713PoweredOn
            {
                get
                {
                    return isU1713PoweredOn;
                }
                set
                {
                    isU1713PoweredOn = value;
                    if (value == true)
                        PowerCommandRequest = 1;
                    else
                        PowerCommandRequest = 0;
                }
            }
            public bool IsU1713NotPoweredOn
            {
                get
                {
                    return !isU1713PoweredOn;
                }
                set
                {
                    isU1713PoweredOn = !value;
                }
            }

            /// <summary>
            /// Starts at -1, meaning nothing is queued, so no power command is sent until
            /// IsU1713PoweredOn is set.
            /// </summary>
            public int PowerCommandRequest = -1;
        }
    }
}
