// Stands in for the vImage binding of Xamarin.Mac's Accelerate namespace. The program names it only
// so that the linker keeps Accelerate; it never converts images with it.
using System;

namespace Accelerate
{
	public enum vImageError : long
	{
	}

	[Flags]
	public enum vImageFlags : uint
	{
	}

	public struct vImageBuffer
	{
	}

	public static class vImage
	{
		public static vImageError MatrixMultiplyARGB8888 (ref vImageBuffer src, ref vImageBuffer dest, short[] matrix, int divisor, short[] preBias, int[] postBias, vImageFlags flags)
		{
			throw new NotSupportedException ("vImage is not part of the stand-in.");
		}
	}
}
