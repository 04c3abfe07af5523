// Stands in for Foundation.NSSearchPath of Xamarin.Mac: the user's Application Support folder is
// this system's per-user data folder (XDG_DATA_HOME, else ~/.local/share).
using System;

namespace Foundation
{
	public enum NSSearchPathDirectory : ulong
	{
		ApplicationSupportDirectory = 14,
	}

	[Flags]
	public enum NSSearchPathDomain : ulong
	{
		User = 1,
	}

	public static class NSSearchPath
	{
		public static string[] GetDirectories (NSSearchPathDirectory directory, NSSearchPathDomain domainMask, bool expandTilde = true)
		{
			return new [] { Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify) };
		}
	}
}
