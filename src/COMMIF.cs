/*
 * Declares the abstract programmer interface for SDA and I2C transfers, chip detection, capability
 * queries and programmer-specific calls, and holds one shared instance per Mode in a static array.
 * CurrentInstance lazily creates the built-in instance for the current mode. ChangeMode switches
 * the mode and restores the previous one if no instance can be produced. LoadCommifDll builds an
 * instance from a file path and makes it current under AlternateDll. The explicit _VB methods
 * forward by-ref arrays from COM clients to the normal overloads. The Trace helpers write
 * transfers to System.Diagnostics.Trace only while the CommSwitch switch is enabled.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
	[ComVisible(true)]
	[Guid("2DEACA17-2C09-4570-B321-1E9689DE07CD")]
	[ClassInterface(ClassInterfaceType.None)]
	public abstract class COMMIF : ICOMMIF
	{
		/// <summary>
		/// Every Trace helper below checks this switch first. Its default value is "false", so
		/// nothing is traced unless the switch is enabled in configuration.
		/// </summary>
		static BooleanSwitch commSwitch = new BooleanSwitch("CommSwitch", "Indicates if communications should be traced.", "false");
		
		/// <summary>
		/// Starts as HiPro and is only changed through SelectProgrammer.
		/// </summary>
		internal ProgrammerType currentProgrammer = ProgrammerType.HiPro;
		
		/// <summary>
		/// Has one slot per Mode name and is indexed by casting the mode to int, so the indexing
		/// relies on Mode values running from zero without gaps.
		/// </summary>
		private static COMMIF[] m_COMMIFInstances = new COMMIF[Enum.GetNames(typeof(Mode)).Length];
		private static Mode m_CurrentMode;
		
		static COMMIF()
		{
			for (int i = 0; i < m_COMMIFInstances.Length; i++)
				m_COMMIFInstances[i] = null;
			// The process starts in COMMIF mode, so the first CurrentInstance call creates a
			// StaticCommifPInvoke.
			m_CurrentMode = Mode.COMMIF;
		}
		protected COMMIF()
		{
		}
		
		public static COMMIF CurrentInstance
		{
			get {
				// Instances are created on first use and cached, so later calls in the same mode
				// return the same object. AlternateDll has no case here, so reading
				// CurrentInstance in that mode before LoadCommifDll has filled its slot throws
				// NotSupportedException.
				if (m_COMMIFInstances[(int)m_CurrentMode] == null) {
					switch (m_CurrentMode) {
						case Mode.COMMIF:
							m_COMMIFInstances[(int)m_CurrentMode] = new StaticCommifPInvoke();
							break;
						case Mode.GuideDebugger:
							m_COMMIFInstances[(int)m_CurrentMode] = new COMMIFDebugger();
							break;
						default:
							throw new NotSupportedException("The selected mode is not supported.");
					}
				}
				return m_COMMIFInstances[(int)m_CurrentMode];
			}
		}
		
		/// <summary>
		/// If resolving the new mode throws, the saved mode is put back before rethrowing. For
		/// example, ChangeMode(Mode.AlternateDll) with no loaded DLL leaves the previous mode
		/// current.
		/// </summary>
		public static COMMIF ChangeMode(Mode mode)
		{
			Mode saved = m_CurrentMode;
			m_CurrentMode = mode;
			try {
				return CurrentInstance;
			} catch {
				m_CurrentMode = saved;
				throw;
			}
		}
		
		public static COMMIF LoadCommifDll(string path)
		{
			// The instance is built before any static state changes, so a failing constructor
			// leaves the mode and slots untouched. A later call replaces the earlier AlternateDll
			// instance.
			COMMIF result = new DynamicCommifPInvoke(path);
			
			m_CurrentMode = Mode.AlternateDll;
			m_COMMIFInstances[(int)m_CurrentMode] = result;
			
			return result;
		}
		
		public virtual void SelectProgrammer(ProgrammerType programmer)
		{
			currentProgrammer = programmer;
		}
		
		
		public abstract bool IsProgrammerSupported(ProgrammerType programmer);
		
		public abstract int TopSpeedInHz { get; }
		public abstract int MaxDataLength { get; }
		
		public abstract bool IsSDASupported { get; }
		public abstract bool IsI2CSupported { get; }
		public abstract bool IsI2CFastSpeedSupported { get; }
		public abstract bool AreBothI2CPullUpResistorsNeeded { get; }
		public abstract int I2CFastModeClockDividerSetting { get; }
		
		
		public abstract void Open();
		public abstract void SetSideAndCheckConnection(EarType ear);
		public abstract double TimingSDA(EarType ear);
		internal abstract ChipType WhichChipType(EarType ear);

		public ChipType WhichChip(EarType ear)
		{
			ChipType type = WhichChipType(ear);
			// Stores the detected chip so later trace output can refer to it.
			TraceChipType = type;
			return type;
		}

		public abstract byte[] ReadSDA(EarType ear, byte[] outdata, int preamblelen, int totallen);
		
		public abstract byte[] WriteSDA(EarType ear, byte[] outdata, int preamblelen, int totallen);

		/// <summary>
		/// The array is only read, never reassigned, so the by-ref parameter exists for the COM
		/// calling convention alone.
		/// </summary>
		byte[] ICOMMIF.ReadSDA_VB(EarType ear, ref byte[] outdata, int preamblelen, int totallen)
		{
			return ReadSDA(ear, outdata, preamblelen, totallen);
		}

		byte[] ICOMMIF.WriteSDA_VB(EarType ear, ref byte[] outdata, int preamblelen, int totallen)
		{
			return WriteSDA(ear, outdata, preamblelen, totallen);
		}
		
		public abstract void SetI2CDevAddr(byte address);
		public abstract void SetI2CSlowMode(bool enabled);
		public abstract void SetI2CTimeout(int timeoutInMs);
		public abstract byte[] ReadI2C(EarType ear, int nbytes);
		public abstract void WriteI2C(EarType ear, byte[] outdata, int nbytes);

		void ICOMMIF.WriteI2C_VB(EarType ear, ref byte[] outdata, int nbytes)
		{
			WriteI2C(ear, outdata, nbytes);
		}


		public abstract void Close();
		
		internal ChipType TraceChipType;

		/// <summary>
		/// When the preamble is at least 24 bits, the first three bytes of each array are traced as
		/// the preamble, and the data from index 3 is traced only when totallen exceeds
		/// preamblelen. Otherwise both arrays are traced whole. A preamble-only SDA read (24 of 24
		/// bits) therefore logs just the two preambles.
		/// </summary>
		internal void TraceSDA(string method, EarType ear, byte[] outdata, byte[] indata, int preamblelen, int totallen)
		{
			if (!commSwitch.Enabled)
				return;
			if (preamblelen >= 24) {
				Trace.Write(string.Format("Outgoing preamble: {0:X2} {1:X2} {2:X2}", outdata[0], outdata[1], outdata[2]), method);
				Trace.WriteLine("");
				if (totallen > preamblelen) {
					Trace.Write("Outgoing data: ", method);
					TraceArray(outdata, 3);
				}
				Trace.Write(string.Format("Incoming preamble: {0:X2} {1:X2} {2:X2}", indata[0], indata[1], indata[2]), method);
				Trace.WriteLine("");
				if (totallen > preamblelen) {
					Trace.Write("Incoming data: ", method);
					TraceArray(indata, 3);
				}
			} else {
				Trace.Write("Outgoing data: ", method);
				TraceArray(outdata, 0);
				Trace.Write("Incoming data: ", method);
				TraceArray(indata, 0);
			}
			Trace.WriteLine("");
		}
		
		internal void TraceSetI2CDevAddr(byte address)
		{
			if (!commSwitch.Enabled)
				return;
			Trace.Write("Address: " + address.ToString(), "SetI2CDevAddr");
		}
		
		internal void TraceSetI2CSlowMode(bool enabled)
		{
			if (!commSwitch.Enabled)
				return;
			Trace.Write("Enabled: " + enabled.ToString(), "SetI2CSlowMode");
		}
		
		internal void TraceSetI2CTimeout(int timeoutInMs)
		{
			if (!commSwitch.Enabled)
				return;
			Trace.Write("Timeout: " + timeoutInMs.ToString(), "SetI2CTimeout");
		}
		
		internal void TraceI2C(string method, EarType ear, byte[] data, int nbytes)
		{
			if (!commSwitch.Enabled)
				return;
			Trace.Write("Data: ", method);
			TraceArray(data, 0);
			Trace.WriteLine("");
		}
		
		/// <summary>
		/// Finds the last nonzero byte at or after startindex, prints each byte up to it as
		/// "index:hex" with the index counted from startindex, and marks the trailing zeros with
		/// "n:0 ...". For example, {AA,BB,CC,01,00,00} with start 3 gives "0:01 1:0 ...". An
		/// all-zero tail prints "0:0 ...".
		/// </summary>
		private void TraceArray(byte[] data, int startindex)
		{
			var endindex = startindex - 1;
			for (int i = data.Length - 1; i >= startindex; i--) {
				if (data[i] != 0) {
					endindex = i;
					break;
				}
			}

			if (endindex >= startindex) {
				for (int i = startindex; i <= endindex; i++) {
					Trace.Write(string.Format("{0}:{1:X2} ", i - startindex, data[i]));
				}

				if (endindex < data.Length - 1) {
					Trace.WriteLine(string.Format("{0}:0 ...", endindex + 1 - startindex));
				} else {
					Trace.WriteLine("");
				}
			} else {
				Trace.WriteLine("0:0 ...");
			}
		}
		
		
		public abstract void HIPRO_SetPin5Voltage(short voltage);
		
		public abstract int GU_GetNumberOfProgrammers { get; }
		public abstract void GU_SelectProgrammer(int prog);
		public abstract int GU_GetSerialNumber { get; }
		public abstract int GU_GetDSPProgrammerVersion { get; }

		public abstract void NL_ExternalLogin(byte hNOAHlink);
		public abstract void NL_ExternalLogout(byte hNOAHlink);
		public abstract void NL_SetFirmwareImage(string image);
		
		public abstract void GetDLLVersion(out int majorversion, out int minorversion, out int patchversion);
		public abstract string GetDLLVersionString();
		

		public abstract void Sleep(int delayInMs);
	}
}
