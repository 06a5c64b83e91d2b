/*
 * Implements the COMMIF interface on top of a firmware simulator found at run time.
 * SelectProgrammer loads the debugger assembly from the bin folder under the GUIDEROOT environment
 * variable, creates or reuses a simulator object, and caches reflection handles to its members.
 * Open then configures that simulator with the EEPROM model, encryption flag and application,
 * starts a debug session and runs the startup delay before any I/O is allowed. Each SDA or I2C
 * call invokes the matching simulator method, checks the simulator's error report, then keeps
 * running simulated clocks until the comm port is no longer busy. Calls go SelectProgrammer, Open,
 * I/O, then Close, and the isOpen flag and DebuggerCore enforce that order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

namespace ZalteVan.COMMIFNet
{
    [Guid("37782339-655E-4c16-BAEF-1EE56B1B224F"), ClassInterface(ClassInterfaceType.None), ComVisible(true)]
    public class COMMIFDebugger : COMMIF, ICOMMIFDebugger
    {
        /// <summary>
        /// Read once by the static constructor. It is null when GUIDEROOT is unset, and then
        /// GetEEPROMModels returns null and SelectProgrammer fails with an InstallationException.
        /// </summary>
        internal static string guideRoot;
        static COMMIFDebugger()
        {
            guideRoot = Environment.GetEnvironmentVariable("GUIDEROOT");
        }

        /// <summary>
        /// Number of simulated clocks run on each pass of WaitUntilReady while the comm port
        /// reports busy.
        /// </summary>
        private const UInt64 RUN_INTERVAL = 10000;

        /// <summary>
        /// The reflection handles below are filled by SelectProgrammer and invoked against
        /// DebuggerCore, so none of them can be used before SelectProgrammer has succeeded.
        /// </summary>
        private Type dbgCoreType;
        private PropertyInfo eepromModel;
        private PropertyInfo loadEncFw;
        private MethodInfo setProgram;
        private MethodInfo startDebugSession;
        private MethodInfo endDebugSession;
        private MethodInfo run;
        private PropertyInfo status;
        private MethodInfo readSDA;
        private MethodInfo writeSDA;
        private MethodInfo readI2C;
        private MethodInfo writeI2C;
        private PropertyInfo commPortBusy;

        /// <summary>
        /// Enum type used to parse EEPROMModel strings, and the static error-report method checked
        /// after each simulator call.
        /// </summary>
        private Type eepromEnum;
        private Type errorReportType;
        private MethodInfo raiseExceptionOnError;

        /// <summary>
        /// True only between a successful Open and the next Close, SelectProgrammer or Open. Each
        /// I/O member checks it before touching the simulator.
        /// </summary>
        private bool isOpen;

        /// <summary>
        /// I2C device address passed to the simulator's ReadI2C and WriteI2C. It stays at this
        /// default until SetI2CDevAddr is called.
        /// </summary>
        private byte address = 0x2a;

        internal COMMIFDebugger()
        {
            DebuggerCore = null;
            LoadEncryptedFirmware = false;
            isOpen = false;
        }

        /// <summary>
        /// Application, EEPROMModel, StartupDelayInMs and LoadEncryptedFirmware are read only by
        /// Open, so changing them takes effect at the next Open.
        /// </summary>
        public string Application { get; set; }
        public string EEPROMModel { get; set; }
        public double StartupDelayInMs { get; set; }
        public bool LoadEncryptedFirmware { get; set; }

        /// <summary>
        /// Returns the names of the simulator's EEPROM model enum. It returns null when GUIDEROOT
        /// is unset or when any load step fails, because every exception is caught.
        /// </summary>
        public static string[] GetEEPROMModels()
        {
            try
            {
                if (COMMIFDebugger.guideRoot != null)
                {
                    // first, we used to path to ZalteVan.Debugger.Core.dll to get the enum
                    string debuggerCorePath = Path.Combine(guideRoot, @"bin\ZalteVan.Debugger.Core.dll");
                    Assembly debuggerAssy = Assembly.LoadFrom(debuggerCorePath);
                    Type eepromEnum = debuggerAssy.GetType("ZalteVan.Debugger.EEPROMModel");
                    // in newer builds, the enum is in ZalteVan.RegmapDB
                    if (eepromEnum == null)
                    {
                        // Fallback when the debugger assembly does not define the enum. If neither
                        // assembly has it, Enum.GetNames throws on the null type and the catch
                        // returns null.
                        string regdbPath = Path.Combine(guideRoot, @"bin\ZalteVan.RegmapDB.dll");
                        Assembly regdbAssy = Assembly.LoadFrom(regdbPath);
                        eepromEnum = regdbAssy.GetType("ZalteVan.RegmapDB.EEPROMModel");
                    }

                    return Enum.GetNames(eepromEnum);
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The programmer type does not change where I/O goes; it only selects the values reported
        /// by the capability properties below.
        /// </summary>
        public override bool IsProgrammerSupported(ProgrammerType programmer)
        {
            return true;
        }

        /// <summary>
        /// Simulator instance created by SelectProgrammer. A non-null value is reused there, and
        /// Close sets it to null so the next SelectProgrammer creates a new one.
        /// </summary>
        public object DebuggerCore { get; set; }

        public override void SelectProgrammer(ProgrammerType programmer)
        {
            try
            {
                // Closing first ends the running debug session and drops DebuggerCore, so a fresh
                // simulator is created below.
                if (isOpen)
                {
                    Close();
                }
                isOpen = false;

                // load the assembly
                string debuggerCorePath = Path.Combine(guideRoot, @"bin\ZalteVan.Debugger.Core.dll");
                Assembly debuggerAssy = Assembly.LoadFrom(debuggerCorePath);
                string debuggerCoreName = "ZalteVan.Debugger.DebuggerCore";
                dbgCoreType = debuggerAssy.GetType(debuggerCoreName);
                // CreateSimulator is looked up as a parameterless method and invoked with a null
                // target, so it is called as a static factory.
                MethodInfo createSimulatorMethod = dbgCoreType.GetMethod("CreateSimulator", Type.EmptyTypes);

                // create a simulator... we support only one at a time
                if (DebuggerCore == null)
                {
                    DebuggerCore = createSimulatorMethod.Invoke(null, null);
                }

                // verify all the methods we will need exist...

                // setters
                this.eepromModel = dbgCoreType.GetProperty("EEPROMModel");

                this.loadEncFw = dbgCoreType.GetProperty("LoadEncryptedFirmware");

                // Giving the parameter types picks the SetProgram overload that takes a string,
                // and below the RunIgnoreEvents overload that takes a UInt64.
                this.setProgram = dbgCoreType.GetMethod("SetProgram", new Type[] { typeof(string) });

                // methods
                this.startDebugSession = dbgCoreType.GetMethod("StartDebugSession");

                this.endDebugSession = dbgCoreType.GetMethod("EndDebugSession");

                this.run = dbgCoreType.GetMethod("RunIgnoreEvents", new Type[] { typeof(UInt64) });

                // getters
                this.status = dbgCoreType.GetProperty("Status");

                // i/o operations
                this.readSDA = dbgCoreType.GetMethod("ReadSDA");

                this.writeSDA = dbgCoreType.GetMethod("WriteSDA");

                this.readI2C = dbgCoreType.GetMethod("ReadI2C");

                this.writeI2C = dbgCoreType.GetMethod("WriteI2C");

                // busy property
                this.commPortBusy = dbgCoreType.GetProperty("CommPortBusy");

                // need to get the enum type for EEPROMModel
                this.eepromEnum = debuggerAssy.GetType("ZalteVan.Debugger.EEPROMModel");
                // Same fallback as in GetEEPROMModels: newer layouts keep the enum in the RegmapDB
                // assembly.
                if (eepromEnum == null)
                {
                    // in newer builds, the enum is in ZalteVan.RegmapDB
                    string regmapDBPath = Path.Combine(guideRoot, @"bin\ZalteVan.RegmapDB.dll");
                    Assembly regmapdbAssy = Assembly.LoadFrom(regmapDBPath);
                    eepromEnum = regmapdbAssy.GetType("ZalteVan.RegmapDB.EEPROMModel");
                }

                // need to get the class and method that can raise exceptions
                this.errorReportType = debuggerAssy.GetType("ZalteVan.Debugger.ErrorReport");
                // Looked up on the ErrorReport type rather than on the simulator, and later
                // invoked with no target.
                this.raiseExceptionOnError = errorReportType.GetMethod("RaiseExceptionOnError");

                // The base call runs only after every step above succeeded.
                base.SelectProgrammer(programmer);
            }
            catch (Exception ex)
            {
                // Any failure, including a missing GUIDEROOT or assembly, is reported as an
                // InstallationException wrapping the original exception.
                throw new InstallationException(ex);
            }
        }

        private void SetEEPROMModel(string eeModel)
        {
            // Enum.Parse is case-sensitive and throws for a null or unknown model name. That
            // exception reaches the caller of Open unwrapped, because no error-report check
            // follows.
            this.eepromModel.SetValue(this.DebuggerCore, Enum.Parse(this.eepromEnum, eeModel), null);
        }

        private void SetLoadEncFw(bool encrypt)
        {
            this.loadEncFw.SetValue(this.DebuggerCore, encrypt, null);
        }

        /// <summary>
        /// Each of these wrappers invokes its simulator method and then checks the error report, so
        /// a simulator failure surfaces as a DeviceException right after the call that caused it.
        /// </summary>
        private void SetProgram(string fileName)
        {
            this.setProgram.Invoke(this.DebuggerCore, new object[] { fileName });
            this.RaiseExceptionOnError();
        }

        private void StartDebugSession()
        {
            this.startDebugSession.Invoke(this.DebuggerCore, null);
            this.RaiseExceptionOnError();
        }

        private void EndDebugSession()
        {
            this.endDebugSession.Invoke(this.DebuggerCore, null);
            this.RaiseExceptionOnError();
        }

        /// <summary>
        /// Advances the simulator by runlength clocks. Open, Sleep and WaitUntilReady all drive the
        /// simulation through this method.
        /// </summary>
        public void Run(UInt64 runlength)
        {
            this.run.Invoke(this.DebuggerCore, new object[] { runlength });
            this.RaiseExceptionOnError();
        }

        public override void Sleep(int delayInMs)
        {
            // This is a simulated delay, not a wall-clock wait. At 2048 clocks per millisecond, 10
            // ms runs 20480 clocks. The cast to ulong happens before the multiply, so large delays
            // do not overflow int.
            this.Run((ulong)delayInMs * 2048);
        }

        public DebugStatus Status
        {
            get
            {
                // Open treats any value other than Completed after the startup run as a failed
                // firmware start.
                return (DebugStatus)this.status.GetValue(this.DebuggerCore, null);
            }
        }

        private void WaitUntilReady()
        {
            // The busy flag is re-read after each run of RUN_INTERVAL clocks. The loop has no pass
            // limit, so it ends only when the simulator reports not busy or an error is raised.
            while (this.CommPortBusy)
            {
                this.Run(RUN_INTERVAL);
                this.RaiseExceptionOnError();
            }
        }

        public override int TopSpeedInHz
        {
            get
            {
                // Speeds follow the programmer selected through the base class. Unknown types get
                // 16000 Hz, the same as HiPro.
                switch (this.currentProgrammer)
                {
                    case ProgrammerType.HiPro:
                        return 16000;
                    case ProgrammerType.Microcard:
                        return 16000;
                    case ProgrammerType.NOAHlink:
                        return 64000;
                    case ProgrammerType.GenUSB:
                        return 256000;
                    default:
                        return 16000;
                }
            }
        }

        public override int MaxDataLength 
        {
            get
            {
                switch (this.currentProgrammer)
                {
                    case ProgrammerType.Microcard:
                        return 69;
                    case ProgrammerType.GenUSB:
                        // GU_GetDSPProgrammerVersion is fixed at 3 in this class, so GenUSB
                        // reports 261 here.
                        int v = this.GU_GetDSPProgrammerVersion;
                        if (v > 1)
                        {
                            return 261;
                        }
                        else
                        {
                            return 69;
                        }
                    default:
                        return 261;
                }
            }
        }
        
        public override bool IsSDASupported
        {
            get
            {
                return true;
            }
        }
        
        public override bool IsI2CSupported
        {
            get
            {
                switch (this.currentProgrammer)
                {
                    case ProgrammerType.HiPro:
                        return true;
                    case ProgrammerType.GenUSB:
                        // With the fixed version 3, GenUSB passes the v > 2 test and reports I2C
                        // support. HiPro also reports support, and every other programmer does
                        // not.
                        int v = this.GU_GetDSPProgrammerVersion;
                        if (v > 2)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    default:
                        return false;
                }
            }
        }
        
        public override bool IsI2CFastSpeedSupported
        {
            get
            {
                // Only GenUSB can report fast I2C. The default case breaks out to the false at the
                // end.
                switch (this.currentProgrammer)
                {
                    default:
                        break;
                    case ProgrammerType.GenUSB:
                        int v = this.GU_GetDSPProgrammerVersion;
                        if (v > 2)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                }
                return false;
            }
        }
        
        public override bool AreBothI2CPullUpResistorsNeeded
        {
            get
            {
                switch (this.currentProgrammer)
                {
                    case ProgrammerType.HiPro:
                        return true;
                    default:
                        return false;
                }
            }
        }
        
        public override int I2CFastModeClockDividerSetting
        {
            get
            {
                // NOAHlink 400k only supported at pre-divider = 1
                switch (this.currentProgrammer)
                {
                    case ProgrammerType.NOAHlink:
                        return 1;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Only outdata and totallen are passed to the simulator; preamblelen is used just for
        /// tracing. The returned array comes from the simulator, not from a buffer allocated here.
        /// </summary>
        public override byte[] ReadSDA(EarType ear, byte[] outdata, int preamblelen, int totallen)
        {
            if (isOpen)
            {
                byte[] indata = (byte[])this.readSDA.Invoke(this.DebuggerCore, new object[] { outdata, totallen });
                this.RaiseExceptionOnError();

                // Waiting after the error check lets the simulator finish the transfer before the
                // data is traced and returned.
                this.WaitUntilReady();

                TraceSDA("ReadSDA", ear, outdata, indata, preamblelen, totallen);

                return indata;
            }
            else
            {
                throw new InvalidOperationException("Open must be called before ReadSDA.");
            }
        }

        /// <summary>
        /// Interface form for VB callers: it takes the buffer by ref as the interface declares and
        /// passes it unchanged to ReadSDA.
        /// </summary>
        byte[] ICOMMIFDebugger.ReadSDA_VB(EarType ear, ref byte[] outdata, int preamblelen, int totallen)
        {
            return ReadSDA(ear, outdata, preamblelen, totallen);
        }

        public override byte[] WriteSDA(EarType ear, byte[] outdata, int preamblelen, int totallen)
        {
            if (isOpen)
            {
                // A write also returns whatever array the simulator hands back for the transfer.
                byte[] indata = (byte[])this.writeSDA.Invoke(this.DebuggerCore, new object[] { outdata, totallen });
                this.RaiseExceptionOnError();

                this.WaitUntilReady();

                TraceSDA("WriteSDA", ear, outdata, indata, preamblelen, totallen);

                return indata;
            }
            else
            {
                throw new InvalidOperationException("Open must be called before WriteSDA.");
            }
        }

        byte[] ICOMMIFDebugger.WriteSDA_VB(EarType ear, ref byte[] outdata, int preamblelen, int totallen)
        {
            return WriteSDA(ear, outdata, preamblelen, totallen);
        }

        /// <summary>
        /// The address is only stored here and goes out with the next ReadI2C or WriteI2C.
        /// </summary>
        public override void SetI2CDevAddr(byte address)
        {
            this.address = address;
        }

        /// <summary>
        /// Slow mode and the I2C timeout have no effect on the simulator and are accepted without
        /// error.
        /// </summary>
        public override void SetI2CSlowMode(bool enabled)
        {
        }

        public override void SetI2CTimeout(int timeoutInMs)
        {
        }

        public override byte[] ReadI2C(EarType ear, int nbytes)
        {
            if (isOpen)
            {
                // The stored device address is sent with each read, and nbytes sets how many bytes
                // are requested.
                byte[] indata = (byte[])this.readI2C.Invoke(this.DebuggerCore, new object[] { this.address, nbytes });
                this.RaiseExceptionOnError();

                this.WaitUntilReady();

                TraceI2C("ReadI2C", ear, indata, nbytes);

                return indata;
            }
            else
            {
                throw new InvalidOperationException("Open must be called before ReadI2C.");
            }
        }

        public override void WriteI2C(EarType ear, byte[] outdata, int nbytes)
        {
            if (isOpen)
            {
                // Any value returned by the simulator's WriteI2C is discarded; only the error
                // check and the busy wait follow.
                this.writeI2C.Invoke(this.DebuggerCore, new object[] { this.address, outdata, nbytes });
                this.RaiseExceptionOnError();

                this.WaitUntilReady();

                TraceI2C("WriteI2C", ear, outdata, nbytes);
            }
            else
            {
                throw new InvalidOperationException("Open must be called before WriteI2C.");
            }
        }

        void ICOMMIFDebugger.WriteI2C_VB(EarType ear, ref byte[] outdata, int nbytes)
        {
            WriteI2C(ear, outdata, nbytes);
        }

        /// <summary>
        /// Throws unless the object is open, which limits WaitUntilReady to the open-only I/O
        /// paths.
        /// </summary>
        public bool CommPortBusy
        {
            get
            {
                if (isOpen)
                {
                    return (bool)this.commPortBusy.GetValue(this.DebuggerCore, null);
                }
                else
                {
                    throw new InvalidOperationException("Open must be called before CommPortBusy.");
                }
            }
        }

        /// <summary>
        /// Invokes the static error-report method with no target and no arguments. Whatever it
        /// throws, including the reflection wrapper around a simulator error, is rethrown as a
        /// DeviceException.
        /// </summary>
        private void RaiseExceptionOnError()
        {
            try
            {
                this.raiseExceptionOnError.Invoke(null, null);
            }
            catch (Exception ex)
            {
                throw new DeviceException(ex);
            }
        }

        public override void Open()
        {
            // DebuggerCore is set only by SelectProgrammer, so SelectProgrammer must come before
            // Open.
            if (this.DebuggerCore != null)
            {
                if (isOpen)
                {
                    // Ends the session but keeps DebuggerCore, which Close would null.
                    EndDebugSession();
                }
                // Cleared before configuring, so that a failure in any step below leaves the
                // object closed.
                isOpen = false;

                // Configuration must be in place before StartDebugSession. The program is set
                // last, after the EEPROM model and the encryption flag.
                SetEEPROMModel(EEPROMModel);
                SetLoadEncFw(LoadEncryptedFirmware);
                SetProgram(Application);

                StartDebugSession();
                // The cast truncates any fractional clock. For example, 1.5 ms gives 3072 clocks.
                Run((UInt64)(StartupDelayInMs * 2048)); // convert ms to clocks
                if (this.Status != DebugStatus.Completed)
                {
                    throw new DeviceException("The firmware application failed to initialize.");
                }

                // Set only after the startup run completed, which unlocks the I/O members.
                isOpen = true;
            }
            else
            {
                throw new InvalidOperationException("SelectProgrammer must be called before Open.");
            }
        }

        /// <summary>
        /// The simulator needs no side selection or connection check.
        /// </summary>
        public override void SetSideAndCheckConnection(EarType ear)
        {
        }

        public override double TimingSDA(EarType ear)
        {
            if (isOpen)
            {
                // A 24-bit read with a 3-byte command serves as the probe. Its result is
                // discarded, and the reported timing is always 0.
                this.ReadSDA(ear, new byte[3], 24, 24);

                return 0;
            }
            else
            {
                throw new InvalidOperationException("Open must be called before TimingSDA.");
            }
        }

        internal override ChipType WhichChipType(EarType ear)
        {
            // Reads 24 bits and classifies the chip by the first two bytes. A first byte of 0xd2
            // selects the table below, keyed on the second byte; for example, 0xd2 0x22 gives
            // GC5050. Anything else is UnknownChip. ReadSDA throws if the object is not open.
            byte[] val = this.ReadSDA(ear, new byte[3], 24, 24);

            if (val[0] == 0xd2)
            {
                switch (val[1])
                {
                    case 0x02:
                        return ChipType.GB3212;
                    case 0x22:
                        return ChipType.GC5050;
                    case 0x82:
                        return ChipType.GC5020;
                    case 0x42:
                        return ChipType.GC5055;
                    case 0x43:
                        return ChipType.GC5005;
                    default:
                        return ChipType.UnknownChip;
                }
            }
            else
            {
                return ChipType.UnknownChip;
            }
        }

        public override void Close()
        {
            // Ends the session even when Open never succeeded, then drops the simulator so the
            // next SelectProgrammer builds a new one.
            this.EndDebugSession();

            DebuggerCore = null;
            isOpen = false;
        }

        // HiPro-specific functions

        public override void HIPRO_SetPin5Voltage(short voltage)
        {
        }

        // Gen2USB-specific functions

        public override int GU_GetNumberOfProgrammers
        {
            get
            {
                // The GenUSB members report a single programmer with serial number 0, and
                // selecting a programmer has no effect.
                return 1;
            }
        }

        public override void GU_SelectProgrammer(int prog)
        {
        }

        public override int GU_GetSerialNumber
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// This fixed value makes MaxDataLength, IsI2CSupported and IsI2CFastSpeedSupported report
        /// their largest capabilities for GenUSB.
        /// </summary>
        public override int GU_GetDSPProgrammerVersion
        {
            get
            {
                // simulate latest build
                return 3;
            }
        }

        // NOAHlink-specific functions

        public override void NL_ExternalLogin(byte hNOAHlink)
        {
        }

        /// <summary>
        /// The NOAHlink login, logout and firmware image calls do nothing for the simulator.
        /// </summary>
        public override void NL_ExternalLogout(byte hNOAHlink)
        {
        }

        public override void NL_SetFirmwareImage(string image)
        {
        }

        // DLL info

        public override void GetDLLVersion(out int majorversion, out int minorversion, out int patchversion)
        {
            // setup a corresponding version number...
            majorversion = 1;
            minorversion = 0;
            patchversion = 0;
        }

        public override string GetDLLVersionString()
        {
            return "(Guide Debugger)";
        }
    }
}
