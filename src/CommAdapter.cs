/*
 * Routes the four command calls to an SDA or I2C protocol adapter, picked from Protocol on each
 * call, and identifies the chip with WhichChip. Both protocol adapters are built once in the
 * constructor with a reference back to this adapter, so they can reach its CRC settings, ID words
 * and byte counter through the internal fields. Subclasses supply the bus primitives and the
 * opening and closing of the programmer. Until WhichChip runs, CurrentIDWord and
 * CurrentFlippedIDWord stay zero.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
	/// <summary>
	/// Base of the adapters that carry commands to the chip: holds the bus state and hands each
	/// command to the protocol adapter of the current protocol.
	/// </summary>
	[ComVisible(true)]
	[Guid("23F7DEC0-E542-47F8-BEE4-F2524E1A7C97")]
	[ClassInterface(ClassInterfaceType.None)]
	public abstract class CommAdapter : ICommAdapter
	{
		private byte i2cAddress;
		private SDAProtocolAdapter sdaAdapter;
		private I2CProtocolAdapter i2cAdapter;

		internal bool CRCEnabled;
		/// <summary>
		/// CRC-16 with polynomial 0x1021 (x^16 + x^12 + x^5 + 1); the tests check it against the
		/// XMODEM check value.
		/// </summary>
		internal CrcGenerator CRCGenerator = new CrcGenerator(0x1021);
		internal int CurrentIDWord;
		internal int CurrentFlippedIDWord;
		internal bool IgnoreNextCRCFailure;

		protected CommAdapter()
		{
			// Both adapters exist for the adapter's whole life, so changing Protocol only changes
			// which one CurrentProtocolAdapter returns; they are built in the base constructor,
			// before any subclass constructor body runs.
			sdaAdapter = new SDAProtocolAdapter(this);
			i2cAdapter = new I2CProtocolAdapter(this);
		}

		public abstract int CommunicationChannel { get; set; }

		public abstract void CheckConnection();
		public abstract bool IsSDASupported { get; }
		public abstract bool IsI2CSupported { get; }
		public abstract bool IsI2CFastSpeedSupported { get; }
		public abstract bool AreBothI2CPullUpResistorsNeeded { get; }
		public abstract int I2CFastModeClockDividerSetting { get; }
		public abstract void SetI2CSlowMode(bool enabled);
		public abstract void SetI2CTimeout(int timeoutInMs);
		public abstract void SetI2CDevAddr(byte address);
		public abstract double TopSDASpeedInHz { get; }
		public abstract int MaxDataLength { get; }
		public abstract double TimingSDA();
		public abstract byte[] ReadSDA(byte[] outdata, int preamblelen, int totallen);
		public abstract byte[] WriteSDA(byte[] outdata, int preamblelen, int totallen);
		public abstract byte[] ReadI2C(int nbytes);
		public abstract void WriteI2C(byte[] outdata, int nbytes);
		public abstract void Sleep(int delayInMs);
		public abstract void OpenProgrammerWithDefaults();
		public abstract void CloseProgrammer();

		/// <summary>
		/// Autodetect goes over SDA until WhichChip settles the protocol.
		/// </summary>
		public CommProtocol Protocol { get; set; }

		private ProtocolAdapter CurrentProtocolAdapter
		{
			get
			{
				// Checked on every command, so a new Protocol value takes effect on the next call
				// with no other setup.
				if (Protocol == CommProtocol.I2C) {
					return i2cAdapter;
				}
				return sdaAdapter;
			}
		}

		public bool EnableCRC
		{
			get { return CRCEnabled; }
			set { CRCEnabled = value; }
		}

		public bool DisableIncomingCRCChecking { get; set; }
		public bool GotoFastestSpeed { get; set; }
		public bool EnableI2CChecking { get; set; }
		public Int64 NumberOfBytesTransferred { get; internal set; }

		public byte I2CAddress
		{
			get { return i2cAddress; }
			set
			{
				// The value is pushed to the driver at once; the getter only returns this cached
				// copy.
				i2cAddress = value;
				SetI2CDevAddr(value);
			}
		}

		public byte[] ReadHardwareCommand(int command, int dataLengthInBits)
		{
			return CurrentProtocolAdapter.ReadHardwareCommand(command, dataLengthInBits);
		}

		public byte[] ReadFirmwareCommand(int command, int dataLengthInBits, bool skipCrcCheck)
		{
			return CurrentProtocolAdapter.ReadFirmwareCommand(command, dataLengthInBits, skipCrcCheck);
		}

		public void WriteHardwareCommand(int command, byte[] data, int dataLengthInBits)
		{
			CurrentProtocolAdapter.WriteHardwareCommand(command, data, dataLengthInBits);
		}

		public void WriteFirmwareCommand(int command, byte[] data, int dataLengthInBits, bool multiStage, int delayInMs)
		{
			CurrentProtocolAdapter.WriteFirmwareCommand(command, data, dataLengthInBits, multiStage, delayInMs);
		}

		/// <summary>
		/// Reads the ID from the control register (hardware command 1, 20 bits). With Autodetect,
		/// SDA is tried first and I2C when SDA gets no answer; the protocol that answered is kept.
		/// </summary>
		public ChipInfo WhichChip()
		{
			// Reset first, so a failed read or an unknown ID leaves both words zero rather than
			// those of an earlier chip.
			CurrentIDWord = 0;
			CurrentFlippedIDWord = 0;

			byte[] control;
			if (Protocol == CommProtocol.Autodetect) {
				// Only a DeviceException from SDA leads to the I2C try; any other exception, or a
				// failure over I2C too, propagates and leaves Protocol as Autodetect.
				try {
					control = sdaAdapter.ReadHardwareCommand(1, 20);
					Protocol = CommProtocol.SDA;
				} catch (DeviceException) {
					control = i2cAdapter.ReadHardwareCommand(1, 20);
					Protocol = CommProtocol.I2C;
				}
			} else {
				control = CurrentProtocolAdapter.ReadHardwareCommand(1, 20);
			}

			// Bits 1..0 of control[0] become bits 7..6 of the ID and bits 7..2 of control[1]
			// become bits 5..0; for example control {0x01, 0x10, ...} gives 0x40 | 0x04 = 0x44.
			int id = (control[0] & 3) << 6 | control[1] >> 2;
			// The throw comes before CurrentIDWord is set, so it stays zero.
			if (!Enum.IsDefined(typeof(KnownChipIds), id)) {
				throw new UnrecognizedDeviceException();
			}
			CurrentIDWord = id;
			// The SDA reply carries the ID bit-reversed.
			for (int i = 0; i < 8; i++) {
				// For example 0x44 (0100 0100) reverses to 0x22 (0010 0010).
				CurrentFlippedIDWord |= (id >> i & 1) << (7 - i);
			}

			// Speeds up only after identification; I2C leaves slow mode only when the box supports
			// fast speed, and the SDA timing result is not used.
			if (GotoFastestSpeed) {
				if (Protocol == CommProtocol.I2C) {
					if (IsI2CFastSpeedSupported) {
						SetI2CSlowMode(false);
					}
				} else {
					TimingSDA();
				}
			}

			ChipInfo info = new ChipInfo();
			info.ChipId = id;
			return info;
		}
	}
}
