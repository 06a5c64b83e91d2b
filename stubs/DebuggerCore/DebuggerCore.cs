// STAND-IN for the Guide Debugger core (ZalteVan.Debugger.Core.dll), the simulator that
// COMMIFDebugger drives by reflection. It is not the product: it has only the members that
// COMMIFDebugger binds, and its bus traffic goes to the left-ear chip of the COMMIF.Dll stand-in.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalteVan.Debugger
{
    public enum EEPROMModel
    {
        EEPROM_8K,
        EEPROM_16K,
        EEPROM_64K
    }

    public static class ErrorReport
    {
        internal static Exception Pending;

        /// <summary>
        /// Throws the simulator's pending error, if any, and clears it.
        /// </summary>
        public static void RaiseExceptionOnError()
        {
            Exception error = Pending;
            Pending = null;
            if (error != null)
            {
                throw error;
            }
        }
    }

    public class DebuggerCore
    {
        /// <summary>
        /// One byte at 16 kHz, at 2048 clocks a millisecond.
        /// </summary>
        private const ulong ClocksPerByte = 1024;

        private string program;
        private bool started;
        private bool ran;
        private ulong busyClocks;

        public static DebuggerCore CreateSimulator()
        {
            return new DebuggerCore();
        }

        public EEPROMModel EEPROMModel { get; set; }
        public bool LoadEncryptedFirmware { get; set; }
        public ulong Clock { get; private set; }

        /// <summary>
        /// DebugStatus values: Idle (0), and Completed (1) once a started session has run.
        /// </summary>
        public int Status
        {
            get { return started && ran ? 1 : 0; }
        }

        public bool CommPortBusy
        {
            get { return busyClocks > 0; }
        }

        public void SetProgram(string fileName)
        {
            program = fileName;
            if (!File.Exists(fileName))
            {
                ErrorReport.Pending = new FileNotFoundException("The firmware file was not found.", fileName);
            }
        }

        public void StartDebugSession()
        {
            chip_reset();
            started = true;
            ran = false;
        }

        public void EndDebugSession()
        {
            started = false;
        }

        public void RunIgnoreEvents(UInt64 clocks)
        {
            Clock += clocks;
            busyClocks -= Math.Min(busyClocks, clocks);
            ran = started;
        }

        public byte[] ReadSDA(byte[] outdata, int totallen)
        {
            byte[] indata = new byte[(totallen + 7) / 8];
            Transfer(chip_sda(0, outdata, indata, totallen), indata.Length);
            return indata;
        }

        public byte[] WriteSDA(byte[] outdata, int totallen)
        {
            return ReadSDA(outdata, totallen);
        }

        public byte[] ReadI2C(byte address, int nbytes)
        {
            byte[] indata = new byte[nbytes];
            Transfer(chip_i2c_read(0, indata, nbytes), nbytes);
            return indata;
        }

        public void WriteI2C(byte address, byte[] data, int nbytes)
        {
            Transfer(chip_i2c_write(0, data, nbytes), nbytes);
        }

        /// <summary>
        /// Keeps the comm port busy for the transfer's length; RunIgnoreEvents counts it down.
        /// </summary>
        private void Transfer(int status, int bytes)
        {
            if (status != 0)
            {
                ErrorReport.Pending = new IOException("No device answered on the bus (status " + status + ").");
            }
            busyClocks += (ulong)bytes * ClocksPerByte;
        }

        [DllImport("COMMIF.Dll")]
        private static extern int chip_reset();
        [DllImport("COMMIF.Dll")]
        private static extern int chip_sda(int ear, byte[] outdata, byte[] indata, int totallen);
        [DllImport("COMMIF.Dll")]
        private static extern int chip_i2c_write(int ear, byte[] outdata, int nbytes);
        [DllImport("COMMIF.Dll")]
        private static extern int chip_i2c_read(int ear, byte[] indata, int nbytes);
    }
}
