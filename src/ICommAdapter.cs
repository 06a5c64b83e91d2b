/*
 * Dispatch interface for a communication adapter. It holds channel, protocol, CRC, speed and I2C
 * settings plus a byte counter, and WhichChip returns a ChipInfo that is passed to COM as an
 * interface pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
    [ComVisible(true)]
    [Guid("F3AC97F7-A97E-4b9a-B223-0143CD1CD410")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICommAdapter
    {
        Int32 CommunicationChannel { get; set; }
        CommProtocol Protocol { get; set; }
        bool EnableCRC { get; set; }
        bool DisableIncomingCRCChecking { get; set; }
        bool GotoFastestSpeed { get; set; }
        bool EnableI2CChecking { get; set; }
        Int64 NumberOfBytesTransferred { get; }
        byte I2CAddress { get; set; }

        [return: MarshalAs(UnmanagedType.Interface)]
        ChipInfo WhichChip();
    }
}
