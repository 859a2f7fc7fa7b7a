using System;
using System.Globalization;
using System.Windows;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Asks for a word to add to a transmit port.
    /// </summary>
    public partial class NewLabelDialog : Window
    {
        public NewLabelDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The word to add: its low byte is the octal label typed, "310" or "0o310".
        /// </summary>
        public uint Label { get; set; }
        /// <summary>
        /// The rate typed, in Hz; -1 when the dialog was cancelled.
        /// </summary>
        public double Rate { get; set; } = -1;

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Label = Convert.ToByte(LabelTextBox.Text.Replace(" ", "").Replace("0o", ""), 8);
                Rate = Convert.ToDouble(RateTextBox.Text.Trim(), CultureInfo.InvariantCulture);
                Close();
            }
            catch
            {
                MessageBox.Show("error: type an octal label up to 377 and a rate in Hz");
            }
        }
    }
}
