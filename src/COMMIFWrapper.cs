/*
 * Adapts an abstract set of status-returning primitives to the COMMIF API. Each public member
 * calls the matching *_int method, which derived classes implement, and hands its integer result
 * to HandleCOMMIFReturnValue before using any outputs. It then converts those outputs: positive
 * flags become true, numbers are cast to enums, and SDA and I2C input buffers are allocated here,
 * filled by the primitive and traced after success. A zero status means success; any other status
 * becomes an exception whose type depends on the code, with the message looked up through the
 * error-string primitives. Sleep is a real thread sleep.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZalteVan.COMMIFNet
{
    internal abstract class COMMIFWrapper : COMMIF
    {
        // exceptions used for COMMIFException
        private enum Exceptions
        {
            /// <summary>
            /// Status codes returned by the primitives. 0 means success and the error codes start
            /// at 1000; HandleCOMMIFReturnValue maps each code to an exception type.
            /// </summary>
            errCommOK = 0,
            errCommCommunicationsError = 1000,
            errCommInvalidArgument = 1001,
            errCommProgrammerInUse = 1002,
            errCommProgrammerNotFound = 1003,
            errCommDLLNotFound = 1004,
            errCommDLLFunctionNotFound = 1005,
            errCommInvalidDLL = 1006,
            errCommInvalidFirmware = 1007,
            errCommNoAidDetected = 1008,
            errCommHiProIdChanged = 1009,
            errCommOutOfMemory = 1010,
            errCommInvalidFunctionCall = 1011,
            errCommNOAHlinkBadHandle = 1012,
            errCommInvalidProgrammer = 1013,
            errCommUnexpectedController = 1014,
            errCommVoyCRCError = 1015,
            errCommVoyBadCommand = 1016,
            errCommVoyModeError = 1017,
            /// <summary>
            /// This code is not listed in HandleCOMMIFReturnValue's switch, so it falls to the
            /// default ProgrammerException.
            /// </summary>
            errCommNotSupportedInCE = 1018,
        }

        /// <summary>
        /// Used by Open when the process has no main window, so console hosts still pass a window
        /// handle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetConsoleWindow();

        // the (int) routines are overridden in derived COMMIF classes

        protected abstract int TopSpeedInHz_int(out int speed);
        protected abstract int MaxDataLength_int(out int length);

        protected abstract int IsSDASupported_int(out int supported);
        protected abstract int IsI2CSupported_int(out int supported);
        protected abstract int IsI2CFastSpeedSupported_int(out int supported);
        protected abstract int AreBothI2CPullUpResistorsNeeded_int(out int needed);
        protected abstract int I2CFastModeClockDividerSetting_int(out int setting);

        protected abstract int IsProgrammerSupported_int(int programmer);
        protected abstract int SelectProgrammer_int(int programmer);
        
        /// <summary>
        /// Receives the window handle chosen by Open, converted to int.
        /// </summary>
        protected abstract int Open_int(int hWnd);
        protected abstract int SetSideAndCheckConnection_int(int ear);
        protected abstract int TimingSDA_int(int ear, out double timing);
        protected abstract int WhichChip_int(int ear, out int chip);

        /// <summary>
        /// indata is allocated by the caller with enough bytes for totallen bits, and the primitive
        /// fills it.
        /// </summary>
        protected abstract int ReadSDA_int(
            int ear,
            byte[] outdata,
            byte[] indata,
            int preamblelen,
            int totallen);
            
        protected abstract int WriteSDA_int(
            int ear,
            byte[] outdata,
            byte[] indata,
            int preamblelen,
            int totallen);
        
        protected abstract int ReadI2C_int(int ear, byte[] indata, int nbytes);
        protected abstract int WriteI2C_int(int ear, byte[] outdata, int nbytes);
        protected abstract int SetI2CDevAddr_int(byte devaddr);
        protected abstract int SetI2CSlowMode_int(int enabled);
        protected abstract int SetI2CTimeout_int(int timeoutInMs);

        protected abstract int Close_int();

        protected abstract int HIPRO_SetPin5Voltage_int(short voltage);

        protected abstract int GU_GetNumberOfProgrammers_int(out int progs);
        protected abstract int GU_SelectProgrammer_int(int prog);
        protected abstract int GU_GetSerialNumber_int(out int serialno);
        protected abstract int GU_GetDSPProgrammerVersion_int(out int version);

        protected abstract int NL_ExternalLogin_int(byte hNOAHlink);
        protected abstract int NL_ExternalLogout_int(byte hNOAHlink);
        protected abstract int NL_SetFirmwareImage_int(string image);

        /// <summary>
        /// These message primitives write into a StringBuilder whose capacity the caller sets: 1024
        /// for error text and 100 for the version string.
        /// </summary>
        protected abstract int GetErrorString_int(int errornumber, StringBuilder msg);
        protected abstract int GetLastProgrammerError_int(out int error);
        protected abstract int GetProgrammerErrorString_int(int errornumber, StringBuilder msg);
        protected abstract int GetDLLVersion_int(
            out int majorversion,
            out int minorversion,
            out int patchversion);
        protected abstract int GetDLLVersionString_int(StringBuilder msg);

        internal COMMIFWrapper()
        {
            // nothing to do
        }

        /// <summary>
        /// Does nothing for 0. For any other code it first builds a COMMIFException, then throws a
        /// mapped exception that wraps it, so the status code is kept.
        /// </summary>
        private void HandleCOMMIFReturnValue(int rval)
        {
            if (rval != 0)
            {
                COMMIFException ex;
                string msg;
                // A communications error carries a second, programmer-level code, which is fetched
                // along with its text. For programmer error 5 the message reads "Error 1000: An
                // underlying programming box error occurred.  (Error 5: ...)". The status codes of
                // these lookup calls are ignored.
                if (rval == (int)Exceptions.errCommCommunicationsError)
                {
                    int progerror;
                    this.GetLastProgrammerError_int(out progerror);
                    StringBuilder progmsg = new StringBuilder(1024);
                    this.GetProgrammerErrorString_int(progerror, progmsg);
                    msg = progmsg.ToString();
                    ex = new COMMIFException(rval, progerror, string.Format("Error {0}: An underlying programming box error occurred.  (Error {1}: {2})", rval, progerror, msg));
                }
                else
                {
                    // Other codes get their text from GetErrorString_int and a programmer code of
                    // 0.
                    StringBuilder retmsg = new StringBuilder(1024);
                    this.GetErrorString_int(rval, retmsg);
                    msg = retmsg.ToString();
                    ex = new COMMIFException(rval, 0, string.Format("Error {0}: {1}", rval, msg));
                }

                // Groups the codes into programmer, device, wrong-call, internal, installation,
                // argument and memory exceptions. Any code not listed, including
                // errCommNotSupportedInCE, becomes a ProgrammerException.
                switch (rval)
                {
                    case (int)Exceptions.errCommCommunicationsError:
                    case (int)Exceptions.errCommProgrammerInUse:
                    case (int)Exceptions.errCommProgrammerNotFound:
                    case (int)Exceptions.errCommHiProIdChanged:
                        throw new ProgrammerException(ex);
                    case (int)Exceptions.errCommNoAidDetected:
                    case (int)Exceptions.errCommUnexpectedController:
                    case (int)Exceptions.errCommVoyCRCError:
                    case (int)Exceptions.errCommVoyModeError:
                        throw new DeviceException(ex);
                    case (int)Exceptions.errCommInvalidFunctionCall:
                    case (int)Exceptions.errCommInvalidProgrammer:
                        // These standard exceptions get the looked-up text as their message and
                        // the COMMIFException as their inner exception.
                        throw new InvalidOperationException(msg, ex);
                    case (int)Exceptions.errCommVoyBadCommand:
                        throw new InternalCOMMIFException(ex);
                    case (int)Exceptions.errCommDLLNotFound:
                    case (int)Exceptions.errCommDLLFunctionNotFound:
                    case (int)Exceptions.errCommInvalidDLL:
                    case (int)Exceptions.errCommInvalidFirmware:
                        throw new InstallationException(ex);
                    case (int)Exceptions.errCommInvalidArgument:
                    case (int)Exceptions.errCommNOAHlinkBadHandle:
                        throw new ArgumentOutOfRangeException(msg, ex);
                    case (int)Exceptions.errCommOutOfMemory:
                        throw new OutOfMemoryException(msg, ex);
                    default:
                        throw new ProgrammerException(ex);
                }
            }
        }

        public override int TopSpeedInHz
        {
            get
            {
                int speed;
                this.HandleCOMMIFReturnValue(this.TopSpeedInHz_int(out speed));
                return speed;
            }
        }

        public override int MaxDataLength
        {
            get
            {
                int length;
                this.HandleCOMMIFReturnValue(this.MaxDataLength_int(out length));
                return length;
            }
        }

        public override bool IsSDASupported
        {
            get
            {
                int supported;
                this.HandleCOMMIFReturnValue(this.IsSDASupported_int(out supported));

                // Only a positive value counts as supported, so 0 and negative values give false.
                // The other flag properties below follow the same rule.
                if (supported <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public override bool IsI2CSupported
        {
            get
            {
                int supported;
                this.HandleCOMMIFReturnValue(this.IsI2CSupported_int(out supported));

                if (supported <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public override bool IsI2CFastSpeedSupported
        {
            get
            {
                int supported;
                this.HandleCOMMIFReturnValue(this.IsI2CFastSpeedSupported_int(out supported));

                if (supported <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public override bool AreBothI2CPullUpResistorsNeeded
        {
            get
            {
                int needed;
                this.HandleCOMMIFReturnValue(this.AreBothI2CPullUpResistorsNeeded_int(out needed));

                if (needed <= 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public override int I2CFastModeClockDividerSetting
        {
            get
            {
                int setting;
                this.HandleCOMMIFReturnValue(this.I2CFastModeClockDividerSetting_int(out setting));
                return setting;
            }
        }

        public override bool IsProgrammerSupported(ProgrammerType programmer)
        {
            // Unlike the other members, this one does not throw on a nonzero status; nonzero
            // simply means unsupported.
            if (this.IsProgrammerSupported_int((int)programmer) != 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public override void SelectProgrammer(ProgrammerType programmer)
        {
            // The base call runs only if the primitive succeeded, since a failure throws first.
            this.HandleCOMMIFReturnValue(this.SelectProgrammer_int((int)programmer));

            base.SelectProgrammer(programmer);
        }

        // after we call these functions to get the handle of main window, we reply the handle to COMMIF part;
        // COMMIF can hand this handle to firmware and let firmware opens its outputs to this window. 
        // Msg from firmware can be viewed from this window.
        public override void Open()
        {
            // Prefers the process's main window and falls back to the console window when there is
            // none.
            IntPtr mainWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
            if (mainWindowHandle == IntPtr.Zero)
            {
                mainWindowHandle = GetConsoleWindow();
            }
            this.HandleCOMMIFReturnValue(this.Open_int(mainWindowHandle.ToInt32()));
        }

        public override void SetSideAndCheckConnection(EarType ear)
        {
            this.HandleCOMMIFReturnValue(this.SetSideAndCheckConnection_int((int)ear));
        }

        public override double TimingSDA(EarType ear)
        {
            double timing;
            this.HandleCOMMIFReturnValue(this.TimingSDA_int((int)ear, out timing));
            return timing;
        }

        internal override ChipType WhichChipType(EarType ear)
        {
            int chip;
            this.HandleCOMMIFReturnValue(this.WhichChip_int((int)ear, out chip));
            // Cast straight to ChipType, so the primitive's numbers must match that enum's values.
            return (ChipType)chip;
        }

        /// <summary>
        /// Rounds a bit count up to whole bytes: 24 bits gives 3, 25 gives 4, and 0 gives 0.
        /// </summary>
        private int bitstobytes(int bits)
        {
            int bytes = bits / 8;

            if ((bits % 8) > 0)
            {
                bytes++;
            }

            return bytes;
        }

        public override byte[] ReadSDA(
            EarType ear,
            byte[] outdata,
            int preamblelen,
            int totallen)
        {
            // The buffer is sized from totallen, not preamblelen, and tracing runs only after a
            // successful status.
            byte[] indata = new byte[this.bitstobytes(totallen)];
            this.HandleCOMMIFReturnValue(this.ReadSDA_int((int)ear, outdata, indata, preamblelen, totallen));

            this.TraceSDA("ReadSDA", ear, outdata, indata, preamblelen, totallen);

            return indata;
        }

        public override byte[] WriteSDA(
            EarType ear,
            byte[] outdata,
            int preamblelen,
            int totallen)
        {
            // A write also returns a buffer of the same size, filled by the primitive.
            byte[] indata = new byte[this.bitstobytes(totallen)];
            this.HandleCOMMIFReturnValue(this.WriteSDA_int((int)ear, outdata, indata, preamblelen, totallen));

            this.TraceSDA("WriteSDA", ear, outdata, indata, preamblelen, totallen);

            return indata;
        }

        public override void SetI2CDevAddr(byte address)
        {
            this.HandleCOMMIFReturnValue(this.SetI2CDevAddr_int(address));

            // Tracing follows the status check, so only accepted settings are traced.
            this.TraceSetI2CDevAddr(address);
        }

        public override void SetI2CSlowMode(bool enabled)
        {
            this.HandleCOMMIFReturnValue(this.SetI2CSlowMode_int(enabled ? 1 : 0));

            this.TraceSetI2CSlowMode(enabled);
        }

        public override void SetI2CTimeout(int timeoutInMs)
        {
            this.HandleCOMMIFReturnValue(this.SetI2CTimeout_int(timeoutInMs));

            this.TraceSetI2CTimeout(timeoutInMs);
        }

        public override byte[] ReadI2C(EarType ear, int nbytes)
        {
            // nbytes sets both the buffer size and the count passed to the primitive.
            byte[] indata = new byte[nbytes];
            this.HandleCOMMIFReturnValue(this.ReadI2C_int((int)ear, indata, nbytes));

            this.TraceI2C("ReadI2C", ear, indata, nbytes);

            return indata;
        }

        public override void WriteI2C(EarType ear, byte[] outdata, int nbytes)
        {
            this.HandleCOMMIFReturnValue(this.WriteI2C_int((int)ear, outdata, nbytes));

            this.TraceI2C("WriteI2C", ear, outdata, nbytes);
        }

        public override void Close()
        {
            this.HandleCOMMIFReturnValue(this.Close_int());
        }

        // HiPro-specific functions

        public override void HIPRO_SetPin5Voltage(short voltage)
        {
            this.HandleCOMMIFReturnValue(this.HIPRO_SetPin5Voltage_int(voltage));
        }

        // Gen2USB-specific functions

        public override int GU_GetNumberOfProgrammers
        {
            get
            {
                int progs;
                // Each of these GenUSB queries returns what the primitive wrote, and only after a
                // zero status.
                this.HandleCOMMIFReturnValue(this.GU_GetNumberOfProgrammers_int(out progs));
                return progs;
            }
        }

        public override void GU_SelectProgrammer(int prog)
        {
            this.HandleCOMMIFReturnValue(this.GU_SelectProgrammer_int(prog));
        }

        public override int GU_GetSerialNumber
        {
            get
            {
                int serialno;
                this.HandleCOMMIFReturnValue(this.GU_GetSerialNumber_int(out serialno));
                return serialno;
            }
        }

        public override int GU_GetDSPProgrammerVersion
        {
            get
            {
                int version;
                this.HandleCOMMIFReturnValue(this.GU_GetDSPProgrammerVersion_int(out version));
                return version;
            }
        }

        // NOAHlink-specific functions

        public override void NL_ExternalLogin(byte hNOAHlink)
        {
            // Handle-based NOAHlink calls. A code of errCommNOAHlinkBadHandle from them surfaces
            // as ArgumentOutOfRangeException.
            this.HandleCOMMIFReturnValue(this.NL_ExternalLogin_int(hNOAHlink));
        }

        public override void NL_ExternalLogout(byte hNOAHlink)
        {
            this.HandleCOMMIFReturnValue(this.NL_ExternalLogout_int(hNOAHlink));
        }

        public override void NL_SetFirmwareImage(string image)
        {
            this.HandleCOMMIFReturnValue(this.NL_SetFirmwareImage_int(image));
        }

        // DLL info

        public override void GetDLLVersion(
            out int majorversion,
            out int minorversion,
            out int patchversion)
        {
            this.HandleCOMMIFReturnValue(
                this.GetDLLVersion_int(
                    out majorversion,
                    out minorversion,
                    out patchversion));
        }

        public override string GetDLLVersionString()
        {
            // The primitive writes the version text into a builder with a capacity of 100.
            StringBuilder msg = new StringBuilder(100);
            this.HandleCOMMIFReturnValue(this.GetDLLVersionString_int(msg));
            return msg.ToString();
        }

        // more functions
        public override void Sleep(int delayInMs)
        {
            // A real wait that blocks the calling thread for delayInMs milliseconds.
            Thread.Sleep(delayInMs);
        }

    }
}
