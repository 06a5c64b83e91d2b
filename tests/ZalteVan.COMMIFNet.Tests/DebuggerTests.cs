/*
 * Tests the GuideDebugger mode, where COMMIFDebugger drives a simulator core rather than a
 * programming box. The constructor switches a COMMIFHelper to that mode and sets the firmware file
 * and the EEPROM_16K model; Dispose closes the debugger only when a core exists, then the base
 * Dispose goes back to COMMIF mode.
 */
using System;
using System.IO;
using Xunit;
using ZalteVan.COMMIFNet;

namespace ZalteVan.COMMIFNet.Tests
{
    public class DebuggerTests : StandInTest
    {
        private COMMIFDebugger debugger;

        public DebuggerTests()
        {
            debugger = (COMMIFDebugger)new COMMIFHelper().ChangeMode(Mode.GuideDebugger);
            // The firmware path is relative to the folder that holds the driver DLL.
            debugger.Application = Path.Combine(Path.GetDirectoryName(StandInDriverPath), "../DebuggerCore/Firmware.hex");
            debugger.EEPROMModel = "EEPROM_16K";
        }

        public override void Dispose()
        {
            // The guard is needed because one test sets DebuggerCore to null.
            if (debugger.DebuggerCore != null)
            {
                debugger.Close();
            }
            base.Dispose();
        }

        [Fact]
        public void GetEEPROMModelsListsTheSimulatorsModels()
        {
            Assert.Equal(new[] { "EEPROM_8K", "EEPROM_16K", "EEPROM_64K" }, new COMMIFHelper().GetEEPROMModels());
        }

        [Theory]
        [InlineData(CommProtocol.SDA)]
        [InlineData(CommProtocol.I2C)]
        public void CommifAdapterRunsOnTheSimulator(CommProtocol protocol)
        {
            CommifAdapter adapter = new CommifAdapter();
            adapter.Protocol = protocol;
            adapter.CommifInstance.SelectProgrammer(ProgrammerType.HiPro);
            // The adapter is built after the mode switch, so it runs on the debugger; a second
            // open in a row must not throw.
            adapter.OpenProgrammerWithDefaults();
            adapter.OpenProgrammerWithDefaults();
            Assert.Equal((int)KnownChipIds.Paragon, adapter.WhichChip().ChipId);

            byte[] data = { 0x0F, 0x1E, 0x2D };
            adapter.WriteFirmwareCommand(0x0456, data, 24, false, 0);
            Assert.Equal(data, adapter.ReadFirmwareCommand(0x0456, 24, false));
        }

        [Fact]
        public void OpenAndTransfersNeedTheirSteps()
        {
            // With no core, Open throws InvalidOperationException; a selected but unopened
            // programmer makes transfers throw the same type; a missing firmware file makes Open
            // throw DeviceException.
            debugger.DebuggerCore = null;
            Assert.Throws<InvalidOperationException>(() => debugger.Open());

            debugger.SelectProgrammer(ProgrammerType.HiPro);
            Assert.Throws<InvalidOperationException>(() => debugger.ReadSDA(EarType.Left, new byte[3], 24, 24));
            debugger.Application = "missing.hex";
            Assert.Throws<DeviceException>(() => debugger.Open());
        }

        [Fact]
        public void SleepRunsTheSimulatorAt2048ClocksAMillisecond()
        {
            debugger.SelectProgrammer(ProgrammerType.HiPro);
            debugger.Open();
            // Reads the core's Clock property by reflection on its runtime type.
            Func<ulong> clock = () => (ulong)debugger.DebuggerCore.GetType().GetProperty("Clock").GetValue(debugger.DebuggerCore, null);
            ulong before = clock();
            debugger.Sleep(5);
            // 5 ms at 2048 clocks a millisecond is 10240 clocks.
            Assert.Equal(before + 5 * 2048, clock());
        }

        [Fact]
        public void ChangeModeGivesEachModeItsOwnBackEnd()
        {
            COMMIFHelper helper = new COMMIFHelper();
            COMMIF native = helper.ChangeMode(Mode.COMMIF);
            Assert.IsNotType<COMMIFDebugger>(native);
            Assert.Same(native, helper.CurrentInstance);
            // Switching back returns the same debugger object the constructor got, so each mode
            // keeps one instance.
            Assert.Same(debugger, helper.ChangeMode(Mode.GuideDebugger));
        }
    }
}
