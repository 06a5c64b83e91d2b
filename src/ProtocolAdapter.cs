namespace ZalteVan.COMMIFNet
{
	/// <summary>
	/// Size code of the padded data field of a frame; the adapters shift it into a 2-bit field.
	/// </summary>
	internal enum PreambleLength
	{
		LENGTH_0 = 0,
		LENGTH_256 = 1,
		LENGTH_512 = 2,
		LENGTH_2048 = 3
	}

	/// <summary>
	/// Base of the bus protocols: frames hardware and firmware commands for the CommAdapter that
	/// carries them.
	/// </summary>
	internal abstract class ProtocolAdapter
	{
		protected CommAdapter comm;

		public ProtocolAdapter(CommAdapter comm)
		{
			this.comm = comm;
		}

		public bool FakePreambleOmitted { get; set; }

		protected int GetLengthInBytes(int bits)
		{
			return (bits + 7) / 8;
		}

		public abstract byte[] ReadHardwareCommand(int command, int dataLengthInBits);
		public abstract byte[] ReadFirmwareCommand(int command, int dataLengthInBits, bool skipCrcCheck);
		public abstract void WriteHardwareCommand(int command, byte[] data, int dataLengthInBits);
		public abstract void WriteFirmwareCommand(int command, byte[] data, int dataLengthInBits, bool multiStage, int delayInMs);

		public void WriteFirmwareCommand(int command, byte[] data, int dataLengthInBits, bool multiStage)
		{
			WriteFirmwareCommand(command, data, dataLengthInBits, multiStage, 0);
		}
	}
}
