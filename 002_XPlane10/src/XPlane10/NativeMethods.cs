/*
 * Declares the managed side of a native plugin interface: P/Invoke entry points into XPLM_64.dll
 * for data items, flight-loop scheduling, commands, menus, paths and messages, plus the delegate
 * shapes that native code calls back through, and small helpers that move ASCII text across raw
 * byte buffers. Handles from the library (data refs, commands, menus) are carried as 64-bit
 * integers and passed back unchanged to later calls. Each delegate given to a native registration
 * call becomes a Cdecl function pointer that the runtime does not keep alive for the native side,
 * so the caller must hold that same instance until the matching unregister call. Text goes out
 * through CharSet.Ansi string marshaling or ASCII byte arrays and comes back through
 * zero-terminated buffers read by GetString or ToAnsiString.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO.MemoryMappedFiles;

using System.Runtime.CompilerServices;

namespace XPlane10
{
	/// <summary>
	/// Every XPLM import here uses Cdecl and ANSI string marshaling; these must match the library's
	/// exports, or arguments and strings are misread.
	/// </summary>
	public static class NativeMethods
	{
		/// <summary>
		/// Milliseconds since system start, taken from kernel32 rather than XPLM; the 64-bit count
		/// does not wrap after about 49.7 days the way the 32-bit GetTickCount does.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "GetTickCount64", CallingConvention = CallingConvention.StdCall)]
		public static extern ulong GetTickCount64();

		/// <summary>
		/// Plugin IDs have the same int form that XPLMFindPluginBySignature returns and
		/// XPLMSendMessageToPlugin takes, so results can be compared with these two values.
		/// </summary>
		public static int XPLM_NO_PLUGIN_ID = -1;
		public static int XPLM_PLUGIN_XPLANE = 0;

		/// <summary>
		/// Native code receives this as a Cdecl function pointer, and both arguments arrive as raw
		/// pointers that the handler has to interpret itself.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void EnumerateCallback([In] IntPtr device, [In] IntPtr target);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMEnumerateFeatures([MarshalAs(UnmanagedType.FunctionPtr)] EnumerateCallback inEnumerator, IntPtr inRef);


		/// <summary>
		/// The signature string is copied to a zero-terminated ANSI buffer for the duration of the
		/// call only.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMFindPluginBySignature(string inSignature);

		/// <summary>
		/// inParam is passed through as a bare pointer, so whatever it points to must stay valid,
		/// and be pinned if managed (for example with fixed), until this call returns.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public unsafe static extern void XPLMSendMessageToPlugin(int inPlugin, XPLMMessageID inMessage, void* inParam);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMDebugString(string message);

		#region Data

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void ValueChangedCallback([In] long inRefCon);

		/// <summary>
		/// The library keeps the function pointer after this returns, so store this exact delegate
		/// instance in a field; XPLMUnshareData needs the same instance and refcon, and only the
		/// same instance marshals to the same pointer.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMShareData(string inDataName, XPLMDataTypeID inDataType, [MarshalAs(UnmanagedType.FunctionPtr)] ValueChangedCallback inNotificationFunc, long inNotificationRefcon);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMUnshareData(string inDataName, XPLMDataTypeID inDataType, [MarshalAs(UnmanagedType.FunctionPtr)] ValueChangedCallback inNotificationFunc, long inNotificationRefcon);

		/// <summary>
		/// The handle comes back as a pointer-sized long and feeds every typed get, set and type
		/// query below; nothing on the managed side checks it, so callers must test it before use.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern long XPLMFindDataRef(string inDataName);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMCanWriteDataRef(long inDataName);

		/// <summary>
		/// The returned enum tells which of the typed getters and setters below fits the item.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern XPLMDataTypeID XPLMGetDataRefTypes(long inDataName);

		#region

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMGetDatai(long inDataRef);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMSetDatai(long inDataRef, int inValue);

		/// <summary>
		/// Takes a raw pointer so callers can fill stack or pinned memory directly; that memory
		/// must hold at least inMax ints.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public unsafe static extern int XPLMGetDatavi(long inDataRef, int* outValues, int inOffset, int inMax);

		/// <summary>
		/// The array length is never checked against inMax, because the count is passed separately,
		/// so the array must contain at least inMax elements.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMSetDatavi(long inDataRef, int[] outValues, int inOffset, int inMax);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern float XPLMGetDataf(long inDataRef);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public unsafe static extern int XPLMGetDatavf(long inDataRef, float* outValues, int inOffset, int inMax);

		/// <summary>
		/// Binds the same native XPLMGetDatavf entry point with a managed array instead of a
		/// pointer, so callers need no unsafe code; [In, Out] keeps values written natively in the
		/// array after the call, and the array must hold at least inMax floats.
		/// </summary>
		[DllImport("XPLM_64.dll", EntryPoint = "XPLMGetDatavf", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMGetDatavf2(long inDataRef, [In, Out]float[] outValues, int inOffset, int inMax);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMSetDatavf(long inDataRef, float[] outValues, int inOffset, int inMax);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMSetDataf(long inDataRef, float inValue);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern double XPLMGetDatad(long inDataRef);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMSetDatad(long inDataRef, double inValue);

		/// <summary>
		/// Raw byte buffer with [In, Out] so native writes survive the call; when the bytes hold
		/// zero-terminated text, read them with ToAnsiString, which stops at the first zero.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMGetDatab(long inDataRef, [In, Out]byte[] outValues, int inOffset, int inMax);

		/// <summary>
		/// Pointer form of the same entry point, for filling unmanaged or fixed memory directly,
		/// such as a buffer later read with GetString.
		/// </summary>
		[DllImport("XPLM_64.dll", EntryPoint = "XPLMGetDatab", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public unsafe static extern int XPLMGetDatab2(long inDataRef, byte* outValues, int inOffset, int inMax);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMSetDatab(long inDataRef, byte[] inValues, int inOffset, int inMax);

		#endregion

		#endregion

		#region Processing

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern float XPLMGetElapsedTime();

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMGetCycleNumber();

		/// <summary>
		/// The handler's return value goes back to native code on every call, so it must always
		/// return normally; an exception escaping a reverse P/Invoke callback cannot cross into
		/// native code and ends the process.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate float XPLMFlightLoopCallback([In]float inElapsedSinceLastCall, [In] float inElapsedTimeSinceLastFlightLoop, [In] int inCounter, [In] long inRefcon);


		/// <summary>
		/// Registration, XPLMSetFlightLoopCallbackInterval and XPLMUnregisterFlightLoopCallback
		/// must all get the same delegate instance and refcon, because the pointer is the identity;
		/// that instance must stay referenced until unregistered, or the garbage collector can free
		/// the thunk while the library still calls it.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMRegisterFlightLoopCallback([MarshalAs(UnmanagedType.FunctionPtr)] XPLMFlightLoopCallback inFlightLoop, float inInterval, long inRefcon);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMUnregisterFlightLoopCallback([MarshalAs(UnmanagedType.FunctionPtr)] XPLMFlightLoopCallback inFlightLoop, long inRefcon);

		/// <summary>
		/// inRelativeToNow is an int used as a C-style flag: zero or nonzero.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMSetFlightLoopCallbackInterval([MarshalAs(UnmanagedType.FunctionPtr)]XPLMFlightLoopCallback inFlightLoop, float inInterval, int inRelativeToNow, long inRefcon);


		#endregion

		#region Commands

		/// <summary>
		/// Command handles, like data ref handles, are never checked here; callers must test the
		/// result before XPLMCommandOnce, XPLMCommandBegin or XPLMCommandEnd.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern long XPLMFindCommand(string inName);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMCommandOnce(long inCommand);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMCommandBegin(long inCommand);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern int XPLMCommandEnd(long inCommand);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern long XPLMCreateCommand(string inName, string inDescription);

		/// <summary>
		/// Follows the same delegate rule as flight loops: keep the instance alive and pass it,
		/// with the same inBefore and inRefcon, to XPLMUnregisterCommandHandler.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern long XPLMRegisterCommandHandler(long inCommand, [MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMCommandCallback_f inHandler, int inBefore, long inRefcon);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMUnregisterCommandHandler(long inCommand, [MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMCommandCallback_f inHandler, int inBefore, long inRefcon);
		#endregion

		#region Resources
		/// <summary>
		/// Both byte arrays are caller-allocated buffers filled with zero-terminated text; no
		/// length is passed, so they must be large enough for the longest name and path, and
		/// ToAnsiString reads them back.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMGetNthAircraftModel(Int32 inIndex, byte[] outFileName, byte[] outPath);
		#endregion

		#region Filesystem
		/// <summary>
		/// Same buffer contract as XPLMGetNthAircraftModel: a caller-sized byte array, filled
		/// without a length argument and decoded with ToAnsiString.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMGetSystemPath(byte[] outSystemPath);
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMGetPrefsPath(byte[] outPrefsPath);
		#endregion

		#region Versions
		/// <summary>
		/// All three results come back through out parameters, so no buffers are needed.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMGetVersions(out int outXPlaneVersion, out int outXPLMVersion, out int outHostID);
		#endregion

		#region Misc
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMSpeakString(string inString);

		/// <summary>
		/// Both values pass through as raw ints, so callers must supply the library's numeric
		/// codes.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMSimulateKeyPress(int inKeyType, int inKey);
		#endregion

		#region Data Access
		#region Callbacks
		/// <summary>
		/// Delegate shapes for native-to-managed calls made by command handlers and data accessors;
		/// each is Cdecl to match how the library calls back.
		/// </summary>
		public static class Callbacks
		{
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate int XPLMCommandCallback_f([In] long inCommand, [In] XPLMCommandPhase inPhase, [In] long inRefcon);

			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate int XPLMGetDatai_f([In] long inRefcon);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate void XPLMSetDatai_f([In] long inRefcon, [In] int inValue);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate float XPLMGetDataf_f([In] long inRefcon);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate void XPLMSetDataf_f([In] long inRefcon, [In] float inValue);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate double XPLMGetDatad_f([In] long inRefcon);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate void XPLMSetDatad_f([In] long inRefcon, [In] double inValue);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate int XPLMGetDatavi_f([In] long inRefcon,
						[In, Out] int[] outValues, // If this is NULL, you return the size  of the array.
						[In] int inOffset, // Zero for the whole array
						[In] int inCount);  // Ignored if outValues is Null
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate void XPLMSetDatavi_f([In] long inRefcon,
						[In] int[] inValues,
						[In] int inOffset,
						[In] int inCount);
			/// <summary>
			/// Unlike the other vector readers, outValues arrives as a raw IntPtr, so the handler
			/// must test it against IntPtr.Zero itself and write floats with unsafe code or
			/// Marshal.Copy, since a bare pointer carries no length for the marshaler.
			/// </summary>
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate int XPLMGetDatavf_f([In] long inRefcon,
						IntPtr outValues, // If this is NULL, you return the size  of the array.
						[In] int inOffset, // Zero for the whole array
						[In] int inCount);  // Ignored if outValues is Null
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate void XPLMSetDatavf_f([In] long inRefcon,
						[In] float[] inValues,
						[In] int inOffset,
						[In] int inCount);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate int XPLMGetDatavd_f([In] long inRefcon,
						[In, Out] double[] outValues, // If this is NULL, you return the size  of the array.
						[In] int inOffset, // Zero for the whole array
						[In] int inCount);  // Ignored if outValues is Null
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate void XPLMSetDatavd_f([In] long inRefcon,
						[In] double[] inValues,
						[In] int inOffset,
						[In] int inCount);
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate int XPLMGetDatab_f([In] long inRefcon,
						[In, Out] Byte[] outValues, // If this is NULL, you return the size  of the array.
						[In] int inOffset, // Zero for the whole array
						[In] int inCount);  // Ignored if outValues is Null
			[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
			public delegate void XPLMSetDatab_f([In] long inRefcon,
						[In] Byte[] inValues,
						[In] int inOffset,
						[In] int inCount);
		}
		#endregion

		/// <summary>
		/// Callbacks for unused types may be null, which marshals as a null function pointer; every
		/// non-null delegate must stay referenced until XPLMUnregisterDataAccessor runs with the
		/// returned handle, and inIsWritable is an int flag.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern long XPLMRegisterDataAccessor(
			string inDataName,
			XPLMDataTypeID inDataType,
			Int32 inIsWritable,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMGetDatai_f inReadInt,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMSetDatai_f inWriteInt,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMGetDataf_f inReadFloat,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMSetDataf_f inWriteFloat,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMGetDatad_f inReadDouble,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMSetDatad_f inWriteDouble,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMGetDatavi_f inReadIntArray,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMSetDatavi_f inWriteIntArray,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMGetDatavf_f inReadFloatArray,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMSetDatavf_f inWriteFloatArray,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMGetDatab_f inReadData,
			[MarshalAs(UnmanagedType.FunctionPtr)] Callbacks.XPLMSetDatab_f inWriteData,
			long inReadRefcon,
			long inWriteRefcon);

		/// <summary>
		/// Takes the handle returned by XPLMRegisterDataAccessor; only after this call may the
		/// accessor delegates be released.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMUnregisterDataAccessor(long inDataRef);
		#endregion

		#region Menu Access

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern Int64 XPLMFindPluginsMenu();

		/// <summary>
		/// Both refs arrive as opaque 64-bit values, so a single handler can dispatch on inItemRef.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void XPLMMenuHandlerCallback([In] Int64 inMenuRef, [In] Int64 inItemRef);

		/// <summary>
		/// The menu keeps the handler's pointer, so hold the delegate for as long as the menu
		/// exists, just as with other callbacks.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern Int64 XPLMCreateMenu(string inName, Int64 inParentMenu, Int32 inParentItem, [MarshalAs(UnmanagedType.FunctionPtr)] XPLMMenuHandlerCallback inHandler, Int64 inMenuRef);

		/// <summary>
		/// Returns the new item's index as an Int32; XPLMEnableMenuItem addresses items by that
		/// index, not by inItemRef.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern Int32 XPLMAppendMenuItem(Int64 inMenu, string inItemName, Int64 inItemRef, Int32 inForceEnglish);

		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMAppendMenuSeparator(Int64 inMenu);

		/// <summary>
		/// enabled is a C-style flag: zero disables the item, nonzero enables it.
		/// </summary>
		[DllImport("XPLM_64.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void XPLMEnableMenuItem(Int64 inMenu, Int32 index, Int32 enabled);

		#endregion

		#region ExtensionMethods

		/// <summary>
		/// ASCII encoding turns each character outside 0 to 127 into '?', a null value throws
		/// ArgumentNullException, and the result has no trailing zero byte.
		/// </summary>
		internal static byte[] GetAnsiString(string value)
		{
			return Encoding.ASCII.GetBytes(value);
		}

		/// <summary>
		/// Writes Value into native memory as at most 255 ASCII bytes plus a zero, so the target
		/// needs room for 256 bytes; "abc" writes 3 bytes and a zero at offset 3, while a
		/// 300-character string is cut to 255 bytes with the zero at offset 255.
		/// </summary>
		internal static unsafe void SetString(IntPtr bData, string Value)
		{
			byte* ptr = (byte*)bData.ToPointer();
			byte[] val = Encoding.ASCII.GetBytes(Value);
			for (int i = 0; i < Math.Min(val.Length, 255); i++)
			{
				ptr[i] = val[i];
			}
			// The terminator goes at the clamped length, so an empty string writes a single zero
			// at offset 0.
			ptr[Math.Min(val.Length, 255)] = 0;
		}

		/// <summary>
		/// Reads until the first zero byte and widens each byte straight to a char, so bytes 128 to
		/// 255 become the characters with the same code; bData must point at zero-terminated
		/// memory.
		/// </summary>
		internal static unsafe string GetString(IntPtr bData)
		{
			StringBuilder sb = new StringBuilder();
			byte* ptr = (byte*)bData.ToPointer();
			while (*ptr != 0)
				sb.Append((char)*ptr++);

			return sb.ToString();
		}

		/// <summary>
		/// The text up to the first zero byte (all of it without one), each byte widened to a char.
		/// </summary>
		internal static string ToAnsiString(this byte[] data)
		{
			// IndexOf returns -1 when there is no zero byte, and then the whole array is decoded;
			// for the bytes 'H','i',0,'x', end is 2 and the result is "Hi".
			int end = Array.IndexOf(data, (byte)0);
			return Encoding.Latin1.GetString(data, 0, end < 0 ? data.Length : end);
		}
		#endregion
	}
}
