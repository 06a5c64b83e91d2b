/*
 * COM dispatch interfaces through which late-bound clients drive the library: a bit container, the
 * communication interface, a debugger variant of it, and a helper that hands out instances and
 * switches modes. Each is exposed as IDispatch with a fixed Guid, so changing a Guid or a member
 * signature breaks clients already built against the registered type library. Arrays cross the
 * boundary as SAFEARRAYs of VT_UI1 bytes or VT_I4 ints. Most array-taking members come in a
 * by-value form and a _VB form that takes the array by ref.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
    /// <summary>
    /// Byte-level view of a bit container. The CopyTo, ToArray and CopyFrom families move its
    /// contents to and from byte arrays (VT_UI1) or int arrays (VT_I4).
    /// </summary>
    [ComVisible(true)]
    [Guid("55E31D4B-9A53-4cd8-8282-52E2D922D873")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IBitVector
    {
        byte[] Bytes { get; }
        void Clear();

        /// <summary>
        /// The caller supplies the array, and because of [Out], the contents written by the
        /// implementation are marshaled back into it.
        /// </summary>
        void CopyTo([Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] 
            byte[] data);
        /// <summary>
        /// The ref form hands the caller's SAFEARRAY reference itself to the implementation, so the
        /// implementation may replace the array rather than only fill it.
        /// </summary>
        void CopyTo_VB([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
            [In, Out] ref byte[] data);
        void CopyTo20([Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I4)]
            int[] data);
        void CopyTo20_VB([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)]
            [In, Out] ref int[] data);
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] ToArray();
        /// <summary>
        /// Overloaded names such as ToArray are exported to the type library under decorated names,
        /// with the later overload getting a numeric suffix, so dispatch clients must call them by
        /// those names.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_UI1)]
        byte[] ToArray(int length);
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)]
        int[] ToArray20();

        void CopyFrom([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] 
            byte[] data);
        void CopyFrom_VB([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
            [In, Out] ref byte[] data);
        void CopyFrom20([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_I4)]
            int[] data);
        void CopyFrom20_VB([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)]
            [In, Out] ref int[] data);
        BitVector.BitRange Range(int from, int to);

        int Length { get; }
    }

    /// <summary>
    /// Members cover capability queries, programmer selection, Open and Close, per-ear checks, and
    /// SDA or I2C transfers.
    /// </summary>
    [ComVisible(true)]
    [Guid("8BFA1ECB-84F5-497b-AD4C-6901677F4F83")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICOMMIF
    {
        int TopSpeedInHz { get; }
        int MaxDataLength { get; }
        bool IsSDASupported { get; }
        bool IsI2CSupported { get; }
        bool IsI2CFastSpeedSupported { get; }

        bool IsProgrammerSupported(ProgrammerType programmer);
        void SelectProgrammer(ProgrammerType programmer);
        void Open();
        void SetSideAndCheckConnection(EarType ear);
        Double TimingSDA(EarType ear);
        ChipType WhichChip(EarType ear);

        /// <summary>
        /// ReadSDA and WriteSDA take outgoing bytes and two lengths and return a byte array, which
        /// is marshaled back as a VT_UI1 SAFEARRAY. The input is [In], so changes made to it are
        /// not copied back to the caller.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] ReadSDA(EarType ear, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] outdata,
            int preamblelen, int totallen);

        /// <summary>
        /// The _VB form takes outdata by ref yet marks it [In] only, so the caller's array is not
        /// updated on return.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] ReadSDA_VB(EarType ear, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]  [In] ref byte[] outdata,
            int preamblelen, int totallen);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] WriteSDA(EarType ear, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] outdata,
            int preamblelen, int totallen);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] WriteSDA_VB(EarType ear, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]  [In] ref byte[] outdata,
        int preamblelen, int totallen);

        void SetI2CDevAddr(byte address);
        void SetI2CSlowMode(bool enabled);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] ReadI2C(EarType ear, int nbytes);

        void WriteI2C(EarType ear, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] outdata,
            int nbytes);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        void WriteI2C_VB(EarType ear, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] [In] ref byte[] outdata,
            int nbytes);

        void Close();
        void HIPRO_SetPin5Voltage(short voltage);
        void GU_SelectProgrammer(int prog);
        /// <summary>
        /// GU_GetSerialNumber and the two members after it are read-only properties despite their
        /// Get names, so clients access them as property reads, not method calls.
        /// </summary>
        int GU_GetSerialNumber { get; }
        int GU_GetNumberOfProgrammers { get; }
        int GU_GetDSPProgrammerVersion { get; }
        void NL_ExternalLogin(byte hNOAHlink);
        void NL_ExternalLogout(byte hNOAHlink);
        void NL_SetFirmwareImage(string image);
        /// <summary>
        /// Version numbers come back through three [Out] integers rather than through a return
        /// value.
        /// </summary>
        void GetDLLVersion([Out] out int majorversion, [Out] out int minorversion, [Out] out int patchversion);
        string GetDLLVersionString();
    }

    /// <summary>
    /// Debugger-side counterpart of ICOMMIF. It repeats most of the transfer and programmer members
    /// and adds settings for the application, the EEPROM model, the startup delay and a core
    /// object, plus run control and a status.
    /// </summary>
    [ComVisible(true)]
    [Guid("4F576EE9-67CC-47c2-990E-4DBECBC11F8E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICOMMIFDebugger
    {
        string Application { get; set; }
        string EEPROMModel { get; set; }
        double StartupDelayInMs { get; set; }
        /// <summary>
        /// DebuggerCore is typed object, so it crosses COM as a VARIANT and its concrete type is up
        /// to the implementation.
        /// </summary>
        object DebuggerCore { get; set; }
        DebugStatus Status { get; }
        bool CommPortBusy { get; }
        int GU_GetNumberOfProgrammers { get; }
        int GU_GetSerialNumber { get; }
        int GU_GetDSPProgrammerVersion { get; }
        bool IsProgrammerSupported(ProgrammerType programmer);
        void SelectProgrammer(ProgrammerType programmer);
        void Run(ulong runlength);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] ReadSDA(EarType ear, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] outdata,
            int preamblelen, int totallen);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] ReadSDA_VB(EarType ear, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]  [In] ref byte[] outdata,
            int preamblelen, int totallen);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] WriteSDA(EarType ear, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] outdata,
            int preamblelen, int totallen);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] WriteSDA_VB(EarType ear, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]  [In] ref byte[] outdata,
        int preamblelen, int totallen);

        void SetI2CDevAddr(byte address);
        void SetI2CSlowMode(bool enabled);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        byte[] ReadI2C(EarType ear, int nbytes);

        void WriteI2C(EarType ear, [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] outdata,
            int nbytes);

        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)]
        void WriteI2C_VB(EarType ear, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] [In] ref byte[] outdata,
            int nbytes);

        void Open();
        void SetSideAndCheckConnection(EarType ear);
        Double TimingSDA(EarType ear);
        void Close();
        void HIPRO_SetPin5Voltage(short voltage);
        void GU_SelectProgrammer(int prog);
        void NL_ExternalLogin(byte hNOAHlink);
        void NL_ExternalLogout(byte hNOAHlink);
        void NL_SetFirmwareImage(string image);

        void GetDLLVersion([Out] out int majorversion, [Out] out int minorversion, [Out] out int patchversion);
        string GetDLLVersionString();
    }

    /// <summary>
    /// Entry point for dispatch clients: it exposes the current COMMIF instance, switches Mode, and
    /// builds BitVector objects from a bit count or a byte array.
    /// </summary>
    [ComVisible(true)]
    [Guid("E430C817-9EB6-48e2-9CF7-DDE77E5E2D38")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICOMMIFHelper
    {
        COMMIF CurrentInstance { get; }
        COMMIF ChangeMode(Mode mode);
        BitVector CreateBitVector(int n);
        /// <summary>
        /// This byte-array overload appears in the type library under a decorated name, as the
        /// ToArray overloads of IBitVector do.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Interface)]
        BitVector CreateBitVector([In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] byte[] data);
        [return: MarshalAs(UnmanagedType.Interface)]
        BitVector CreateBitVector_VB([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_UI1)] [In] ref byte[] data);
    }
}
