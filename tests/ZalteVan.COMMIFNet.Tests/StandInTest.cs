/*
 * Shared base of the tests that run on the driver found under stubs/build. xUnit builds and
 * disposes a new instance for each test, so the constructor clears the chip-answer environment
 * variables and selects Mode.COMMIF before every test, and Dispose switches back and closes that
 * mode's driver after it.
 */
using System;
using System.IO;
using ZalteVan.COMMIFNet;

namespace ZalteVan.COMMIFNet.Tests
{
    /// <summary>
    /// Base of the tests that run on the stand-ins: each starts in Mode.COMMIF with the stand-in
    /// box's default chips (0x44 left, 0x40 right).
    /// </summary>
    public abstract class StandInTest : IDisposable
    {
        protected StandInTest()
        {
            foreach (string name in new[] { "COMMIF_STUB_LEFT_ID", "COMMIF_STUB_RIGHT_ID", "COMMIF_STUB_LEFT_I2C_ONLY" })
            {
                // Setting a variable to null removes it from the process environment.
                Environment.SetEnvironmentVariable(name, null);
            }
            COMMIF.ChangeMode(Mode.COMMIF);
        }

        public virtual void Dispose()
        {
            // Only the COMMIF-mode driver is closed here; a test that used another mode closes
            // that itself.
            COMMIF.ChangeMode(Mode.COMMIF).Close();
        }

        protected static string StandInDriverPath
        {
            get
            {
                // Walks up from the test binary's folder through each parent until
                // stubs/build/COMMIF.Dll is found.
                for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    string path = Path.Combine(dir.FullName, "stubs/build/COMMIF.Dll");
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
                throw new FileNotFoundException("Run the tests through stubs/run.");
            }
        }

        /// <summary>
        /// Sets protocol and CRC, selects HiPro, then opens; WhichChip is not called, so an
        /// Autodetect protocol stays unsettled.
        /// </summary>
        protected static CommifAdapter OpenAdapter(CommProtocol protocol, bool crc)
        {
            CommifAdapter adapter = new CommifAdapter();
            adapter.Protocol = protocol;
            adapter.EnableCRC = crc;
            adapter.CommifInstance.SelectProgrammer(ProgrammerType.HiPro);
            adapter.OpenProgrammerWithDefaults();
            return adapter;
        }
    }
}
