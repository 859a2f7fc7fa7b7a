/*
 * Shows one UART port of the U1713-11 and edits its state through a UART_ViewModel taken from the
 * port object. The panel never talks to the board itself. Its buttons and edited values only raise
 * request flags, and an ICD element set through XmlDefinition rebuilds the settings and payloads.
 * Buffers queued in UnProcessedBuffers are written by Update into each payload's memory location.
 * Payloads and their parameters are registered with App.S2309.AppSharedMemory, and
 * EngineeringUnits reads them back as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using SharedMemory;
using U1713_11_Dll_Library;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// One UART port of the U1713-11: its settings and payloads from the ICD, the payloads'
    /// parameters, and start and stop.
    /// </summary>
    public partial class U1713_11_UART_Layout : UserControl
    {
        /// <summary>
        /// Panels built for the same port therefore share one view model and its requests.
        /// </summary>
        public U1713_11_UART_Layout(U1713_11_Interface.UART_STIM uart)
        {
            DataContext = uart.ViewModel;
            InitializeComponent();
        }

        /// <summary>
        /// The click only raises StartRequest. IsRun, and with it the RunText label, changes only
        /// when its setter is called.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            ((UART_ViewModel)DataContext).StartRequest = true;
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            ((UART_ViewModel)DataContext).StopRequest = true;
        }

        /// <summary>
        /// The port's state. The data worker reads the requests and writes IsRun; the panel sets
        /// the requests.
        /// </summary>
        public class UART_ViewModel : INotifyPropertyChanged
        {
            public UART_ViewModel(U1713_11_Interface.UART_STIM uart)
            {
                UART = uart;
            }

            public U1713_11_Interface.UART_STIM UART { get; set; }
            public U1713_11.UART_STIM.Mode Mode { get; set; } = U1713_11.UART_STIM.Mode.GENERAL;
            public uint Baud { get; set; } = 115200;
            public int DataWidth { get; set; } = 8;
            public Parity Parity { get; set; } = Parity.None;
            public StopBits StopBits { get; set; } = StopBits.One;
            public uint IdleGap { get; set; } = 0;
            /// <summary>
            /// The request flags are plain fields without change notification, and nothing in this
            /// class sets them back to false.
            /// </summary>
            public bool ConfigurationRequest = false;
            public bool StartRequest = false;
            public bool StopRequest = false;

            bool _is_run = false;
            /// <summary>
            /// The setter raises a notice only on a real change and only for RunText. One start or
            /// stop therefore updates the label once, while a binding to IsRun itself hears
            /// nothing.
            /// </summary>
            public bool IsRun
            {
                get { return _is_run; }
                set
                {
                    if (_is_run != value)
                    {
                        _is_run = value;
                        NotifyPropertyChange("RunText");
                    }
                }
            }
            public string RunText { get { return IsRun ? "running" : "stopped"; } }

            /// <summary>
            /// Replaced whole by each ICD load, so the data worker never sees a list that changes.
            /// </summary>
            public List<Payload> Payloads { get; set; } = new List<Payload>();
            /// <summary>
            /// Update handles every buffer here and then empties the list, so a buffer it skips is
            /// not looked at again.
            /// </summary>
            public List<U1713_11.UART_STIM.Buffer> UnProcessedBuffers = new List<U1713_11.UART_STIM.Buffer>();

            /// <summary>
            /// Writes each received or sent buffer into the payload memory of its direction. Sent
            /// buffers wait while a configuration is pending, so they don't undo a user's edit.
            /// </summary>
            public void Update()
            {
                // Payloads is read once, so an ICD load that swaps the list during the loop does
                // not split the buffers between two lists.
                List<Payload> payloads = Payloads;
                foreach (U1713_11.UART_STIM.Buffer buffer in UnProcessedBuffers)
                {
                    // Each direction uses the first payload of its kind, so a second rxPayload in
                    // the ICD never receives data.
                    Payload payload = payloads.FirstOrDefault(pred => pred.IsRx == buffer.IsRx);
                    // Rx buffers are always written; tx buffers are written only while no
                    // configuration is pending.
                    if ((payload != null) && (buffer.IsRx || !ConfigurationRequest))
                    {
                        ulong memory = payload.PayloadMemory.Memory;
                        payload.PayloadMemory.SetMemoryPayload(this, buffer.Payload, buffer.Time);
                        // Memory is compared before and after, so EngineeringUnits is refreshed
                        // only when the write changed it. For example, a tx payload sent again
                        // unchanged raises no notice.
                        if (memory != payload.PayloadMemory.Memory) payload.NotifyPropertyChange("EngineeringUnits");
                    }
                }
                UnProcessedBuffers.Clear();
            }

            XElement xmlDefinition = null;
            /// <summary>
            /// An ICD uartPort element: its settings, then an rxPayload and a txPayload child
            /// (length in bytes, the tx rate in Hz) holding parameters. Setting it asks the data
            /// worker for a configuration.
            /// </summary>
            public XElement XmlDefinition
            {
                get { return xmlDefinition; }
                set
                {
                    // Payloads and ConfigurationRequest are set only after every element has
                    // parsed. A bad ICD therefore keeps the old payloads and requests nothing,
                    // while any settings parsed before the failure stay changed.
                    try
                    {
                        // The definition is stored first so IcdName already shows the new name;
                        // the catch resets it.
                        xmlDefinition = value;
                        List<Payload> payloads = new List<Payload>();
                        if (value != null)
                        {
                            // A missing attribute keeps the current value, which may come from an
                            // earlier ICD. Enum.Parse matches names case-sensitively, so
                            // mode="loopback" throws and rejects the whole ICD; the mode must read
                            // GENERAL, LOOPBACK, FIXED_FRAME or a number.
                            if (value.Attribute("mode") != null) Mode = (U1713_11.UART_STIM.Mode)Enum.Parse(typeof(U1713_11.UART_STIM.Mode), value.Attribute("mode").Value);
                            if (value.Attribute("baud") != null) Baud = Convert.ToUInt32(Utilities.PythonValueConverter(value.Attribute("baud").Value));
                            if (value.Attribute("dataWidth") != null) DataWidth = Convert.ToInt32(Utilities.PythonValueConverter(value.Attribute("dataWidth").Value));
                            // Parity and stopBits take System.IO.Ports names such as Even or Two.
                            if (value.Attribute("parity") != null) Parity = (Parity)Enum.Parse(typeof(Parity), value.Attribute("parity").Value);
                            if (value.Attribute("stopBits") != null) StopBits = (StopBits)Enum.Parse(typeof(StopBits), value.Attribute("stopBits").Value);
                            if (value.Attribute("idleGap") != null) IdleGap = Convert.ToUInt32(Utilities.PythonValueConverter(value.Attribute("idleGap").Value));
                            // Only direct children count, in document order; other children are
                            // ignored.
                            foreach (XElement element in value.Elements().Where(pred => pred.Name == "rxPayload" || pred.Name == "txPayload"))
                            {
                                Payload payload = new Payload(this, element.Name == "rxPayload");
                                // The length attribute is required. Without it, Attribute returns
                                // null, .Value throws and the ICD is rejected.
                                payload.PayloadMemory.Length = Convert.ToUInt32(Utilities.PythonValueConverter(element.Attribute("length").Value));
                                // The rate is parsed with the invariant culture, so "12.5" means
                                // 12.5 Hz on any system. Without the attribute it stays 0.
                                if (element.Attribute("rate") != null) payload.Rate = Convert.ToDouble(element.Attribute("rate").Value, CultureInfo.InvariantCulture);
                                foreach (XElement parameter in element.Elements("parameter"))
                                {
                                    App.S2309.AppSharedMemory.AddNew_MemoryParameter(payload.PayloadMemory, parameter);
                                }
                                payloads.Add(payload);
                            }
                        }
                        Payloads = payloads;
                        // The request is also raised when the definition is null, leaving the port
                        // with no payloads.
                        ConfigurationRequest = true;
                    }
                    catch (Exception e)
                    {
                        xmlDefinition = null;
                        MessageBox.Show("icd error with uartPort: \n" + e.Message);
                    }
                    // An empty name tells WPF that every property changed, so IcdName, the
                    // settings and Payloads refresh after both success and failure.
                    NotifyPropertyChange("");
                }
            }
            /// <summary>
            /// The string cast of a missing name attribute gives null, not the placeholder.
            /// </summary>
            public string IcdName { get { return (xmlDefinition != null) ? (string)xmlDefinition.Attribute("name") : "[no icd selected]"; } }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void NotifyPropertyChange(string propertyName)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// One payload of the port and the memory its parameters decode.
            /// </summary>
            public class Payload : INotifyPropertyChanged
            {
                public Payload(UART_ViewModel vm, bool is_rx)
                {
                    ViewModel = vm;
                    IsRx = is_rx;
                    PayloadMemory = App.S2309.AppSharedMemory.AddNew_MemoryLocation(vm);
                }
                public UART_ViewModel ViewModel { get; set; }
                public bool IsRx { get; set; }
                public MemoryLocation PayloadMemory { get; set; }
                /// <summary>
                /// Tx only: sends a second; 0 sends the payload once.
                /// </summary>
                public double Rate { get; set; } = 0;
                /// <summary>
                /// For example, an rx payload of 8 bytes reads "rx 8 bytes", and a tx one of 16
                /// bytes at 10 Hz reads "tx 16 bytes, 10 Hz". Rate is printed in the current
                /// culture.
                /// </summary>
                public string Title { get { return (IsRx ? "rx " : "tx ") + PayloadMemory.Length + " bytes" + (IsRx ? "" : ", " + Rate + " Hz"); } }

                /// <summary>
                /// One line a parameter, "name: value units". Edited tx lines set their parameters
                /// and ask for a configuration, which sends the new payload.
                /// </summary>
                public string EngineeringUnits
                {
                    get { return string.Join("\n", PayloadMemory.Parameters.Select(pred => pred.Name + ": " + pred.ValueString + " " + pred.Units)); }
                    set
                    {
                        // Each line must hold exactly one colon, or it is skipped, so "time:
                        // 12:30" is ignored. The trimmed name must match a parameter exactly, and
                        // only the text up to the first space after the colon is taken. For
                        // example, "speed: 250 kt" sets speed to "250".
                        foreach (string line in value.Split('\n'))
                        {
                            string[] units = line.Split(':');
                            if (units.Count() != 2) continue;
                            // An unknown name yields null, and that line is skipped silently.
                            MemoryParameter parameter = PayloadMemory.Parameters.FirstOrDefault(pred => pred.Name == units[0].Trim());
                            string unit = units[1].Trim().Split(' ')[0];
                            try
                            {
                                if (parameter != null) parameter.SetMemoryParameterValueString(this, unit, DateTimeOffset.UtcNow);
                            }
                            catch
                            {
                                MessageBox.Show("error: cannot set '" + parameter.Name + "' to '" + unit + "'");
                            }
                        }
                        // The configuration is requested for any payload, rx ones too, even when
                        // no line matched a parameter.
                        ViewModel.ConfigurationRequest = true;
                        // The notice is raised after every edit, so the box shows the values as
                        // stored, and a rejected value reverts to the old one.
                        NotifyPropertyChange("EngineeringUnits");
                    }
                }

                public event PropertyChangedEventHandler PropertyChanged;
                public void NotifyPropertyChange(string propertyName)
                {
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
    }
}
