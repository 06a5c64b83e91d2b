using System;
using System.Runtime.InteropServices;

namespace ZalteVan.COMMIFNet
{
	/// <summary>
	/// A run of bits, most significant bit first: bit 0 is the top bit of byte 0.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[Guid("CB52ABE5-22BD-4E81-945A-C33A6C57F7C5")]
	public class BitVector : IBitVector
	{
		private byte[] bytes;
		private int length;

		public BitVector(int n)
		{
			length = n;
			bytes = new byte[(n + 7) / 8];
		}

		public BitVector(byte[] data)
		{
			length = 8 * data.Length;
			bytes = (byte[])data.Clone();
		}

		public byte[] Bytes
		{
			get { return bytes; }
		}

		public int Length
		{
			get { return length; }
		}

		public void Clear()
		{
			Array.Clear(bytes, 0, bytes.Length);
		}

		public void CopyTo(byte[] data)
		{
			Array.Copy(bytes, data, Math.Min(bytes.Length, data.Length));
		}

		void IBitVector.CopyTo_VB(ref byte[] data)
		{
			CopyTo(data);
		}

		public void CopyTo20(int[] data)
		{
			for (int k = 0; k < data.Length && k < length / 20; k++) {
				data[k] = GetBits(20 * k, 20);
			}
		}

		void IBitVector.CopyTo20_VB(ref int[] data)
		{
			CopyTo20(data);
		}

		public byte[] ToArray()
		{
			return (byte[])bytes.Clone();
		}

		public byte[] ToArray(int length)
		{
			byte[] result = new byte[length];
			Array.Copy(bytes, result, Math.Min(bytes.Length, length));
			return result;
		}

		public int[] ToArray20()
		{
			int[] result = new int[length / 20];
			CopyTo20(result);
			return result;
		}

		public void CopyFrom(byte[] data)
		{
			CopyFrom(data, 0, Math.Min(bytes.Length, data.Length));
		}

		/// <summary>
		/// Copies length bytes of data, from data[index], to the start of the vector.
		/// </summary>
		public void CopyFrom(byte[] data, int index, int length)
		{
			Array.Copy(data, index, bytes, 0, length);
		}

		void IBitVector.CopyFrom_VB(ref byte[] data)
		{
			CopyFrom(data);
		}

		public void CopyFrom20(int[] data)
		{
			for (int k = 0; k < data.Length && k < length / 20; k++) {
				Range(20 * k, 20 * k + 19).SetValue(data[k]);
			}
		}

		void IBitVector.CopyFrom20_VB(ref int[] data)
		{
			CopyFrom20(data);
		}

		public BitRange Range(int from, int to)
		{
			return new BitRange(this, from, to);
		}

		private bool GetBit(int i)
		{
			return (bytes[i >> 3] & 0x80 >> (i & 7)) != 0;
		}

		private void SetBit(int i, bool value)
		{
			if (value) {
				bytes[i >> 3] |= (byte)(0x80 >> (i & 7));
			} else {
				bytes[i >> 3] &= (byte)~(0x80 >> (i & 7));
			}
		}

		private int GetBits(int from, int count)
		{
			int value = 0;
			for (int i = from; i < from + count; i++) {
				value = value << 1 | (GetBit(i) ? 1 : 0);
			}
			return value;
		}

		/// <summary>
		/// Bits from..to of a vector, both inclusive; to = from - 1 is an empty range.
		/// </summary>
		[ComVisible(true)]
		public class BitRange
		{
			private BitVector vector;
			private int from;
			private int to;

			internal BitRange(BitVector vector, int from, int to)
			{
				this.vector = vector;
				this.from = from;
				this.to = to;
			}

			/// <summary>
			/// The range's last bit takes bit 0 of value.
			/// </summary>
			public void SetValue(int value)
			{
				uint bits = (uint)value;
				for (int i = to; i >= from; i--) {
					vector.SetBit(i, (bits & 1) != 0);
					bits >>= 1;
				}
			}

			/// <summary>
			/// Copies bit by bit, in the order that keeps an overlapping source in the same vector
			/// intact.
			/// </summary>
			public void SetValue(BitRange source)
			{
				int count = Math.Min(to - from, source.to - source.from) + 1;
				if (from > source.from) {
					for (int i = count - 1; i >= 0; i--) {
						vector.SetBit(from + i, source.vector.GetBit(source.from + i));
					}
				} else {
					for (int i = 0; i < count; i++) {
						vector.SetBit(from + i, source.vector.GetBit(source.from + i));
					}
				}
			}
		}
	}
}
