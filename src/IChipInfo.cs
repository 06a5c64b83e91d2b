/*
 * Dispatch interface describing an identified chip: identity and version numbers, firmware id and
 * version, hybrid and serial identifiers, EEPROM geometry, bootloader version and product id.
 * Every member is read-write, so clients can fill it as well as the library.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
    [ComVisible(true)]
    [Guid("A258026A-7968-4b5b-B147-A7CFBFAD57F7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IChipInfo
    {
        Int32 ChipId { get; set; }
        Int32 ChipVersion { get; set; }

        string FirmwareId { get; set; }
        
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I4)]
        Int32[] FirmwareVersion { get; set; }
        

        Int32 SoftwareInterfaceVersion { get; set; }
        Int32 HybridClass { get; set; }
        Int32 HybridId { get; set; }
        Int64 SerialId { get; set; }
        Int32 EEPROMPageSize { get; set; }
        Int32 EEPROMSize { get; set; }
        Int32 BootloaderVersion { get; set; }
        bool HasFramework { get; set; }
        Int64 ProductId { get; set; }
    }
}
