using System.Windows;

namespace S2309_02_APPLICATION
{
    public partial class App : Application
    {
        /// <summary>
        /// The one board this host plays to, set by the connect window and read by the main
        /// window's data worker.
        /// </summary>
        public static class S2309
        {
            public static U2004_11_Dll_Library.U2004 Hardware_Interface;
            public static string ConnectionName;
            public static string SerialNumber;
        }
    }
}
