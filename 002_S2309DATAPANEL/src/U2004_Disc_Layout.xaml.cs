using System.Windows.Controls;

namespace S2309_DATA_PANEL
{
    /// <summary>
    /// Shows the U2004's discrete inputs and outputs and its frame counters; it sets nothing.
    /// </summary>
    public partial class U2004_Disc_Layout : UserControl
    {
        public U2004_Disc_Layout()
        {
            InitializeComponent();
        }
    }
}
