/*
 * Revision store for circuit states. Save records an edit from a previous state to a current one,
 * and Undo, Redo and SetCurrentRevision each return a state string. It also holds the circuit's
 * name and folder.
 */
using System.Collections.Generic;

namespace Circuit
{
	public interface ICircuitRepository
	{
		string CurrentRevisionDump { get; }
		void Save(string editTitle, string previousState, string currentState);

		bool CanShare { get; }

		bool CanUndo { get; }
		bool CanRedo { get; }
		
		string Undo();
		string Redo();
		string SetCurrentRevision(RevisionHistoryItem item);
		IEnumerable<RevisionHistoryItem> GetUndoHistory(int maxItems);

	    string AppId { get; }
        string Name { get; set; }
        string Folder { get; set; }
	    IEnumerable<string> Folders { get; }
    }
}
