/*
 * Adapts a COMMIF instance to the CommAdapter contract by binding each per-side call to an EarType
 * derived from the communication channel. A new adapter takes the shared current instance and uses
 * channel 0. ChangeMode and LoadCommifDll change the shared static mode and repoint this adapter
 * at the result. Capability properties, transfers, Sleep and Close forward unchanged, adding only
 * the stored ear.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
	[Guid("A01136E6-38D6-4926-8B99-F436F32B19A3")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class CommifAdapter : CommAdapter, ICommifAdapter
	{
		/// <summary>
		/// Cached cast of the channel, passed to every COMMIF call that takes a side.
		/// </summary>
		private EarType ear;
		private int channel;
		
		public CommifAdapter()
		{
			// The instance is captured once. A later mode change made through COMMIF or another
			// adapter does not reach this adapter until it calls ChangeMode or LoadCommifDll
			// itself.
			CommifInstance = COMMIF.CurrentInstance;
			CommunicationChannel = 0;
			ear = (EarType)CommunicationChannel;
		}
		
		public COMMIF CommifInstance { get; set; }
		
		public void LoadCommifDll(string path)
		{
			// Any failure is rethrown as an InstallationException built from the original
			// exception. CommifInstance keeps its old value because the assignment never runs.
			try {
				CommifInstance = COMMIF.LoadCommifDll(path);
			} catch (Exception ex) {
				throw new InstallationException(ex);
			}
		}
		
		public void ChangeMode(Mode mode)
		{
			CommifInstance = COMMIF.ChangeMode(mode);
		}
		
		public override int CommunicationChannel
		{
			get { return channel; }
			set
			{
				channel = value;
				try {
					// The channel number is used directly as the EarType value, so channel 0
					// selects the EarType whose value is 0.
					ear = (EarType)value;
				} catch {
					throw new ArgumentException("Invalid communication channel.");
				}
			}
		}
		
		public override void CheckConnection()
		{
			CommifInstance.SetSideAndCheckConnection(ear);
		}
		
		
		public override bool IsSDASupported {
			get { return CommifInstance.IsSDASupported; }
		}
		
		public override bool IsI2CSupported {
			get { return CommifInstance.IsI2CSupported; }
		}
		
		public override bool IsI2CFastSpeedSupported {
			get { return CommifInstance.IsI2CFastSpeedSupported; }
		}
		
		public override bool AreBothI2CPullUpResistorsNeeded {
			get { return CommifInstance.AreBothI2CPullUpResistorsNeeded; }
		}
		
		public override int I2CFastModeClockDividerSetting {
			get { return CommifInstance.I2CFastModeClockDividerSetting; }
		}
		
		public override void SetI2CSlowMode(bool enabled)
		{
			CommifInstance.SetI2CSlowMode(enabled);
		}
		
		public override void SetI2CTimeout(int timeoutInMs)
		{
			CommifInstance.SetI2CTimeout(timeoutInMs);
		}
		
		public override void SetI2CDevAddr(byte address)
		{
			CommifInstance.SetI2CDevAddr(address);
		}
		
		public override double TopSDASpeedInHz {
			// The integer speed from the instance is widened to double.
			get { return CommifInstance.TopSpeedInHz; }
		}
		
		public override int MaxDataLength {
			get { return CommifInstance.MaxDataLength; }
		}
		

		public override double TimingSDA()
		{
			return CommifInstance.TimingSDA(ear);
		}
		
		public override byte[] ReadSDA(byte[] outdata, int preamblelen, int totallen)
		{
			return CommifInstance.ReadSDA(ear, outdata, preamblelen, totallen);
		}
		
		public override byte[] WriteSDA(byte[] outdata, int preamblelen, int totallen)
		{
			return CommifInstance.WriteSDA(ear, outdata, preamblelen, totallen);
		}
		public override byte[] ReadI2C(int nbytes)
		{
			return CommifInstance.ReadI2C(ear, nbytes);
		}
		
		public override void WriteI2C(byte[] outdata, int nbytes)
		{
			CommifInstance.WriteI2C(ear, outdata, nbytes);
		}
		
		public override void Sleep(int delayInMs)
		{
			CommifInstance.Sleep(delayInMs);
		}
		
		public override void OpenProgrammerWithDefaults()
		{
			// Opens the programmer first, because the side selection and connection check that
			// follow act on the opened programmer.
			CommifInstance.Open();
			CommifInstance.SetSideAndCheckConnection(ear);
		}
		
		public override void CloseProgrammer()
		{
			CommifInstance.Close();
		}
	}
}
