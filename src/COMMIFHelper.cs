/*
 * COM-visible helper that lets COM and VB clients reach the static COMMIF members, the debugger's
 * EEPROM model list and the BitVector constructors. Each member forwards its call directly.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("CA31F49B-AF60-4e3a-B606-B0762912A873")]
	public class COMMIFHelper : ICOMMIFHelper
	{
		public COMMIFHelper()
		{
		}
		
		public COMMIF CurrentInstance
		{
			get {
				// Returns the process-wide instance, so every helper object sees the same mode.
				return COMMIF.CurrentInstance;
			}
		}
		
		public COMMIF ChangeMode(Mode mode)
		{
			return COMMIF.ChangeMode(mode);
		}
		
		public string[] GetEEPROMModels()
		{
			return COMMIFDebugger.GetEEPROMModels();
		}
		
		public BitVector CreateBitVector(int n)
		{
			return new BitVector(n);
		}
		
		public BitVector CreateBitVector(byte[] data)
		{
			return new BitVector(data);
		}
		
		//VB has no support for creating an instance of a type array
		BitVector ICOMMIFHelper.CreateBitVector_VB(ref byte[] data)
		{
			return CreateBitVector(data);
		}
	}
}
