using System.Collections.Generic;
using System.Windows;
using SharedMemory;

namespace S2309_DATA_PANEL
{
    public partial class App : Application
    {
        /// <summary>
        /// Shared by every panel: the one memory map that all ICD words and payloads decode from,
        /// and the boards connected now.
        /// </summary>
        public static class S2309
        {
            public static SharedMemoryMap AppSharedMemory = new SharedMemoryMap();
            public static List<S2309_Interface> Interfaces = new List<S2309_Interface>();
        }
    }
}
