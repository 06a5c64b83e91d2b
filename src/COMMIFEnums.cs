/*
 * Enumerations shared across the COM-visible API: chip kinds, raw chip identifiers, the bus
 * protocol, programming-box kinds, operating modes, debugger states and the ear side. Each is
 * marked ComVisible, so COM clients see the members as their underlying integers, and renumbering
 * any member changes what existing clients send and receive.
 */
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
    [ComVisible(true)]
    public enum ChipType
    {
        /// <summary>
        /// Because UnknownChip is zero, it is also the value of a default-initialized ChipType.
        /// </summary>
        UnknownChip = 0,
        GC5050 = 1,
        GB3212 = 2,
        GC5020 = 3,
        GC5055 = 4,
        GC5005 = 5,
    }

    [ComVisible(true)]
    public enum KnownChipIds
    {
        Paragon = 0x44,
        Duet = 0x40,
        Foundation = 0x41,
        Voyageur = 0x42,
        Wolverine = 0xC2,
        GP522 = 0x0900,
        GP523 = 0x3500,
        ER102 = 0x3000
    }

    /// <summary>
    /// Identifies one of the two available protocols.
    /// </summary>
    [ComVisible(true)]
    public enum CommProtocol
    {
        SDA = 0,
        I2C = 1,
        Autodetect = 2
    }

    /// <summary>
    /// Identifies one of the known types of programming boxes.
    /// </summary>
    [ComVisible(true)]
    public enum ProgrammerType
    {
        /// <summary>
        /// Numbering starts at 1, so default(ProgrammerType) is 0 and matches no member.
        /// </summary>
        HiPro = 1,
        Microcard = 2,
        GenUSB = 3,
        NOAHlink = 4
    }

    [ComVisible(true)]
    public enum CommifMode
    {
        COMMIF = 0,
        GuideDebugger = 1,
        AlternateDll = 2
    }

    [ComVisible(true)]
    public enum Mode
    {
        COMMIF = 0,
        GuideDebugger = 1,
        AlternateDll = 2
    }

    [ComVisible(true)]
    public enum DebugStatus
    {
        Idle = 0,
        Completed = 1,
        ErrorOccurred = 2,
        EventOccurred = 3,
        RunningRealtime = 4,
        RunningFastNonRealtime = 5
    }

    [ComVisible(true)]
    public enum EarType
    {
        Left = 0,
        Right = 1
    }
}
