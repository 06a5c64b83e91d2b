/*
 * Runs CommifAdapter against the driver in COMMIF mode, after StandInTest has reset the
 * environment and mode. Tests that change a chip's answers set an environment variable before the
 * programmer is opened, and the checks expect the changed answers after that open. Most tests call
 * WhichChip first, so the ID words are set before the commands they check.
 */
using System;
using Xunit;
using ZalteVan.COMMIFNet;

namespace ZalteVan.COMMIFNet.Tests
{
    public class CommifAdapterTests : StandInTest
    {
        [Fact]
        public void WhichChipReadsTheChipOnEachEar()
        {
            CommifAdapter adapter = OpenAdapter(CommProtocol.SDA, false);
            Assert.Equal((int)KnownChipIds.Paragon, adapter.WhichChip().ChipId);
            // Changing the channel needs no reopen; the next WhichChip reads the other ear's chip.
            adapter.CommunicationChannel = (int)EarType.Right;
            Assert.Equal((int)KnownChipIds.Duet, adapter.WhichChip().ChipId);
        }

        [Fact]
        public void WhichChipRejectsAnUnknownId()
        {
            // WhichChip must reject this ID with UnrecognizedDeviceException because it is not a
            // KnownChipIds value.
            Environment.SetEnvironmentVariable("COMMIF_STUB_LEFT_ID", "0x55");
            CommifAdapter adapter = OpenAdapter(CommProtocol.SDA, false);
            Assert.Throws<UnrecognizedDeviceException>(() => adapter.WhichChip());
        }

        [Fact]
        public void AutodetectSettlesOnTheProtocolThatAnswers()
        {
            CommifAdapter adapter = OpenAdapter(CommProtocol.Autodetect, false);
            // SDA answers here, so Autodetect keeps SDA.
            adapter.WhichChip();
            Assert.Equal(CommProtocol.SDA, adapter.Protocol);

            // With the left chip on I2C only, the SDA read throws DeviceException and WhichChip
            // falls back to I2C and keeps it.
            Environment.SetEnvironmentVariable("COMMIF_STUB_LEFT_I2C_ONLY", "1");
            adapter = OpenAdapter(CommProtocol.Autodetect, false);
            Assert.Equal((int)KnownChipIds.Paragon, adapter.WhichChip().ChipId);
            Assert.Equal(CommProtocol.I2C, adapter.Protocol);
        }

        [Theory]
        [InlineData(CommProtocol.SDA, false)]
        [InlineData(CommProtocol.SDA, true)]
        [InlineData(CommProtocol.I2C, false)]
        [InlineData(CommProtocol.I2C, true)]
        public void CommandsAreWrittenAndReadBack(CommProtocol protocol, bool crc)
        {
            // Each protocol is run with CRC off and on; a read of the same command after its write
            // must return the written bytes.
            CommifAdapter adapter = OpenAdapter(protocol, crc);
            adapter.WhichChip();

            byte[] firmware = { 0x12, 0x34, 0x56, 0x78, 0x9A };
            adapter.WriteFirmwareCommand(0x0123, firmware, 40, false, 0);
            byte[] hardware = { 0xC3, 0x5A };
            adapter.WriteHardwareCommand(2, hardware, 16);

            Assert.Equal(firmware, adapter.ReadFirmwareCommand(0x0123, 40, false));
            Assert.Equal(hardware, adapter.ReadHardwareCommand(2, 16));
        }

        [Fact]
        public void ShortI2CWritesCarryTheirCrcInTheFramesLastBytes()
        {
            CommifAdapter adapter = OpenAdapter(CommProtocol.I2C, true);
            adapter.WhichChip();
            // Short payloads, one byte and three bytes, over I2C with CRC must still read back
            // intact.
            adapter.WriteFirmwareCommand(0x0321, new byte[] { 0x42 }, 8, false, 0);
            adapter.WriteHardwareCommand(3, new byte[] { 0x5A, 0xC3, 0x3C }, 24);

            Assert.Equal(new byte[] { 0x42 }, adapter.ReadFirmwareCommand(0x0321, 8, false));
            Assert.Equal(new byte[] { 0x5A, 0xC3, 0x3C }, adapter.ReadHardwareCommand(3, 24));
        }

        [Fact]
        public void AnSDAFirmwareReadCountsTheCrcBytesItSends()
        {
            CommifAdapter adapter = OpenAdapter(CommProtocol.SDA, true);
            // The counter is read before the call, so traffic from opening the programmer is left
            // out of the asserted difference.
            long before = adapter.NumberOfBytesTransferred;
            adapter.ReadFirmwareCommand(0x0123, 32, false);
            Assert.Equal(5 + 37, adapter.NumberOfBytesTransferred - before);
        }

        [Theory]
        [InlineData(CommProtocol.SDA)]
        [InlineData(CommProtocol.I2C)]
        public void AChangedDeviceIsDetected(CommProtocol protocol)
        {
            CommifAdapter adapter = OpenAdapter(protocol, false);
            // Although the switch is named for I2C, the device check is exercised over SDA as
            // well.
            adapter.EnableI2CChecking = true;
            adapter.WhichChip();
            adapter.ReadFirmwareCommand(0x0123, 8, false);

            Environment.SetEnvironmentVariable("COMMIF_STUB_LEFT_ID", "0x40");
            // Reopening after the ID change gives a different chip; the next read must fail with
            // this exact message.
            adapter.OpenProgrammerWithDefaults();
            DeviceException changed = Assert.Throws<DeviceException>(() => adapter.ReadFirmwareCommand(0x0123, 8, false));
            Assert.Equal("The connected device has changed.", changed.Message);
        }
    }
}
