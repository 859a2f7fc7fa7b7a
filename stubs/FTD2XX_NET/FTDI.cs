// Stand-in for the FTDI USB driver wrapper (not available here): reports the two stand-in boards as attached and hands out their COM port names; no driver is called.
namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
            public uint LocId;
        }

        private static readonly string[] Descriptions = { "U2004 Arinc 429 Server", "U1713-11 Stimulation Board" };
        private static readonly string[] SerialNumbers = { "FT2004A1", "FT1713A1" };
        private static readonly uint[] LocIds = { 0x1121, 0x1122 };
        private static readonly string[] ComPorts = { "COM3", "COM4" };

        private int opened = -1;

        /// <summary>
        /// In this stub, GetNumberOfDevices always reports the two fixed boards above without
        /// querying any driver. In FTD2XX_NET the count comes from the D2XX driver's list of
        /// attached FTDI devices.
        /// </summary>
        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)LocIds.Length;
            return FT_STATUS.FT_OK;
        }

        /// <summary>Fills as many entries of the caller's array as it has room for.</summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            if (devicelist == null)
            {
                return FT_STATUS.FT_INVALID_HANDLE;
            }
            for (int i = 0; i < devicelist.Length && i < LocIds.Length; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE { Description = Descriptions[i], SerialNumber = SerialNumbers[i], LocId = LocIds[i] };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            opened = System.Array.IndexOf(LocIds, location);
            return opened < 0 ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS GetCOMPort(out string comPortName)
        {
            if (opened < 0)
            {
                comPortName = string.Empty;
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            comPortName = ComPorts[opened];
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (opened < 0)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            opened = -1;
            return FT_STATUS.FT_OK;
        }
    }
}
