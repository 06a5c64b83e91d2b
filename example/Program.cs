/*
 * Reads the back end, ear, protocol and CRC switch from the command line and applies them to a
 * CommifAdapter before the programmer is opened. It then runs WhichChip ahead of any transfer, so
 * the chip is known and an Autodetect protocol is settled before it is printed.
 */
using System;
using ZalteVan.COMMIFNet;

// Writes a firmware command's data to the chip on one ear and reads it back.
class Program
{
	static int Main(string[] args)
	{
		if (args.Length < 4) {
			Console.Error.WriteLine("usage: Example COMMIF|GuideDebugger|<driver DLL path> Left|Right SDA|I2C|Autodetect on|off [<firmware file> <EEPROM model>]");
			return 2;
		}

		CommifAdapter adapter = new CommifAdapter();
		// GuideDebugger also takes the firmware file and EEPROM model from args[4] and args[5];
		// any first argument other than COMMIF is taken as a driver DLL path.
		if (args[0] == "GuideDebugger") {
			adapter.ChangeMode(Mode.GuideDebugger);
			COMMIFDebugger debugger = (COMMIFDebugger)adapter.CommifInstance;
			debugger.Application = args[4];
			debugger.EEPROMModel = args[5];
		} else if (args[0] != "COMMIF") {
			adapter.LoadCommifDll(args[0]);
		}
		adapter.CommunicationChannel = (int)Enum.Parse(typeof(EarType), args[1]);
		adapter.Protocol = (CommProtocol)Enum.Parse(typeof(CommProtocol), args[2]);
		adapter.EnableCRC = args[3] == "on";

		adapter.CommifInstance.SelectProgrammer(ProgrammerType.HiPro);
		adapter.OpenProgrammerWithDefaults();
		// The finally closes the programmer even when identification or a transfer throws.
		try {
			ChipInfo chip = adapter.WhichChip();
			byte[] data = { 0x12, 0x34, 0x56, 0x78 };
			adapter.WriteFirmwareCommand(0x0123, data, 32, false, 0);
			byte[] read = adapter.ReadFirmwareCommand(0x0123, 32, false);

			Console.WriteLine("Chip ID: 0x{0:X2} over {1}", chip.ChipId, adapter.Protocol);
			Console.WriteLine("Data read: {0}", BitConverter.ToString(read));
			Console.WriteLine("Bytes transferred: {0}", adapter.NumberOfBytesTransferred);
		} finally {
			adapter.CloseProgrammer();
		}
		return 0;
	}
}
