/*
 * Exception that carries a general error code and a programmer error code with its message, and
 * sets one fixed HResult for every instance.
 */
using System;

namespace ZalteVan.COMMIFNet
{
	public class COMMIFException : Exception
	{
		private int errorCode;
		private int prgErrorCode;
		internal COMMIFException(int errorcode, int prgerrorcode, string message)
			: base(message)
		{
			errorCode = errorcode;
			prgErrorCode = prgerrorcode;
			HResult = -2147219985;
		}

		public int ErrorCode {
			get { return errorCode; }
		}

		public int ProgrammerErrorCode {
			get { return prgErrorCode; }
		}
	}
}
