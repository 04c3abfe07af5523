// Stands in for Foundation.NSUndoManager of Xamarin.Mac: registrations made during one pass of the
// main loop form one undo group; undo and redo send each registered selector with its argument.
using System;
using System.Collections.Generic;
using ObjCRuntime;

namespace Foundation
{
	public class NSUndoManager : NSObject
	{
		internal NSUndoManager () { }

		class Group
		{
			public int Event;
			public readonly List<(NSObject target, string selector, NSObject arg)> Actions = new List<(NSObject, string, NSObject)> ();
		}

		readonly List<Group> undoStack = new List<Group> ();
		readonly List<Group> redoStack = new List<Group> ();
		Group current;

		bool IsUndoing, IsRedoing;

		public void RegisterUndoWithTarget (NSObject target, Selector selector, NSObject anObject)
		{
			var stack = IsUndoing ? redoStack : undoStack;
			if (current == null || current.Event != MainLoop.EventNumber || !stack.Contains (current)) {
				current = new Group { Event = MainLoop.EventNumber };
				stack.Add (current);
			}
			current.Actions.Add ((target, selector.Name, anObject));
			if (!IsUndoing && !IsRedoing)
				redoStack.Clear ();
		}

		/// <summary>The stand-in's menus show no action names, so the name is not kept.</summary>
		public void SetActionName (string actionName)
		{
		}

		internal void Undo ()
		{
			Replay (undoStack, () => IsUndoing = true, () => IsUndoing = false);
		}

		internal void Redo ()
		{
			Replay (redoStack, () => IsRedoing = true, () => IsRedoing = false);
		}

		void Replay (List<Group> stack, Action begin, Action end)
		{
			if (stack.Count == 0)
				return;
			var g = stack [stack.Count - 1];
			stack.RemoveAt (stack.Count - 1);
			current = null;
			begin ();
			try {
				for (var i = g.Actions.Count - 1; i >= 0; i--)
					Messaging.Send (g.Actions [i].target, g.Actions [i].selector, g.Actions [i].arg);
			} finally {
				end ();
				current = null;
			}
		}
	}
}
