using System;

namespace Circuit
{
	/// <summary>
	/// Diagnostic output of the engine and the app, written to standard error.
	/// </summary>
	public static class Log
	{
		public static void WriteLine (object value)
		{
			Console.Error.WriteLine (value);
		}

		public static void WriteLine (string message)
		{
			Console.Error.WriteLine (message);
		}

		public static void WriteLine (string format, params object[] args)
		{
			Console.Error.WriteLine (format, args);
		}

		public static void Error (object error)
		{
			Console.Error.WriteLine ("ERROR: " + error);
		}
	}
}
