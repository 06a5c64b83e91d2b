/*
 * Adapter interface like ICommAdapter but without DisableIncomingCRCChecking. It adds a settable
 * COMMIF instance, loading of a DLL from a path, and a Mode switch, and WhichChip again returns
 * ChipInfo as an interface pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
    [ComVisible(true)]
    [Guid("019F3853-C67F-4088-BA7A-EFA97B225699")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICommifAdapter
    {
        Int32 CommunicationChannel { get; set; }
        CommProtocol Protocol { get; set; }
        bool EnableCRC { get; set; }
        bool GotoFastestSpeed { get; set; }
        bool EnableI2CChecking { get; set; }
        Int64 NumberOfBytesTransferred { get; }
        byte I2CAddress { get; set; }

        [return: MarshalAs(UnmanagedType.Interface)]
        ChipInfo WhichChip();

        COMMIF CommifInstance { get; set; }
        void LoadCommifDll(string path);
        void ChangeMode(Mode mode);
    }
}
