/*
 * Plain property bag returned by CommAdapter.WhichChip, which fills only ChipId, so the other
 * properties keep their defaults (zero, false or null) unless other code sets them.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("357BC206-6B4D-4FB0-A1CA-BBEBD6142E67")]
	public class ChipInfo : IChipInfo
	{
		public Int32 ChipId { get; set; }
		public Int32 ChipVersion { get; set; }
		public string FirmwareId { get; set; }
		public Int32[] FirmwareVersion { get; set; }
		public Int32 SoftwareInterfaceVersion { get; set; }
		public Int32 HybridClass { get; set; }
		public Int32 HybridId { get; set; }
		public Int64 SerialId { get; set; }
		public Int32 EEPROMPageSize { get; set; }
		public Int32 EEPROMSize { get; set; }
		public Int32 BootloaderVersion { get; set; }
		public bool HasFramework { get; set; }
		public Int64 ProductId { get; set; }
	}
}
