/*
 * Exception types through which the library reports failures. Each one carries a fixed HResult, so
 * a COM client sees a distinct failure code for each kind when the exception crosses the interop
 * boundary. Constructors that wrap another exception fold its Message into their own text and keep
 * it as InnerException. UnrecognizedDeviceException reuses the DeviceException code, so COM
 * callers cannot tell the two apart by HResult alone.
 */
using System;

namespace ZalteVan.COMMIFNet
{
    /// <summary>
    /// Exception for an internal COMMIF-related error.
    /// </summary>
    public class InternalCOMMIFException : System.Exception
    {
        /// <summary>
        /// The constructors are internal, so only this assembly raises this type. innerex must not
        /// be null, because its Message is read while the text is built.
        /// </summary>
        internal InternalCOMMIFException(System.Exception innerex) : base("An internal exception occurred.  Please contact Northwind Audio if this exception occurs repeatedly.  Underlying exception: " + innerex.Message, innerex)
        {
            this.HResult = unchecked((int)0x800703EA);
        }

        /// <summary>
        /// The given message is followed by a fixed sentence that asks the user to contact the
        /// vendor if the error repeats.
        /// </summary>
        internal InternalCOMMIFException(string message)
            : base(message + "  Please contact Northwind Audio if this exception occurs repeatedly.")
        {
            this.HResult = unchecked((int)0x800703EA);
        }
        internal InternalCOMMIFException(string message, System.Exception innerex)
            : base(message + "  Please contact Northwind Audio if this exception occurs repeatedly.", innerex)
        {
            this.HResult = unchecked((int)0x800703EA);
        }
    }

    /// <summary>
    /// Any exception that arises due to communications with the device,
    /// including timing errors, communication time-out errors, CRC errors, etc
    /// </summary>
    public class DeviceException : System.Exception
    {
        /// <summary>
        /// innerex must not be null here either, since its Message becomes the tail of a generic
        /// connection-check message.
        /// </summary>
        public DeviceException(System.Exception innerex) : base("A communication error occurred.  Check that the device is properly connected and is compatible with the software.  Underlying exception: " + innerex.Message, innerex)
        {
            this.HResult = unchecked((int)0x800703ED);
        }
        public DeviceException(string message) : base(message)
        {
            this.HResult = unchecked((int)0x800703ED);
        }
    }

    public class UnrecognizedDeviceException : DeviceException
    {
        /// <summary>
        /// The message is fixed, and the HResult comes from the DeviceException constructor that
        /// this constructor chains to.
        /// </summary>
        public UnrecognizedDeviceException()
            : base("Either no device or an unrecognized device is connected.")
        {
        }
    }

    public class ProgrammerException : System.Exception
    {
        internal ProgrammerException(System.Exception innerex)
            : base("A programming box error occurred.  Underlying exception: " + innerex.Message, innerex)
        {
            this.HResult = unchecked((int)0x800703EF);
        }
        public ProgrammerException(string message) : base(message)
        {
            this.HResult = unchecked((int)0x800703EF);
        }
    }

    public class InstallationException : System.Exception
    {
        /// <summary>
        /// This constructor chains with a null inner exception. The next constructor handles that
        /// by appending an empty string, so the message ends with "Underlying exception: " and
        /// nothing after it.
        /// </summary>
        internal InstallationException() : this((System.Exception)null)
        {
            this.HResult = unchecked((int)0x800703EE);
        }
        public InstallationException(System.Exception innerex)
            : base("An installation-related exception occurred.  Required support files or DLLs may be missing.  Underlying exception: " + (innerex != null ? innerex.Message : string.Empty), innerex)
        {
            this.HResult = unchecked((int)0x800703EE);
        }
        public InstallationException(string message) : base(message)
        {
            this.HResult = unchecked((int)0x800703EE);
        }
        public InstallationException(string message, System.Exception innerex) : base(message, innerex)
        {
            this.HResult = unchecked((int)0x800703EE);
        }
    }
}
