using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Linq;
using U1713_11_Dll_Library;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// The U1713-11's power, its signal ports and its frame counters.
    /// </summary>
    public partial class U1713_11_Signal_Layout : UserControl
    {
        public HardwareContext Context { get; set; }

        public U1713_11_Signal_Layout(HardwareContext context)
        {
            Context = context;
            DataContext = context;
            InitializeComponent();
        }

        /// <summary>
        /// One signal port: the value last read from the board, and a value typed by the user that
        /// the next Update sends.
        /// </summary>
        public class SignalPort : INotifyPropertyChanged
        {
            public SignalPort(string name)
            {
                Name = name;
            }

            string _name;
            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    NotifyPropertyChange("Name");
                }
            }
            double _value;
            double? userValue = null;
            /// <summary>
            /// Shows the value read; text typed here waits for the next Update.
            /// </summary>
            public string ValueText
            {
                get { return _value.ToString(CultureInfo.InvariantCulture); }
                set { userValue = Convert.ToDouble(Utilities.PythonValueConverter(value), CultureInfo.InvariantCulture); }
            }

            XElement xmlDefinition = null;
            /// <summary>
            /// An ICD signalIn, discOut or analogIn element; its name replaces the port's name.
            /// </summary>
            public XElement XmlDefinition
            {
                get { return xmlDefinition; }
                set
                {
                    xmlDefinition = value;
                    if ((value != null) && (value.Attribute("name") != null)) Name = value.Attribute("name").Value;
                }
            }

            /// <summary>
            /// Sends a value the user set, then reads the port's value.
            /// </summary>
            public void Update(U1713_11 hardware, U1713_11.Port port)
            {
                if (userValue != null)
                {
                    hardware.SIGNAL_Put(port, userValue.Value);
                    userValue = null;
                }
                double value = hardware.SIGNAL_Get(port);
                if (value != _value)
                {
                    _value = value;
                    NotifyPropertyChange("ValueText");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void NotifyPropertyChange(string propertyName)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The signal ports, each array in the order of its group in U1713_11.Port.
        /// </summary>
        public class HardwareContext
        {
            public SignalPort[] SIGNAL_IN_STIM_X { get; } = Ports("SIGNAL_IN_X_", 24);
            public SignalPort[] DISC_OUT_STIM_X { get; } = Ports("DISC_OUT_X_", 32);
            public SignalPort[] PASS_THRU_STIM_X { get; } = Ports("PASS_THRU_X_", 8);
            public SignalPort[] ANALOG_IN_STIM_X { get; } = Ports("ANALOG_IN_X_", 4);
            public SignalPort[] V_DISC_OUT_STIM_X { get; } = Ports("V_DISC_OUT_X_", 2);

            static SignalPort[] Ports(string name, int count)
            {
                return Enumerable.Range(0, count).Select(i => new SignalPort(name + i)).ToArray();
            }
        }
    }
}
