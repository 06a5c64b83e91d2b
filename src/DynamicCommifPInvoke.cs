/*
 * Loads a native DLL from a path chosen at run time and exposes its exports through the
 * COMMIFWrapper overrides. The constructor loads the library, emits an in-memory module of static
 * P/Invoke stubs that name only the DLL's file name, seals them with CreateGlobalFunctions, and
 * stores each stub as a MethodInfo field. Each override then calls its stub through reflection,
 * boxing arguments into an object array. For by-reference parameters it reads back the values the
 * call wrote into that array. The fields are set once in the constructor and only read afterward,
 * and each instance builds its own dynamic assembly.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection.Emit;
using System.Reflection;
using System.IO;

namespace ZalteVan.COMMIFNet
{
	/// <summary>
	/// Binds one native DLL per instance: the path given at construction fixes which library every
	/// override calls, rather than a DllImport attribute fixing it at compile time.
	/// </summary>
	class DynamicCommifPInvoke : COMMIFWrapper
	{
        /// <summary>
        /// Loads the DLL by its full path ahead of any stub call. A module loaded this way stays in
        /// the process, so later P/Invoke calls that give only the file name resolve to it instead
        /// of searching the DLL path.
        /// </summary>
        [DllImport("kernel32")]
        static extern IntPtr LoadLibrary(string lpFileName);


        /// <summary>
        /// One reflected stub per native export, all assigned in the constructor after
        /// CreateGlobalFunctions. Each override invokes only its own field, so renaming a stub in
        /// DefinePInvokeMethod means renaming its GetMethod lookup too.
        /// </summary>
        MethodInfo topSpeedInHz; MethodInfo maxDataLength; MethodInfo isSDASupported; MethodInfo isI2CSupported; MethodInfo isI2CFastSpeedSupported;
        MethodInfo areBothI2CPullUpResistorsNeeded; MethodInfo i2cFastModeClockDividerSetting; MethodInfo selectProgrammer; MethodInfo open; MethodInfo setSideAndCheckConnection;
        MethodInfo timingSDA; MethodInfo whichChip; MethodInfo readSDA; MethodInfo writeSDA; MethodInfo readI2C; MethodInfo writeI2C; MethodInfo setI2CDevAddr; MethodInfo setI2CSlowMode;
        MethodInfo setI2CTimeout; MethodInfo close; MethodInfo hiproSetPin5Voltage; MethodInfo guGetNumberOfProgrammers; MethodInfo guSelectProgrammer;
        MethodInfo guGetSerialNumber; MethodInfo guGetDSPProgrammerVersion; MethodInfo nlExternalLogin; MethodInfo nlExternalLogout; MethodInfo nlSetFirmwareImage;
        MethodInfo getErrorString; MethodInfo getLastProgrammerError; MethodInfo getProgrammerErrorString; MethodInfo getDLLVersion; MethodInfo getDLLVersionString;
        MethodInfo isProgrammerSupported;

		/// <summary>
		/// path must name the DLL file itself, because its file name becomes the library name of
		/// every stub. Construction throws InstallationException if a stub cannot be found by name
		/// once the module is sealed.
		/// </summary>
		public DynamicCommifPInvoke(string path)
		{
            // Must run before any stub is invoked, so that the name-only stubs bind to this
            // module.
            LoadLibrary(path);
            // Only the file name goes into the stubs; for example dir\name.dll gives name.dll,
            // which is matched against the module loaded just above.
            string dllname = Path.GetFileName(path);

            // Each constructor call defines a fresh in-memory assembly. Run access means it can be
            // executed but not saved.
            AssemblyName aname = new AssemblyName();
            aname.Name = "tempAssembly";
            AssemblyBuilder ab =
                AppDomain.CurrentDomain.DefineDynamicAssembly(
                aname,
                AssemblyBuilderAccess.Run);
            // The stubs are defined as global, module-level methods of this module, not as members
            // of a type.
            ModuleBuilder mb =
                ab.DefineDynamicModule("tempModule");


            // meth holds the latest stub builder. Parameter names, flags and marshaling attributes
            // are applied to it right after its definition, and they must be applied before
            // CreateGlobalFunctions seals the module.
            MethodBuilder meth;
            // Every stub returns the native int status and uses Winapi, the platform default
            // convention, with ANSI string marshaling unless a parameter overrides it.
            // Type.GetType("System.Int32&") is the by-reference int type, which lets the native
            // function write its result into the caller's slot.
            meth = mb.DefinePInvokeMethod("TopSpeedInHz", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);

            

            // Same one-argument by-reference shape as TopSpeedInHz; the DLL fills the int and
            // returns a status.
            meth = mb.DefinePInvokeMethod("MaxDataLength", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("IsSDASupported", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("IsI2CSupported", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);

           meth = mb.DefinePInvokeMethod("IsI2CFastSpeedSupported", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);

            // The query stubs from here to I2CFastModeClockDividerSetting differ only in the
            // export name they bind to.
            meth = mb.DefinePInvokeMethod("AreBothI2CPullUpResistorsNeeded", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("I2CFastModeClockDividerSetting", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);

            // A single by-value int argument; the same shape serves Open,
            // SetSideAndCheckConnection and several setters below.
            meth = mb.DefinePInvokeMethod("SelectProgrammer", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("Open", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("SetSideAndCheckConnection", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            // Mixed signature: ear is passed by value, and the timing result comes back through a
            // by-reference double.
            meth = mb.DefinePInvokeMethod("TimingSDA", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int), Type.GetType("System.Double&") },
                CallingConvention.Winapi, CharSet.Ansi);
            // Position 1 is the first argument, since position 0 denotes the return value.
            meth.DefineParameter(1, ParameterAttributes.In, "ear");
            meth.DefineParameter(2, ParameterAttributes.Out, "timing");

            // Same pattern as TimingSDA, except the result slot is a by-reference int.
            meth = mb.DefinePInvokeMethod("WhichChip", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int), Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);
            meth.DefineParameter(1, ParameterAttributes.In, "ear");
            meth.DefineParameter(2, ParameterAttributes.Out, "chip");

            // Byte arrays are marshaled as pointers to their first element. The native code sees
            // only that pointer, so the length arguments must stay within the arrays the caller
            // passes.
            meth = mb.DefinePInvokeMethod("ReadSDA", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int), typeof(byte[]), typeof(byte[]), typeof(int), typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("WriteSDA", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int), typeof(byte[]), typeof(byte[]), typeof(int), typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            // The byte count travels separately from the array, as with the SDA calls.
            meth = mb.DefinePInvokeMethod("ReadI2C", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int), typeof(byte[]), typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("WriteI2C", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int), typeof(byte[]), typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            // Takes a single byte, so the wrapper must box a byte for the argument to match the
            // stub.
            meth = mb.DefinePInvokeMethod("SetI2CDevAddr", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(byte) },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("SetI2CSlowMode", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("SetI2CTimeout", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            // Takes no parameters; its wrapper invokes it with an empty argument array.
            meth = mb.DefinePInvokeMethod("Close", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { },
                CallingConvention.Winapi, CharSet.Ansi);

            // Takes a 16-bit signed argument, which HIPRO_SetPin5Voltage_int passes through
            // unchanged.
            meth = mb.DefinePInvokeMethod("HIPRO_SetPin5Voltage", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(Int16) },
                CallingConvention.Winapi, CharSet.Ansi);

            // One by-reference int that the DLL fills; DefineParameter names it and marks it Out.
            meth = mb.DefinePInvokeMethod("GU_GetNumberOfProgrammers", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);
            meth.DefineParameter(1, ParameterAttributes.Out, "progs");

            meth = mb.DefinePInvokeMethod("GU_SelectProgrammer", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int) },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("GU_GetSerialNumber", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);
            meth.DefineParameter(1, ParameterAttributes.Out, "serialno");

            meth = mb.DefinePInvokeMethod("GU_GetDSPProgrammerVersion", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);
            meth.DefineParameter(1, ParameterAttributes.Out, "version");

            // Login and logout each take a single byte argument.
            meth = mb.DefinePInvokeMethod("NL_ExternalLogin", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(byte) },
                CallingConvention.Winapi, CharSet.Ansi);

            meth = mb.DefinePInvokeMethod("NL_ExternalLogout", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(byte) },
                CallingConvention.Winapi, CharSet.Ansi);

            // Unlike the other stubs, this string argument is marshaled as a BSTR through the
            // MarshalAs attribute built below, which overrides the ANSI default for this one
            // parameter.
            meth = mb.DefinePInvokeMethod("NL_SetFirmwareImage", dllname,
              MethodAttributes.Public | MethodAttributes.Static |
              MethodAttributes.PinvokeImpl,
              CallingConventions.Standard,
              typeof(int), new Type[] { typeof(String) },
              CallingConvention.Winapi, CharSet.Ansi);
            // pb is kept because the custom attributes below are attached to this parameter
            // builder rather than to the method.
            ParameterBuilder pb = meth.DefineParameter(1, ParameterAttributes.In, "image");
            // InAttribute has a parameterless constructor, so its builder takes an empty argument
            // list.
            ConstructorInfo ci = typeof(InAttribute).GetConstructor(new Type[0]);
            CustomAttributeBuilder attributeBuilder = new CustomAttributeBuilder(ci, new object[0]);
            // MarshalAsAttribute is built through its UnmanagedType constructor, with BStr as the
            // sole argument.
            ConstructorInfo marshalAsc = typeof(MarshalAsAttribute).GetConstructor(new Type[] { typeof(UnmanagedType) });
            CustomAttributeBuilder marshalAsBuilder = new CustomAttributeBuilder(marshalAsc, new object[] { UnmanagedType.BStr });
            // Both attributes go on the image parameter. Without MarshalAs, the string would go
            // out as an ANSI character pointer under the stub's CharSet.
            pb.SetCustomAttribute(attributeBuilder);
            pb.SetCustomAttribute(marshalAsBuilder);

            // The StringBuilder is passed as a caller-allocated buffer whose size is its capacity,
            // so callers must size it before the call.
            meth = mb.DefinePInvokeMethod("GetErrorString", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int), typeof(StringBuilder) },
                CallingConvention.Winapi, CharSet.Ansi);
            pb = meth.DefineParameter(1, ParameterAttributes.In, "errornumber");
            pb = meth.DefineParameter(2, ParameterAttributes.In, "msg");
            // ci and attributeBuilder are reassigned here, so from this point attributeBuilder
            // holds an OutAttribute builder. That attribute marks msg so the native text is copied
            // back into the StringBuilder.
            ci = typeof(OutAttribute).GetConstructor(new Type[0]);
            attributeBuilder = new CustomAttributeBuilder(ci, new object[0]);
            pb.SetCustomAttribute(attributeBuilder);

            // The stub takes one by-reference int, as the export does.
            meth = mb.DefinePInvokeMethod("GetLastProgrammerError", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { Type.GetType("System.Int32&") },
                CallingConvention.Winapi, CharSet.Ansi);
            // Marks the single by-reference slot as Out and names it error.
            meth.DefineParameter(1, ParameterAttributes.Out, "error");

            // Same shape as GetErrorString: an error number goes in, and text is written into the
            // caller's StringBuilder.
            meth = mb.DefinePInvokeMethod("GetProgrammerErrorString", dllname,
                MethodAttributes.Public | MethodAttributes.Static |
                MethodAttributes.PinvokeImpl,
                CallingConventions.Standard,
                typeof(int), new Type[] { typeof(int), typeof(StringBuilder) },
                CallingConvention.Winapi, CharSet.Ansi);
            pb = meth.DefineParameter(1, ParameterAttributes.In, "errornumber");
            pb = meth.DefineParameter(2, ParameterAttributes.In, "msg");

            // Three by-reference ints, each filled by the DLL. GetDLLVersion_int reads them back
            // from positions 0, 1 and 2 of its argument array.
            meth = mb.DefinePInvokeMethod("GetDLLVersion", dllname,
               MethodAttributes.Public | MethodAttributes.Static |
               MethodAttributes.PinvokeImpl,
               CallingConventions.Standard,
               typeof(int), new Type[] { Type.GetType("System.Int32&"), Type.GetType("System.Int32&"), Type.GetType("System.Int32&") },
               CallingConvention.Winapi, CharSet.Ansi);
            meth.DefineParameter(1, ParameterAttributes.Out, "majorversion");
            meth.DefineParameter(2, ParameterAttributes.Out, "minorversion");
            meth.DefineParameter(3, ParameterAttributes.Out, "patchversion");

            meth = mb.DefinePInvokeMethod("GetDLLVersionString", dllname,
               MethodAttributes.Public | MethodAttributes.Static |
               MethodAttributes.PinvokeImpl,
               CallingConventions.Standard,
               typeof(int), new Type[] { typeof(StringBuilder) },
               CallingConvention.Winapi, CharSet.Ansi);
            pb = meth.DefineParameter(1, ParameterAttributes.In, "msg");
            // attributeBuilder still holds the OutAttribute builder from GetErrorString.
            // Reassigning it between there and here would change what this parameter receives.
            pb.SetCustomAttribute(attributeBuilder);

            // Last definition; any new stub must be added above CreateGlobalFunctions.
            meth = mb.DefinePInvokeMethod("IsProgrammerSupported", dllname,
              MethodAttributes.Public | MethodAttributes.Static |
              MethodAttributes.PinvokeImpl,
              CallingConventions.Standard,
              typeof(int), new Type[] { typeof(int) },
              CallingConvention.Winapi, CharSet.Ansi);

			// Seals the module's global methods. No stub can be defined after this call and
			// GetMethod finds none before it, so it must stay between the last definition and the
			// first lookup. Binding to each native export happens when that stub is first invoked,
			// not here.
			mb.CreateGlobalFunctions();



            // GetMethod looks up a global method by the exact name given to DefinePInvokeMethod. A
            // null result raises InstallationException, and the object is never constructed.
            topSpeedInHz = mb.GetMethod("TopSpeedInHz");
            if (topSpeedInHz == null)
                throw new InstallationException();
            maxDataLength = mb.GetMethod("MaxDataLength");
            if (maxDataLength == null)
                throw new InstallationException();
            isSDASupported = mb.GetMethod("IsSDASupported");
            if (isSDASupported == null)
                throw new InstallationException();
            isI2CSupported = mb.GetMethod("IsI2CSupported");
            if (isI2CSupported == null)
                throw new InstallationException();
            isI2CFastSpeedSupported = mb.GetMethod("IsI2CFastSpeedSupported");
            if (isI2CFastSpeedSupported == null)
                throw new InstallationException();
            areBothI2CPullUpResistorsNeeded = mb.GetMethod("AreBothI2CPullUpResistorsNeeded");
            if (areBothI2CPullUpResistorsNeeded == null)
                throw new InstallationException();
            i2cFastModeClockDividerSetting = mb.GetMethod("I2CFastModeClockDividerSetting");
            if (i2cFastModeClockDividerSetting == null)
                throw new InstallationException();
            selectProgrammer = mb.GetMethod("SelectProgrammer");
            if (selectProgrammer == null)
                throw new InstallationException();
            open = mb.GetMethod("Open");
            if (open == null)
                throw new InstallationException();
            setSideAndCheckConnection = mb.GetMethod("SetSideAndCheckConnection");
            if (setSideAndCheckConnection == null)
                throw new InstallationException();
            timingSDA = mb.GetMethod("TimingSDA");
            if (timingSDA == null)
                throw new InstallationException();
            whichChip = mb.GetMethod("WhichChip");
            if (whichChip == null)
                throw new InstallationException();
            readSDA = mb.GetMethod("ReadSDA");
            if (readSDA == null)
                throw new InstallationException();
            writeSDA = mb.GetMethod("WriteSDA");
            if (writeSDA == null)
                throw new InstallationException();
            readI2C = mb.GetMethod("ReadI2C");
            if (readI2C == null)
                throw new InstallationException();
            writeI2C = mb.GetMethod("WriteI2C");
            if (writeI2C == null)
                throw new InstallationException();
            setI2CDevAddr = mb.GetMethod("SetI2CDevAddr");
            if (setI2CDevAddr == null)
                throw new InstallationException();
            setI2CSlowMode = mb.GetMethod("SetI2CSlowMode");
            if (setI2CSlowMode == null)
                throw new InstallationException();
            setI2CTimeout = mb.GetMethod("SetI2CTimeout");
            if (setI2CTimeout == null)
                throw new InstallationException();
            close = mb.GetMethod("Close");
            if (close == null)
                throw new InstallationException();
            // Lookup names repeat the export names exactly, including the HIPRO_, GU_ and NL_
            // prefixes.
            hiproSetPin5Voltage = mb.GetMethod("HIPRO_SetPin5Voltage");
            if (hiproSetPin5Voltage == null)
                throw new InstallationException();
            guGetNumberOfProgrammers = mb.GetMethod("GU_GetNumberOfProgrammers");
            if (guGetNumberOfProgrammers == null)
                throw new InstallationException();
            guSelectProgrammer = mb.GetMethod("GU_SelectProgrammer");
            if (guSelectProgrammer == null)
                throw new InstallationException();
            guGetSerialNumber = mb.GetMethod("GU_GetSerialNumber");
            if (guGetSerialNumber == null)
                throw new InstallationException();
            guGetDSPProgrammerVersion = mb.GetMethod("GU_GetDSPProgrammerVersion");
            if (guGetDSPProgrammerVersion == null)
                throw new InstallationException();
            nlExternalLogin = mb.GetMethod("NL_ExternalLogin");
            if (nlExternalLogin == null)
                throw new InstallationException();
            nlExternalLogout = mb.GetMethod("NL_ExternalLogout");
            if (nlExternalLogout == null)
                throw new InstallationException();
            nlSetFirmwareImage = mb.GetMethod("NL_SetFirmwareImage");
            if (nlSetFirmwareImage == null)
                throw new InstallationException();
            getErrorString = mb.GetMethod("GetErrorString");
            if (getErrorString == null)
                throw new InstallationException();
            getLastProgrammerError = mb.GetMethod("GetLastProgrammerError");
            if (getLastProgrammerError == null)
                throw new InstallationException();
            getProgrammerErrorString = mb.GetMethod("GetProgrammerErrorString");
            if (getProgrammerErrorString == null)
                throw new InstallationException();
            getDLLVersion = mb.GetMethod("GetDLLVersion");
            if (getDLLVersion == null)
                throw new InstallationException();
            getDLLVersionString = mb.GetMethod("GetDLLVersionString");
            if (getDLLVersionString == null)
                throw new InstallationException();
            // Last lookup. After it, every MethodInfo field has passed its null check, and the
            // overrides rely on that without checking again.
            isProgrammerSupported = mb.GetMethod("IsProgrammerSupported");
            if (isProgrammerSupported == null)
                throw new InstallationException();

		}

        /// <summary>
        /// Passes a one-slot array whose null element the by-reference stub receives as 0. Invoke
        /// copies the value the DLL wrote back into parameters[0], which is then unboxed into
        /// speed. For example, if the DLL writes 400000, speed becomes 400000. Exceptions raised
        /// during the call come back wrapped in TargetInvocationException, as with any
        /// MethodInfo.Invoke.
        /// </summary>
        protected override int TopSpeedInHz_int(out int speed)
        {
            object[] parameters = new object[1];
            int returnval = (int)topSpeedInHz.Invoke(null, parameters);
            speed = (int)parameters[0];
            return returnval;
        }

        /// <summary>
        /// The native status is returned unchanged, and length is whatever the DLL left in the
        /// slot.
        /// </summary>
        protected override int MaxDataLength_int(out int length)
        {
            object[] parameters = new object[1];
            int returnval = (int)maxDataLength.Invoke(null, parameters);
            length = (int)parameters[0];
            return returnval;
        }

        /// <summary>
        /// The same write-back pattern applies to each single-out query; the unboxing cast expects
        /// a boxed int in slot 0.
        /// </summary>
        protected override int IsSDASupported_int(out int supported)
        {
            object[] parameters = new object[1];
            int returnval = (int)isSDASupported.Invoke(null, parameters);
            supported = (int)parameters[0];
            return returnval;
        }

        protected override int IsI2CSupported_int(out int supported)
        {
            object[] parameters = new object[1];
            int returnval = (int)isI2CSupported.Invoke(null, parameters);
            supported = (int)parameters[0];
            return returnval;
        }

        protected override int IsI2CFastSpeedSupported_int(out int supported)
        {
            object[] parameters = new object[1];
            int returnval = (int)isI2CFastSpeedSupported.Invoke(null, parameters);
            supported = (int)parameters[0];
            return returnval;
        }

        protected override int AreBothI2CPullUpResistorsNeeded_int(out int needed)
        {
            object[] parameters = new object[1];
            int returnval = (int)areBothI2CPullUpResistorsNeeded.Invoke(null, parameters);
            needed = (int)parameters[0];
            return returnval;
        }

        /// <summary>
        /// The DLL writes setting into slot 0; the override reports it as is, without interpreting
        /// it.
        /// </summary>
        protected override int I2CFastModeClockDividerSetting_int(out int setting)
        {
            object[] parameters = new object[1];
            int returnval = (int)i2cFastModeClockDividerSetting.Invoke(null, parameters);
            setting = (int)parameters[0];
            return returnval;
        }

        /// <summary>
        /// By-value call: the argument array is not read back, and only the boxed int result is
        /// unboxed.
        /// </summary>
        protected override int SelectProgrammer_int(int programmer)
        {
            return (int)selectProgrammer.Invoke(null, new object[] { programmer });
        }

        /// <summary>
        /// hWnd travels as a 32-bit int because the stub declares its parameter as typeof(int).
        /// </summary>
        protected override int Open_int(int hWnd)
        {
            return (int)open.Invoke(null, new object[] { hWnd });
        }

        protected override int SetSideAndCheckConnection_int(int ear)
        {
            return (int)setSideAndCheckConnection.Invoke(null, new object[] { ear });
        }

        /// <summary>
        /// Slot 0 carries ear in. Slot 1 starts null, and the stub's by-reference double returns
        /// the timing there, so after a normal return it holds a boxed double for the cast.
        /// </summary>
        protected override int TimingSDA_int(int ear, out double timing)
        {
            object[] parameters = new object[2];
            parameters.SetValue(ear, 0);

            int returnval = (int)timingSDA.Invoke(null, parameters);
            timing = (double)parameters[1];
            return returnval;
        }

        /// <summary>
        /// Slot 0 carries ear in, and slot 1 receives the chip value the DLL writes, read back as
        /// an int.
        /// </summary>
        protected override int WhichChip_int(int ear, out int chip)
        {
            object[] parameters = new object[2];
            parameters.SetValue(ear, 0);

            int returnval = (int)whichChip.Invoke(null, parameters);
            chip = (int)parameters[1];
            return returnval;
        }

        /// <summary>
        /// indata is the same array object the caller holds, so data the DLL writes into it is
        /// visible to the caller after the call.
        /// </summary>
        protected override int ReadSDA_int(int ear, byte[] outdata, byte[] indata, int preamblelen, int totallen)
        {
            return (int)readSDA.Invoke(null, new object[] { ear, outdata, indata, preamblelen, totallen });
        }

        /// <summary>
        /// Same argument order as ReadSDA: ear, the two buffers, then preamblelen and totallen.
        /// </summary>
        protected override int WriteSDA_int(int ear, byte[] outdata, byte[] indata, int preamblelen, int totallen)
        {
            return (int)writeSDA.Invoke(null, new object[] { ear, outdata, indata, preamblelen, totallen });
        }

        /// <summary>
        /// nbytes should not exceed indata's length, since the DLL receives only the array's
        /// address.
        /// </summary>
        protected override int ReadI2C_int(int ear, byte[] indata, int nbytes)
        {
            return (int)readI2C.Invoke(null, new object[] { ear, indata, nbytes });
        }

        /// <summary>
        /// outdata is sent as a pointer to its bytes, and nbytes tells the DLL how many to use.
        /// </summary>
        protected override int WriteI2C_int(int ear, byte[] outdata, int nbytes)
        {
            return (int)writeI2C.Invoke(null, new object[] { ear, outdata, nbytes });
        }

        /// <summary>
        /// devaddr is boxed as a byte, matching the stub's byte parameter.
        /// </summary>
        protected override int SetI2CDevAddr_int(byte devaddr)
        {
            return (int)setI2CDevAddr.Invoke(null, new object[] { devaddr });
        }

        protected override int SetI2CSlowMode_int(int enabled)
        {
            return (int)setI2CSlowMode.Invoke(null, new object[] { enabled });
        }

        /// <summary>
        /// timeoutInMs is forwarded as is; the value range is whatever the DLL accepts.
        /// </summary>
        protected override int SetI2CTimeout_int(int timeoutInMs)
        {
            return (int)setI2CTimeout.Invoke(null, new object[] { timeoutInMs });
        }

        /// <summary>
        /// Invokes the parameterless stub with an empty argument array.
        /// </summary>
        protected override int Close_int()
        {
            return (int)close.Invoke(null, new object[0]);
        }

        /// <summary>
        /// voltage is boxed as Int16, matching the stub's 16-bit parameter.
        /// </summary>
        protected override int HIPRO_SetPin5Voltage_int(Int16 voltage)
        {
            return (int)hiproSetPin5Voltage.Invoke(null, new object[] { voltage });
        }

        /// <summary>
        /// progs receives the count the DLL writes into slot 0.
        /// </summary>
        protected override int GU_GetNumberOfProgrammers_int(out int progs)
        {
            object[] parameters = new object[1];
            int returnval = (int)guGetNumberOfProgrammers.Invoke(null, parameters);
            progs = (int)parameters[0];
            return returnval;
        }

        protected override int GU_SelectProgrammer_int(int prog)
        {
            return (int)guSelectProgrammer.Invoke(null, new object[] { prog });
        }

        /// <summary>
        /// serialno is read from slot 0 after the call, as an int.
        /// </summary>
        protected override int GU_GetSerialNumber_int(out int serialno)
        {
            object[] parameters = new object[1];
            int returnval = (int)guGetSerialNumber.Invoke(null, parameters);
            serialno = (int)parameters[0];
            return returnval;
        }

        protected override int GU_GetDSPProgrammerVersion_int(out int version)
        {
            object[] parameters = new object[1];
            int returnval = (int)guGetDSPProgrammerVersion.Invoke(null, parameters);
            version = (int)parameters[0];
            return returnval;
        }

        /// <summary>
        /// hNOAHlink is boxed as a byte to match the stub's byte parameter.
        /// </summary>
        protected override int NL_ExternalLogin_int(byte hNOAHlink)
        {
            return (int)nlExternalLogin.Invoke(null, new object[] { hNOAHlink });
        }

        protected override int NL_ExternalLogout_int(byte hNOAHlink)
        {
            return (int)nlExternalLogout.Invoke(null, new object[] { hNOAHlink });
        }

        /// <summary>
        /// The marshaler converts image to a BSTR for the duration of the call, as set up in the
        /// constructor.
        /// </summary>
        protected override int NL_SetFirmwareImage_int(string image)
        {
            return (int)nlSetFirmwareImage.Invoke(null, new object[] { image });
        }

        /// <summary>
        /// msg is passed as the same object the caller holds, so text the DLL writes appears in
        /// that StringBuilder.
        /// </summary>
        protected override int GetErrorString_int(int errornumber, StringBuilder msg)
        {
            return (int)getErrorString.Invoke(null, new object[] { errornumber, msg });
        }

        /// <summary>
        /// error is read from slot 0 once the stub returns.
        /// </summary>
        protected override int GetLastProgrammerError_int(out int error)
        {
            object[] parameters = new object[1];
            int returnval = (int)getLastProgrammerError.Invoke(null, parameters);
            error = (int)parameters[0];
            return returnval;
        }

        /// <summary>
        /// msg is passed as the same object the caller holds, with its capacity as the buffer size,
        /// as in GetErrorString_int.
        /// </summary>
        protected override int GetProgrammerErrorString_int(int errornumber, StringBuilder msg)
        {
            return (int)getProgrammerErrorString.Invoke(null, new object[] { errornumber, msg });
        }

        /// <summary>
        /// Reads all three slots back after one call. For example, if the DLL writes 2, 5 and 1,
        /// then majorversion is 2, minorversion is 5 and patchversion is 1.
        /// </summary>
        protected override int GetDLLVersion_int(out int majorversion, out int minorversion, out int patchversion)
        {
            object[] parameters = new object[3];
            int returnval = (int)getDLLVersion.Invoke(null, parameters);
            majorversion = (int)parameters[0];
            minorversion = (int)parameters[1];
            patchversion = (int)parameters[2];
            return returnval;
        }

        /// <summary>
        /// msg receives the version text the DLL writes, copied back through the OutAttribute set
        /// on the stub's parameter.
        /// </summary>
        protected override int GetDLLVersionString_int(StringBuilder msg)
        {
            return (int)getDLLVersionString.Invoke(null, new object[] { msg });
        }

        /// <summary>
        /// Returns the native int directly; what that value means is decided by the DLL.
        /// </summary>
        protected override int IsProgrammerSupported_int(int programmer)
        {
            return (int)isProgrammerSupported.Invoke(null, new object[] { programmer });
        }

	}

}
