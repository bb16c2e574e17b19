/*
 * Declares a COM memory-allocator interface for calls through a native pointer; members must keep
 * this order, because calls bind by vtable slot.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace JALVIVIK.Windows.Forms
{
	#region IMalloc interop

	// IMalloc ole32 interop

	[ComImport,
	 Guid("00000002-0000-0000-C000-000000000046"),
	 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IMalloc
	{
		/// <summary>
		/// PreserveSig returns raw results, with no HRESULT-to-exception translation.
		/// </summary>
		[PreserveSig]
		IntPtr Alloc(
			[In]
			IntPtr cb);

		[PreserveSig]
		IntPtr Realloc(
			[In]
			IntPtr pv,
			[In]
			IntPtr cb);

		[PreserveSig]
		void Free(
			[In]
			IntPtr pv);

		[PreserveSig]
		IntPtr GetSize(
			[In]
			IntPtr pv);

		[PreserveSig]
		int DidAlloc(
			[In]
			IntPtr pv);

		[PreserveSig]
		void HeapMinimize();
	}

	#endregion

}
