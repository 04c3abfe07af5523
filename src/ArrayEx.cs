/*
 * Allocates a jagged array of m rows, each holding n default elements.
 */
namespace Circuit {
	public static class ArrayEx
	{
		public static T[][] New<T> (int m, int n)
		{
			var arr = new T[m][];
			for (var i = 0; i < m; i++)
				arr[i] = new T[n];

			return arr;
		}
	}
}
