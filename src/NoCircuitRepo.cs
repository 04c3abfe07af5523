using System;
using System.Linq;
using System.Collections.Generic;
using Circuit;

namespace Circuit
{
    /// <summary>
    /// In-Memory repository that only keeps the latest state and has no Undo/Redo history.
    /// </summary>
    public class NoCircuitRepo : ICircuitRepository
    {
        /// <summary>
        /// Holds only the last saved state, so undo, redo and revision jumps all return it
        /// unchanged.
        /// </summary>
        string _lastState = "";
        /// <summary>
        /// Fixed folder list; it cannot be changed.
        /// </summary>
        string[] _folders = new[] { "Home", "Trash" };

        public NoCircuitRepo()
        {
            AppId = "";
            Name = "";
            Folder = "";
        }

        /// <summary>
        /// Gets or sets the Application (not repository) Id that owns this item.
        /// The AppId is specified by the user of a repository.
        /// </summary>
        /// <value>The app id.</value>
        public string AppId { get; set; }

        /// <summary>
        /// Gets or sets the name of this Repository instance's circuit.
        /// The setter should just store this value, but it can take other actions to make the repository persistent.
        /// </summary>
        /// <value>The name of the current circuit.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the folder for the current item.
        /// The value can be a path if the repository supports paths.
        /// </summary>
        /// <value>The current folder.</value>
        public string Folder { get; set; }

        public IEnumerable<string> Folders { get { return _folders; } }

        /// <summary>
        /// Gets the state of the circuit at the current revision.
        /// </summary>
        /// <value>The Circuit dump of the current revision.</value>
        public string CurrentRevisionDump {
            get { return _lastState; }
        }

        /// <summary>
        /// Stores the current state of the circuit.
        /// </summary>
        public virtual void Save(string editTitle, string previousState, string currentState)
        {
            _lastState = currentState;
        }

        public bool CanShare { get; set; }

        /// <summary>
        /// Undo this circuit.
        /// </summary>
        public string Undo()
        {
            return _lastState;
        }

        /// <summary>
        /// Redo this circuit.
        /// </summary>
        public string Redo()
        {
            return _lastState;
        }

        /// <summary>
        /// The item is ignored because there is no history to jump to.
        /// </summary>
        public string SetCurrentRevision(RevisionHistoryItem item)
        {
            return _lastState;
        }

        /// <summary>
        /// Determines whether this instance can undo the current circuit.
        /// </summary>
        /// <returns><c>true</c> if this instance can undo; otherwise, <c>false</c>.</returns>
        public bool CanUndo { get { return false; } }

        /// <summary>
        /// Determines whether this instance can redo the current circuit.
        /// </summary>
        /// <returns><c>true</c> if this instance can redo; otherwise, <c>false</c>.</returns>
        public bool CanRedo { get { return false; } }

        /// <summary>
        /// Gets a collection that represents all the Undo history of the circuit
        /// </summary>
        /// <returns>The list of all the changes of the circuit.</returns>
        public IEnumerable<RevisionHistoryItem> GetUndoHistory(int maxItems)
        {
            // Always empty, matching CanUndo and CanRedo being false.
            return Enumerable.Empty<RevisionHistoryItem>();
        }


        /// <summary>
        /// Optional hook for loading subcircuits; with none set, GetSubcircuitDump returns null.
        /// </summary>
        public Func<string, CircuitDump> GetSubcircuitDumpFunc;

        public virtual CircuitDump GetSubcircuitDump(string circuitPath)
        {
            return GetSubcircuitDumpFunc == null ? null : GetSubcircuitDumpFunc (circuitPath);
        }
    }
}
