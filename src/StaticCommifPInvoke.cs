/*
 * Binds the COMMIFWrapper operations directly to functions exported by COMMIF.Dll through
 * P/Invoke. A private nested class holds the extern declarations. Every protected _int override
 * forwards its arguments to the matching export and returns the export's integer result untouched,
 * so any status checking is left to the caller. The runtime loads the library on the first call to
 * an export, not when this class is constructed, so a missing DLL or export surfaces as
 * DllNotFoundException or EntryPointNotFoundException at that first call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZalteVan.COMMIFNet
{
    /// <summary>
    /// The class is internal to the assembly and declares no fields, so the overrides keep no
    /// managed state between calls.
    /// </summary>
    internal class StaticCommifPInvoke : COMMIFWrapper
    {
        /// <summary>
        /// The class is private so that only the overrides below reach the raw exports. The
        /// DllImport attributes give no CallingConvention or CharSet, so platform defaults apply:
        /// the Winapi calling convention, and ANSI text for the StringBuilder buffers.
        /// </summary>
        private class COMMIFNativeDecls
        {
            /// <summary>
            /// Each query export returns its answer through an out int and its own result through
            /// the return value. The two are distinct, and the override passes both back.
            /// </summary>
            [DllImport("COMMIF.Dll")]
            public static extern int TopSpeedInHz(out int speed);
            [DllImport("COMMIF.Dll")]
            public static extern int MaxDataLength(out int length);
            [DllImport("COMMIF.Dll")]
            public static extern int IsSDASupported(out int supported);
            [DllImport("COMMIF.Dll")]
            public static extern int IsI2CSupported(out int supported);
            [DllImport("COMMIF.Dll")]
            public static extern int IsI2CFastSpeedSupported(out int supported);
            [DllImport("COMMIF.Dll")]
            public static extern int AreBothI2CPullUpResistorsNeeded(out int needed);
            [DllImport("COMMIF.Dll")]
            public static extern int I2CFastModeClockDividerSetting(out int setting);
            [DllImport("COMMIF.Dll")]
            public static extern int SelectProgrammer(int programmer);
            /// <summary>
            /// Open receives the handle as a plain int, exactly as the override receives it, with
            /// no conversion here.
            /// </summary>
            [DllImport("COMMIF.Dll")]
            public static extern int Open(int hWnd);
            [DllImport("COMMIF.Dll")]
            public static extern int SetSideAndCheckConnection(int ear);
            [DllImport("COMMIF.Dll")]
            public static extern int TimingSDA(int ear, out double timing);
            [DllImport("COMMIF.Dll")]
            public static extern int WhichChip(int ear, out int chip);
            /// <summary>
            /// byte[] arguments are blittable, so the marshaler pins them and passes a pointer to
            /// their first element. Whatever the native code stores into indata is visible to the
            /// caller afterwards without any copy, and both arrays must be at least as long as the
            /// native code touches.
            /// </summary>
            [DllImport("COMMIF.Dll")]
            public static extern int ReadSDA(int ear, byte[] outdata, byte[] indata, int preamblelen, int totallen);
            [DllImport("COMMIF.Dll")]
            public static extern int WriteSDA(int ear, byte[] outdata, byte[] indata, int preamblelen, int totallen);
            /// <summary>
            /// ReadI2C receives only the destination array and a count. The caller allocates
            /// indata, which is pinned in the same way.
            /// </summary>
            [DllImport("COMMIF.Dll")]
            public static extern int ReadI2C(int ear, byte[] indata, int nbytes);
            [DllImport("COMMIF.Dll")]
            public static extern int WriteI2C(int ear, byte[] outdata, int nbytes);
            [DllImport("COMMIF.Dll")]
            public static extern int SetI2CDevAddr(byte devaddr);
            /// <summary>
            /// SetI2CSlowMode takes an int rather than a bool, so any conversion from the bool on
            /// the interface happens before the override is called.
            /// </summary>
            [DllImport("COMMIF.Dll")]
            public static extern int SetI2CSlowMode(int enabled);
            [DllImport("COMMIF.Dll")]
            public static extern int SetI2CTimeout(int timeoutInMs);
            [DllImport("COMMIF.Dll")]
            public static extern int Close();
            [DllImport("COMMIF.Dll")]
            public static extern int HIPRO_SetPin5Voltage(short voltage);
            [DllImport("COMMIF.Dll")]
            public static extern int GU_GetNumberOfProgrammers(out int progs);
            [DllImport("COMMIF.Dll")]
            public static extern int GU_SelectProgrammer(int prog);
            [DllImport("COMMIF.Dll")]
            public static extern int GU_GetSerialNumber(out int serialno);
            [DllImport("COMMIF.Dll")]
            public static extern int GU_GetDSPProgrammerVersion(out int version);
            [DllImport("COMMIF.Dll")]
            public static extern int NL_ExternalLogin(byte hNOAHlink);
            [DllImport("COMMIF.Dll")]
            public static extern int NL_ExternalLogout(byte hNOAHlink);
            /// <summary>
            /// The image string is marshaled as a BSTR that the runtime allocates for the call and
            /// frees afterwards. This differs from the ANSI StringBuilder buffers used for the
            /// other text.
            /// </summary>
            [DllImport("COMMIF.Dll")]
            public static extern int NL_SetFirmwareImage([In, MarshalAs(UnmanagedType.BStr)] string image);

            /// <summary>
            /// The StringBuilder is passed as a writable ANSI buffer sized by its Capacity. The
            /// caller must give it enough capacity before the call, because the native side writes
            /// into that buffer and the text is copied back into the builder on return.
            /// </summary>
            [DllImport("COMMIF.Dll")]
            public static extern int GetErrorString(int errornumber, [Out] StringBuilder msg);
            [DllImport("COMMIF.Dll")]
            public static extern int GetLastProgrammerError(out int error);
            [DllImport("COMMIF.Dll")]
            public static extern int GetProgrammerErrorString(int errornumber, [Out] StringBuilder msg);
            [DllImport("COMMIF.Dll")]
            public static extern int GetDLLVersion(out int majorversion, out int minorversion, out int patchversion);
            [DllImport("COMMIF.Dll")]
            public static extern int GetDLLVersionString([Out] StringBuilder msg);
            /// <summary>
            /// Unlike the other queries, IsProgrammerSupported returns its answer only as the int
            /// result, with no out parameter.
            /// </summary>
            [DllImport("COMMIF.Dll")]
            public static extern int IsProgrammerSupported(int programmer);
        }

        /// <summary>
        /// Each override below is a one-line forward: the same arguments in the same order, and the
        /// export's int returned unchanged, with no validation or retry.
        /// </summary>
        protected override int TopSpeedInHz_int(out int speed)
        {
            return COMMIFNativeDecls.TopSpeedInHz(out speed);
        }

        protected override int MaxDataLength_int(out int length)
        {
            return COMMIFNativeDecls.MaxDataLength(out length);
        }

        protected override int IsSDASupported_int(out int supported)
        {
            return COMMIFNativeDecls.IsSDASupported(out supported);
        }

        protected override int IsI2CSupported_int(out int supported)
        {
            return COMMIFNativeDecls.IsI2CSupported(out supported);
        }

        protected override int IsI2CFastSpeedSupported_int(out int supported)
        {
            return COMMIFNativeDecls.IsI2CFastSpeedSupported(out supported);
        }

        protected override int AreBothI2CPullUpResistorsNeeded_int(out int needed)
        {
            return COMMIFNativeDecls.AreBothI2CPullUpResistorsNeeded(out needed);
        }

        protected override int I2CFastModeClockDividerSetting_int(out int setting)
        {
            return COMMIFNativeDecls.I2CFastModeClockDividerSetting(out setting);
        }

        protected override int SelectProgrammer_int(int programmer)
        {
            return COMMIFNativeDecls.SelectProgrammer(programmer);
        }

        protected override int Open_int(int hWnd)
        {
            return COMMIFNativeDecls.Open(hWnd);
        }

        protected override int SetSideAndCheckConnection_int(int ear)
        {
            return COMMIFNativeDecls.SetSideAndCheckConnection(ear);
        }

        protected override int TimingSDA_int(int ear, out double timing)
        {
            return COMMIFNativeDecls.TimingSDA(ear, out timing);
        }

        protected override int WhichChip_int(int ear, out int chip)
        {
            return COMMIFNativeDecls.WhichChip(ear, out chip);
        }

        /// <summary>
        /// outdata and indata pass straight through, and the override neither allocates indata nor
        /// checks its length against totallen.
        /// </summary>
        protected override int ReadSDA_int(int ear, byte[] outdata, byte[] indata, int preamblelen, int totallen)
        {
            return COMMIFNativeDecls.ReadSDA(ear, outdata, indata, preamblelen, totallen);
        }

        protected override int WriteSDA_int(int ear, byte[] outdata, byte[] indata, int preamblelen, int totallen)
        {
            return COMMIFNativeDecls.WriteSDA(ear, outdata, indata, preamblelen, totallen);
        }

        protected override int ReadI2C_int(int ear, byte[] indata, int nbytes)
        {
            return COMMIFNativeDecls.ReadI2C(ear, indata, nbytes);
        }

        protected override int WriteI2C_int(int ear, byte[] outdata, int nbytes)
        {
            return COMMIFNativeDecls.WriteI2C(ear, outdata, nbytes);
        }

        protected override int SetI2CDevAddr_int(byte devaddr)
        {
            return COMMIFNativeDecls.SetI2CDevAddr(devaddr);
        }

        protected override int SetI2CSlowMode_int(int enabled)
        {
            return COMMIFNativeDecls.SetI2CSlowMode(enabled);
        }

        protected override int SetI2CTimeout_int(int timeoutInMs)
        {
            return COMMIFNativeDecls.SetI2CTimeout(timeoutInMs);
        }

        protected override int Close_int()
        {
            return COMMIFNativeDecls.Close();
        }

        protected override int HIPRO_SetPin5Voltage_int(short voltage)
        {
            return COMMIFNativeDecls.HIPRO_SetPin5Voltage(voltage);
        }

        protected override int GU_GetNumberOfProgrammers_int(out int progs)
        {
            return COMMIFNativeDecls.GU_GetNumberOfProgrammers(out progs);
        }

        protected override int GU_SelectProgrammer_int(int prog)
        {
            return COMMIFNativeDecls.GU_SelectProgrammer(prog);
        }

        protected override int GU_GetSerialNumber_int(out int serialno)
        {
            return COMMIFNativeDecls.GU_GetSerialNumber(out serialno);
        }

        protected override int GU_GetDSPProgrammerVersion_int(out int version)
        {
            return COMMIFNativeDecls.GU_GetDSPProgrammerVersion(out version);
        }

        protected override int NL_ExternalLogin_int(byte hNOAHlink)
        {
            return COMMIFNativeDecls.NL_ExternalLogin(hNOAHlink);
        }

        protected override int NL_ExternalLogout_int(byte hNOAHlink)
        {
            return COMMIFNativeDecls.NL_ExternalLogout(hNOAHlink);
        }

        /// <summary>
        /// The string goes on to the BSTR marshaling declared on the extern, and a null string is
        /// passed as a null BSTR.
        /// </summary>
        protected override int NL_SetFirmwareImage_int(string image)
        {
            return COMMIFNativeDecls.NL_SetFirmwareImage(image);
        }

        /// <summary>
        /// msg is the caller's builder, and this override does not size it, so the caller must set
        /// its Capacity.
        /// </summary>
        protected override int GetErrorString_int(int errornumber, StringBuilder msg)
        {
            return COMMIFNativeDecls.GetErrorString(errornumber, msg);
        }

        protected override int GetLastProgrammerError_int(out int error)
        {
            return COMMIFNativeDecls.GetLastProgrammerError(out error);
        }

        protected override int GetProgrammerErrorString_int(int errornumber, StringBuilder msg)
        {
            return COMMIFNativeDecls.GetProgrammerErrorString(errornumber, msg);
        }

        /// <summary>
        /// All three out values come straight from the export, and the override does not combine
        /// them.
        /// </summary>
        protected override int GetDLLVersion_int(out int majorversion, out int minorversion, out int patchversion)
        {
            return COMMIFNativeDecls.GetDLLVersion(out majorversion, out minorversion, out patchversion);
        }

        protected override int GetDLLVersionString_int(StringBuilder msg)
        {
            return COMMIFNativeDecls.GetDLLVersionString(msg);
        }

        /// <summary>
        /// The export's int is returned as is, and turning it into the bool that the interfaces
        /// expose is left to the caller.
        /// </summary>
        protected override int IsProgrammerSupported_int(int programmer)
        {
            return COMMIFNativeDecls.IsProgrammerSupported(programmer);
        }
    }
}
