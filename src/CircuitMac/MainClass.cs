/*
 * Initializes AppKit first, then runs the Cocoa application's main loop.
 */
namespace CircuitMac
{
	class MainClass
	{
		public MainClass ()
		{
		}
		
		static void Main (string[] args)
		{
			MonoMac.AppKit.NSApplication.Init ();
			
			MonoMac.AppKit.NSApplication.Main (args);
		}
	}
}
