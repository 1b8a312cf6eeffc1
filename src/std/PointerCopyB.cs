/*
 * A 24-byte sequential native value type whose CopyFrom copies one instance into another by
 * handing both pointers to Module1.ushCopyNativeValue.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace std
{
	[DebugInfoInPDB]
	[MiscellaneousBits(64)]
	[NativeCppClass]
	[StructLayout(LayoutKind.Sequential, Size = 24)]
	internal struct PointerCopyB
	{
		[SpecialName]
		public unsafe static void CopyFrom(PointerCopyB* destination, PointerCopyB* source)
		{
			Module1.ushCopyNativeValue(destination, source);
		}
	}
}
