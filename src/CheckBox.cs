/*
 * Holds one read-write checked flag, which starts false unless a value is passed to the
 * constructor.
 */
using AppKit;
using Foundation;
using ObjCRuntime;
using CoreGraphics;

using Circuit;

namespace Circuit {
	// Checkbox
	public class CheckBox{
		
		public CheckBox(bool check){
			Checked = check;
		}
		
		public CheckBox(){
			Checked = false;
		}
		
		public bool Checked {get;set;}
	}
	
}
