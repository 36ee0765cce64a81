/*
 * Opaque 32-byte sequential layout of a native C++ class; only its first eight bytes are declared.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Intel.Pabe.Factor
{
	[StructLayout(LayoutKind.Sequential, Size = 32)]
	[NativeCppClass]
	internal struct FidoProvider
	{
		private long M_vfptr;
	}
}
