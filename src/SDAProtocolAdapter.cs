/*
 * Builds SDA frames from a 3-byte preamble and a data area padded to one of four fixed sizes, with
 * two CRC bytes added when CRC is enabled. Each transfer's incoming preamble goes through
 * CheckSDAIncomingPreambleAndCRC, which throws if the device identity has changed or the device
 * reports a CRC failure. A firmware read sends the command as its own transfer and then fetches
 * the data with a preamble-only hardware read. Hardware writes reuse the firmware write path and
 * then set IgnoreNextCRCFailure, so the next preamble check tolerates one reported failure.
 */
using System;

namespace ZalteVan.COMMIFNet
{
	internal class SDAProtocolAdapter : ProtocolAdapter
	{
		public SDAProtocolAdapter(CommAdapter comm) : base(comm)
		{
		}
		
		public override byte[] ReadHardwareCommand(int command, int dataLengthInBits)
		{
			// This override skips incoming CRC checking. ReadFirmwareCommand calls the overload
			// below with false instead.
			return ReadHardwareCommand(command, dataLengthInBits, true);
		}
		
		public byte[] ReadHardwareCommand(int command, int dataLengthInBits, bool skipCrcCheck)
		{
			int dataLengthInBytes = GetLengthInBytes(dataLengthInBits);
			// For example, 16 bits gives 280 total bits, or 296 with CRC. That is 37 bytes, with
			// the CRC written at byte index 35.
			int totalLengthInBits = GetSDATotalLength(dataLengthInBits);
			int actualTotalLengthInBits;
			if( comm.CRCEnabled)
			{
				actualTotalLengthInBits = totalLengthInBits + 16;
			}
			else
			{
				actualTotalLengthInBits = totalLengthInBits;
			}
			int dataByteIndex = totalLengthInBits / 8;
			int actualTotalLengthInBytes = actualTotalLengthInBits / 8;
			
			if (actualTotalLengthInBytes > comm.MaxDataLength) {
				throw new InvalidOperationException("Requested read is longer than the maximum data length.");
			}
			
			byte[] outdata = new byte[actualTotalLengthInBytes];
			
			// Sets the top bit and places the preamble-length code at bit 5. Only the low four
			// bits of the command are encoded, in byte 2.
			outdata[0] = (byte)(0x80 | (int)GetSDAPreambleLength(dataLengthInBits) << 5);
			outdata[1] = 0x00;
			outdata[2] = (byte)((command & 0xF) << 4 | 0xB);
			
			byte[] indata;
			if( comm.CRCEnabled)
			{
				comm.CRCGenerator.AddCRC(outdata, dataByteIndex);
				indata = comm.ReadSDA(outdata, 24, actualTotalLengthInBits);
				if (!skipCrcCheck && ! comm.DisableIncomingCRCChecking) 
				{
					comm.CRCGenerator.CheckCRC(indata, dataByteIndex);
				}
			}
			else
			{
				indata = comm.ReadSDA(outdata, 24, actualTotalLengthInBits);
			}
			comm.NumberOfBytesTransferred += actualTotalLengthInBytes;
			
			CheckSDAIncomingPreambleAndCRC(indata);
			
			byte[] dataout = new byte[dataLengthInBytes];
			// The data starts right after the 3-byte preamble.
			Array.Copy(indata, 3, dataout, 0, dataLengthInBytes);
			
			return dataout;
		}
		
		public override byte[] ReadFirmwareCommand(int command, int dataLengthInBits, bool skipCrcCheck)
		{
			byte[] tempdata;
			
			if (command != 0) {
				byte[] outdata = new byte[5];
				outdata[0] = (byte)(0x10 | command >> 12);
				outdata[1] = (byte)(command >> 4 & 0xFF);
				outdata[2] = (byte)((command & 0xF) << 4 | 0xB);
				
				if( comm.CRCEnabled)
				{
					comm.CRCGenerator.AddCRC(outdata, 3);
					// With CRC, the 5-byte frame goes out as a 40-bit write, and the returned CRC
					// sits at index 3. Without CRC, a 24-bit preamble-only read is done.
					tempdata = comm.WriteSDA(outdata, 24, 40);
					if (! comm.DisableIncomingCRCChecking) 
					{
						comm.CRCGenerator.CheckCRC(tempdata, 3);
					}
				}
				else
				{
					tempdata = comm.ReadSDA(outdata, 24, 24);
				}
				// Counts the bytes sent: the preamble and, with CRC, its CRC.
				comm.NumberOfBytesTransferred += comm.CRCEnabled ? 5 : 3;		
				CheckSDAIncomingPreambleAndCRC(tempdata);
			}
			
			// Command 0 builds a preamble-only frame, and its returned data is CRC-checked unless
			// that checking is disabled.
			return ReadHardwareCommand(0, dataLengthInBits, false);
		}
		
		public override void WriteHardwareCommand(int command, byte[] data, int dataLengthInBits)
		{
			// The data goes out as a single-stage firmware write. TimingSDA then runs, and the
			// flag set next makes the following preamble check ignore a reported CRC failure.
			WriteFirmwareCommand(command, data, dataLengthInBits, false);
			comm.TimingSDA();
			comm.IgnoreNextCRCFailure = true;
		}
		
		public override void WriteFirmwareCommand(int command, byte[] data, int dataLengthInBits, bool multiStage, int delayInMs)
		{
			int dataLengthInBytes = GetLengthInBytes(dataLengthInBits);
			int totalLengthInBits = GetSDATotalLength(dataLengthInBits);
			int actualTotalLengthInBits;
			if( comm.CRCEnabled)
			{
				actualTotalLengthInBits = totalLengthInBits + 16;
			}
			else
			{
				actualTotalLengthInBits = totalLengthInBits;
			}
			int dataByteIndex = totalLengthInBits / 8;
			int actualTotalLengthInBytes = actualTotalLengthInBits / 8;
			
			if (actualTotalLengthInBytes > comm.MaxDataLength) {
				throw new InvalidOperationException("Requested write is longer than the maximum data length.");
			}
			
			// Adds the preamble-length code at bit 17, so byte 0 carries command bits 12 and
			// above, including that code.
			command = command | (int)GetSDAPreambleLength(dataLengthInBits) << 17;
			
			byte[] outdata = new byte[actualTotalLengthInBytes];
			outdata[0] = (byte)(command >> 12);
			outdata[1] = (byte)(command >> 4 & 0xFF);
			outdata[2] = (byte)((command & 0xF) << 4 | 0xB);
			if (dataLengthInBytes > 0) {
				// The data is placed after the preamble. The padding and the CRC area stay zero
				// until AddCRC fills the CRC.
				Array.Copy(data, 0, outdata, 3, dataLengthInBytes);
			}
			
			byte[] indata;
			if( comm.CRCEnabled)
			{
				comm.CRCGenerator.AddCRC(outdata, dataByteIndex);
				indata = comm.WriteSDA(outdata, 24, actualTotalLengthInBits);
				if (! comm.DisableIncomingCRCChecking) 
				{
					comm.CRCGenerator.CheckCRC(indata, dataByteIndex);
				}
			}
			else
			{
				indata = comm.WriteSDA(outdata, 24, actualTotalLengthInBits);
			}
			// The delay runs before the counter update and the preamble check.
			comm.Sleep(delayInMs);
			comm.NumberOfBytesTransferred += actualTotalLengthInBytes;
			
			CheckSDAIncomingPreambleAndCRC(indata);
		}
		
		private PreambleLength GetSDAPreambleLength(int dataLengthInBits)
		{
			// Each tier matches GetSDATotalLength: 24 preamble bits plus 0, 256, 512 or 2048 data
			// bits.
			if (dataLengthInBits == 0) {
				return PreambleLength.LENGTH_0;
			} else if (dataLengthInBits <= 256) {
				return PreambleLength.LENGTH_256;
			} else if (dataLengthInBits <= 512) {
				return PreambleLength.LENGTH_512;
			} else {
				return PreambleLength.LENGTH_2048;
			}
		}
		
		private int GetSDATotalLength(int dataLengthInBits)
		{
			if (dataLengthInBits == 0) {
				return 24;
			} else if (dataLengthInBits <= 256) {
				return 280;
			} else if (dataLengthInBits <= 512) {
				return 536;
			} else {
				return 2072;
			}
		}
		
		private void CheckSDAIncomingPreambleAndCRC(byte[] indata)
		{
			// Treats the device as changed if byte 0 is not 0xD2. It also does so if byte 1
			// differs from CurrentFlippedIDWord while that value is positive.
			if (indata[0] != 0xD2 || indata[1] != comm.CurrentFlippedIDWord && comm.CurrentFlippedIDWord > 0) 
			{
				throw new DeviceException("The connected device has changed.");
			}
			// A failure is reported by bit 0x20 being set while bit 0x80 is clear.
			if ((indata[2] & 0x20) > 0 && (indata[2] & 0x80) == 0 && ! comm.IgnoreNextCRCFailure) 
			{
				throw new DeviceException("The device reported a CRC failure.");
			}
			// Reached only when both checks pass, so IgnoreNextCRCFailure covers exactly one
			// check.
			comm.IgnoreNextCRCFailure = false;
		}
	}
}
