/*
 * Tests the COMMIF driver wrapper directly, without CommifAdapter. It covers programmer limits,
 * opening and identifying the chip, raw SDA transfers and the version queries. It also checks how
 * driver error codes turn into .NET exception types, with the driver's code kept in the inner
 * COMMIFException, and loading a driver from a file path.
 */
using System;
using System.Reflection;
using Xunit;
using ZalteVan.COMMIFNet;

namespace ZalteVan.COMMIFNet.Tests
{
    public class DriverTests : StandInTest
    {
        [Fact]
        public void NativeDriverSelectsOpensIdentifiesAndTransfers()
        {
            COMMIF driver = COMMIF.CurrentInstance;
            // MaxDataLength follows the selected programmer, so it is read after each
            // SelectProgrammer.
            driver.SelectProgrammer(ProgrammerType.Microcard);
            Assert.Equal(69, driver.MaxDataLength);
            driver.SelectProgrammer(ProgrammerType.GenUSB);
            Assert.Equal(261, driver.MaxDataLength);

            driver.Open();
            Assert.Equal(ChipType.GC5050, driver.WhichChip(EarType.Left));
            // Three output bytes with 24 bits of preamble and 24 bits in all give a three-byte
            // reply.
            byte[] reply = driver.ReadSDA(EarType.Left, new byte[3], 24, 24);
            Assert.Equal(new byte[] { 0xD2, 0x22, 0x00 }, reply);

            int major, minor, patch;
            driver.GetDLLVersion(out major, out minor, out patch);
            Assert.Equal(new[] { 1, 0, 0 }, new[] { major, minor, patch });
            Assert.Equal("COMMIF.Dll stand-in 1.0.0", driver.GetDLLVersionString());
        }

        [Fact]
        public void DriverErrorsBecomeTheirExceptionFamilies()
        {
            // A right ear ID of zero makes the connection check on that ear fail with
            // DeviceException.
            Environment.SetEnvironmentVariable("COMMIF_STUB_RIGHT_ID", "0");
            COMMIF driver = COMMIF.CurrentInstance;
            driver.Close();
            // A transfer on a closed driver throws InvalidOperationException, with the driver's
            // code 1011 in the inner exception.
            InvalidOperationException notOpen = Assert.Throws<InvalidOperationException>(() => driver.ReadSDA(EarType.Left, new byte[3], 24, 24));
            Assert.Equal(1011, ((COMMIFException)notOpen.InnerException).ErrorCode);
            // A null firmware image is reported as ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => driver.NL_SetFirmwareImage(null));

            driver.SelectProgrammer(ProgrammerType.Microcard);
            driver.Open();
            Assert.Throws<DeviceException>(() => driver.SetSideAndCheckConnection(EarType.Right));
            // 800 bits is 100 bytes, over the Microcard's 69, so the box refuses; the inner
            // exception keeps both the driver code and the box's own code.
            ProgrammerException tooLong = Assert.Throws<ProgrammerException>(() => driver.ReadSDA(EarType.Left, new byte[100], 24, 800));
            COMMIFException inner = (COMMIFException)tooLong.InnerException;
            Assert.Equal(1000, inner.ErrorCode);
            Assert.Equal(7, inner.ProgrammerErrorCode);
            Assert.Contains("longer than the programming box's buffer", inner.Message);
        }

        [Fact]
        public void LoadCommifDllBindsADriverByItsPath()
        {
            // The loaded driver becomes CurrentInstance at once.
            COMMIF driver = COMMIF.LoadCommifDll(StandInDriverPath);
            Assert.Same(driver, COMMIF.CurrentInstance);
            driver.SelectProgrammer(ProgrammerType.NOAHlink);
            Assert.Equal(64000, driver.TopSpeedInHz);
            driver.Open();
            Assert.Equal(ChipType.GB3212, driver.WhichChip(EarType.Right));
        }

        [Fact]
        public void AnAlternateDllReportsTheBoxsError()
        {
            COMMIF driver = COMMIF.LoadCommifDll(StandInDriverPath);
            driver.SelectProgrammer(ProgrammerType.Microcard);
            driver.Open();
            ProgrammerException tooLong = Assert.Throws<ProgrammerException>(() => driver.ReadSDA(EarType.Left, new byte[100], 24, 800));
            Assert.Equal(7, ((COMMIFException)tooLong.InnerException).ProgrammerErrorCode);
        }

        [Fact]
        public void ChangeModeToAlternateDllWithoutADllKeepsTheMode()
        {
            // Clears the AlternateDll slot of the private static instance array, so no alternate
            // driver is loaded; ChangeMode must then throw NotSupportedException and keep the
            // current instance.
            FieldInfo instances = typeof(COMMIF).GetField("m_COMMIFInstances", BindingFlags.NonPublic | BindingFlags.Static);
            ((COMMIF[])instances.GetValue(null))[(int)Mode.AlternateDll] = null;
            COMMIF before = COMMIF.CurrentInstance;

            Assert.Throws<NotSupportedException>(() => COMMIF.ChangeMode(Mode.AlternateDll));
            Assert.Same(before, COMMIF.CurrentInstance);
        }
    }
}
