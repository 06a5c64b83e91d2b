/*
 * Builds I2C frames for hardware and firmware commands, sends them through a CommAdapter and adds
 * each frame's byte count to the adapter's transfer counter. With CRC enabled, each frame is
 * padded to the tier size from GetCRCOffset, and two CRC bytes follow that offset. Firmware writes
 * that are not multi-stage, and firmware reads that are checked, end by calling
 * CheckExtControlRegister. That method reads hardware register 1 and throws DeviceException if the
 * device identity has changed or the device reports a CRC failure.
 */
using System;

namespace ZalteVan.COMMIFNet
{
	internal class I2CProtocolAdapter : ProtocolAdapter
	{
		public I2CProtocolAdapter(CommAdapter comm) : base(comm)
		{
		}
		
		public override byte[] ReadHardwareCommand(int command, int dataLengthInBits)
		{
			int dataLengthInBytes = GetLengthInBytes(dataLengthInBits);
			int length;
			
			if( comm.CRCEnabled)
			{
				// The computed length is used only for the size limit. For example, 20 bits is 3
				// bytes, and with CRC, GetCRCOffset(3) + 2 gives 5.
				length = GetCRCOffset(dataLengthInBytes) + 2;
			}
			else
			{
				length = dataLengthInBytes;
			}
			if (length > comm.MaxDataLength) {
				throw new InvalidOperationException("Requested read is longer than the maximum data length.");
			}
			
			byte[] outdata;
			// Command 0 sends nothing and goes straight to the read.
			if (command != 0) {
				outdata = new byte[5];
				// Sets the top bit and places the command from bit 2 upward. For example, command
				// 1 gives 0x84.
				outdata[0] = (byte)(0x80 | command << 2);
				outdata[1] = 0x00;
				outdata[2] = 0x00;
				
				if( comm.CRCEnabled)
				{
					comm.CRCGenerator.AddCRC(outdata, 3);
					comm.WriteI2C(outdata, 5);
					comm.NumberOfBytesTransferred += 5;
				}
				else
				{
					// Without CRC, only the command byte is sent. The two zero bytes are used only
					// as CRC input.
					comm.WriteI2C(new byte[]{outdata[0]}, 1);
					comm.NumberOfBytesTransferred += 1;
				}
			}
			byte[] indata = comm.ReadI2C(dataLengthInBytes);
			comm.NumberOfBytesTransferred += dataLengthInBytes;
			
			return indata;
		}
		
		public override byte[] ReadFirmwareCommand(int command, int dataLengthInBits, bool skipCrcCheck)
		{
			byte[] outdata;
			
			if (command != 0) {
				outdata = new byte[5];
				// Splits the command across three bytes: bits 12 and above go into byte 0 with
				// 0x10, bits 4 to 11 into byte 1, and the low nibble into the top of byte 2. For
				// example, 0x1234 gives 11 23 4B.
				outdata[0] = (byte)(0x10 | command >> 12);
				outdata[1] = (byte)(command >> 4 & 0xFF);
				outdata[2] = (byte)((command & 0xF) << 4 | 0xB);
				
				if( comm.CRCEnabled)
				{
					comm.CRCGenerator.AddCRC(outdata, 3);
					comm.WriteI2C(outdata, 5);
					comm.NumberOfBytesTransferred += 5;
				}
				else
				{
					comm.WriteI2C(outdata, 3);
					comm.NumberOfBytesTransferred += 3;
				}
			}
			
			int dataLengthInBytes = GetLengthInBytes(dataLengthInBits);
			// The total includes the 20-bit header. For example, 16 data bits become 36 bits,
			// which is 5 bytes, and with CRC the read is GetCRCOffset(5) + 2 = 37 bytes.
			int totalLengthInBytes = GetI2CTotalLengthInBytes(dataLengthInBits, false);
			int length;
			if (comm.CRCEnabled) 
			{
				length = GetCRCOffset(totalLengthInBytes) + 2;
			} 
			else 
			{
				length = totalLengthInBytes;
			}
			
			if (length > comm.MaxDataLength) 
			{
				throw new InvalidOperationException("Requested read is longer than the maximum data length.");
			}
			
			byte[] indata = comm.ReadI2C(length);
			if (comm.CRCEnabled && !skipCrcCheck && !comm.DisableIncomingCRCChecking) 
			{
				// The CRC sits at the padded tier offset, not directly after the data.
				comm.CRCGenerator.CheckCRC(indata, GetCRCOffset(totalLengthInBytes));
			}
			
			comm.NumberOfBytesTransferred += length;
			
			BitVector bitvector = new BitVector(indata);
			// When FakePreambleOmitted is set, the data already starts at bit 0. Otherwise, the
			// bits after the 20-bit header are moved down to bit 0.
			if (FakePreambleOmitted) {
				bitvector.Range(0, dataLengthInBits - 1).SetValue(bitvector.Range(0, dataLengthInBits - 1));
			} else {
				bitvector.Range(0, dataLengthInBits - 1).SetValue(bitvector.Range(20, dataLengthInBits + 20 - 1));
			}
			
			indata = bitvector.ToArray(dataLengthInBytes);
			
			// skipCrcCheck also suppresses the register read-back.
			if (comm.EnableI2CChecking && !skipCrcCheck) 
			{
				CheckExtControlRegister();
			}
			
			return indata;
		}
		
		public override void WriteHardwareCommand(int command, byte[] data, int dataLengthInBits)
		{
			int dataLengthInBytes = GetLengthInBytes(dataLengthInBits);
			int length = GetI2CTotalLengthInBytes(dataLengthInBits, true);
			
			// Builds the first byte: the preamble-length code from bit 5 upward and the command
			// from bit 2. For example, 8 data bits give 2 bytes in total, which selects LENGTH_0.
			command = (int)GetI2CPreambleLength(length) << 5 | command << 2;
			if (comm.CRCEnabled) 
			{
				length = GetCRCOffset(length) + 2;
			}
			
			if (length > comm.MaxDataLength) 
			{
				throw new InvalidOperationException("Requested write is longer than the maximum data length.");
			}
			
			BitVector bitvector = new BitVector(length * 8);
			if (dataLengthInBits > 0) 
			{
				bitvector.CopyFrom(data, 0, dataLengthInBytes);
				// The data is copied in at bit 0 and then moved up 8 bits, which frees bits 0 to 7
				// for the command byte written next.
				bitvector.Range(8, dataLengthInBits + 8 - 1).SetValue(bitvector.Range(0, dataLengthInBits - 1));
			}
			bitvector.Range(0, 7).SetValue(command);
			byte[] outdata = bitvector.ToArray();
			
			if (comm.CRCEnabled) 
			{
				// The CRC goes in the frame's last two bytes.
				comm.CRCGenerator.AddCRC(outdata, length - 2);
			}
			
			comm.WriteI2C(outdata, length);
			comm.NumberOfBytesTransferred += length;
		}
		
		public override void WriteFirmwareCommand(int command, byte[] data, int dataLengthInBits, bool multiStage, int delayInMs)
		{
			int dataLengthInBytes = GetLengthInBytes(dataLengthInBits);
			int length = GetI2CTotalLengthInBytes(dataLengthInBits, false);
			// Places the preamble-length code at bit 17 and above, inside the 20-bit header
			// written at bits 0 to 19.
			command = command | (int)GetI2CPreambleLength(length) << 17;
			if(comm.CRCEnabled )
			{
				length = GetCRCOffset(length) + 2;
			}
			if (length > comm.MaxDataLength) {
				throw new InvalidOperationException("Requested write is longer than the maximum data length.");
			}
			
			BitVector bitvector = new BitVector(length * 8);
			if (dataLengthInBits > 0) {
				bitvector.CopyFrom(data, 0, dataLengthInBytes);
				bitvector.Range(20, dataLengthInBits + 20 - 1).SetValue(bitvector.Range(0, dataLengthInBits - 1));
			}
			bitvector.Range(0, 19).SetValue(command);
			byte[] outdata = bitvector.ToArray();
			
			if (comm.CRCEnabled) {
				comm.CRCGenerator.AddCRC(outdata, length - 2);
			}
			
			comm.WriteI2C(outdata, length);
			// The delay runs before the counter update and the register check, so the read-back
			// happens only after it.
			comm.Sleep(delayInMs);
			comm.NumberOfBytesTransferred += length;
			
			// Multi-stage writes skip the check.
			if (comm.EnableI2CChecking && ! multiStage) {
				CheckExtControlRegister();
			}
		}
		
		/// <summary>
		/// Checking is turned off during the read-back so the nested read does not check again. It
		/// is turned back on even when the read throws, so it stays on.
		/// </summary>
		private void CheckExtControlRegister()
		{
			comm.EnableI2CChecking = false;
			byte[] indata;
			try {
				indata = ReadHardwareCommand(1, 20);
			} finally {
				comm.EnableI2CChecking = true;
			}
			// Builds the identifier from the low two bits of byte 0 and the top six bits of byte
			// 1. For example, bytes 02 and A4 give (2<<6) | 41 = 169.
			int newIdentifier = (indata[0] & 3) << 6 | indata[1] >> 2;
			int d2mode = indata[2] >> 5 & 1;
			int reset = indata[2] >> 4 & 1;
			
			// A CurrentIDWord of zero or less turns off the identity comparison.
			if (newIdentifier != comm.CurrentIDWord && comm.CurrentIDWord > 0) 
			{
				throw new DeviceException("The connected device has changed.");
			}
			// A CRC failure counts only when the reset bit is clear and the d2mode bit is set.
			if (reset == 0 && d2mode == 1) 
			{
				throw new DeviceException("The device reported a CRC failure.");
			}
		}
		
		private PreambleLength GetI2CPreambleLength(int totalLengthInBytes)
		{
			// These byte thresholds match the tiers used by GetCRCOffset.
			if (totalLengthInBytes <= 3) {
				return PreambleLength.LENGTH_0;
			} else if (totalLengthInBytes <= 35) {
				return PreambleLength.LENGTH_256;
			} else if (totalLengthInBytes <= 67) {
				return PreambleLength.LENGTH_512;
			} else {
				return PreambleLength.LENGTH_2048;
			}
		}
		
		private int GetI2CTotalLengthInBytes(int lengthInBits, bool hardware)
		{
			int bitLength;
			if (hardware) {
				bitLength = lengthInBits + 8;
			} else {
				bitLength = lengthInBits + 20;
			}
			
			// Rounds up to whole bytes. For example, a 12-bit hardware payload plus 8 bits is 20
			// bits, which is 3 bytes.
			int length = bitLength / 8;
			if (bitLength % 8 > 0) {
				length++;
			}
			
			return length;
		}
		
		private int GetCRCOffset(int dataLength)
		{
			// Returns the smallest tier that is at least dataLength. For example, 36 gives 67, and
			// anything over 67 gives 259.
			if (dataLength <= 3) {
				return 3;
			} else if (dataLength <= 35) {
				return 35;
			} else if (dataLength <= 67) {
				return 67;
			} else {
				return 259;
			}
		}
	}
}
