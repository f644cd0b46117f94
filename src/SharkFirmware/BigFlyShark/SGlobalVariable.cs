/*
 * Holds the command codes, the packed device-description layout and the shared link and firmware
 * objects.
 */
using System;
using System.Runtime.InteropServices;

namespace BigFlyShark
{
    public static class SGlobalVariable
    {
        public const byte CI_GetMacDesc = 0x01;
        public const byte CI_FwStart = 0x10;
        public const byte CI_FwData = 0x11;
        public const byte CI_FwEnd = 0x12;

        /// <summary>
        /// Pack = 1 removes padding, so the layout is 46 bytes: 4+4+1+1+4 plus the 32-byte string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct tFW_Information
        {
            public uint BuildTime;
            public uint ChipId;
            public byte HWVer;
            public byte MVer;
            public uint FlyTime;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] DesStr;
        }

        public static tFW_Information FW_Inf;
        public static HidUsbCommunication mUsbCommunication = new HidUsbCommunication();
        public static UsartComm mUsartComm = new UsartComm();
        /// <summary>
        /// Static initializers run in text order, and the Firmware constructor subscribes to both
        /// links, so it has to stay after them.
        /// </summary>
        public static Firmware mFirmware = new Firmware();
    }
}
