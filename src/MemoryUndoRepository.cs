using System;
using System.Linq;
using System.Collections.Generic;
using Circuit;

namespace Circuit
{
    /// <summary>
    /// In-Memory repository that supports Undo/Redo.
    /// To create a 'real' repository you can override Commit, which is invoked each time the state changes.
    /// </summary>
    public class MemoryUndoRepository : ICircuitRepository
    {
        string _name = "";
        string _folder = "Home";

        /// <summary>
        /// Revisions oldest first; _currentItemIndex points at the state shown, and entries after
        /// it are redo steps.
        /// </summary>
        List<Item> _history = new List<Item>();
        int _currentItemIndex = -1;

        protected List<string> _folders = new List<string >{ "Home" };

        /// <summary>
        /// Create a new repository with an initial dump.
        /// </summary>
        public MemoryUndoRepository (string dump)
        {
            AppId = Uuid.NewUuid();
            AddRevision ("Initial Circuit", dump);
        }

        /// <summary>
        /// Create a new repository as a clone of another repository.
        /// </summary>
        public MemoryUndoRepository(ICircuitRepository orig)
        {
            // Copies only the current state, not the original's history, then commits it so a
            // subclass can persist the clone.
            AppId = orig.AppId;
            Name = orig.Name;
            Folder = orig.Folder;
            // Replaces the default "Home" list with the original's folders.
            _folders.Clear ();
            _folders.AddRange (orig.Folders);
            var dump = orig.CurrentRevisionDump;
            AddRevision ("Initial Circuit", dump);
            Commit (dump);
        }

        int LatestItemIndex
        {
            get { return _history.Count-1; }
        }

        /// <summary>
        /// Gets the state of the circuit at the current revision.
        /// </summary>
        /// <value>The Circuit dump of the current revision.</value>
        public string CurrentRevisionDump {
            // Valid because every constructor adds a revision, so the index is never -1 here.
            get { return _history[_currentItemIndex].State; }
        }

        /// <summary>
        /// Adds a new revision and commits it when the state has changed.
        /// </summary>
        public void Save(string editTitle, string previousState, string currentState)
        {
            // Unchanged saves add no revision and no commit.
            if (previousState != currentState) {
                AddRevision (editTitle, currentState);
                Commit (currentState);
            }
        }

        void AddRevision(string editTitle, string currentState)
        {
            var newItem = new Item {
                State = currentState,
                Title = editTitle,
                Time = DateTime.UtcNow,
                IsActive = true
            };

            // Saving after undo drops the redo entries, e.g. history of 5 at index 2 keeps 3 items
            // before adding the new one.
            if (_currentItemIndex >= 0 && _currentItemIndex != LatestItemIndex) {
                _history.RemoveRange (_currentItemIndex + 1, _history.Count - (_currentItemIndex + 1));
            }

            _history.Add (newItem);
            // The new revision always becomes current.
            _currentItemIndex = LatestItemIndex;
        }

        /// <summary>
        /// Subclasses of MemoryUndoRepository can override this function
        /// to complete the requirements of a particular repository type.
        /// This function will be called for every change to the circuit.
        /// Example Commit functions might:
        /// 	- persist all changes to disk.
        /// 	Revert those changes if they fail
        /// 	- Commit changes to a source database or source control
        /// </summary>
        /// <param name="state">The new circuit dump of the committed circuit.</param>
        protected virtual void Commit(string state)
        {
        }

        public bool CanShare {
            get;
            set;
        }

        /// <summary>
        /// Undo this circuit.
        /// </summary>
        public string Undo()
        {
            // Undo at the first revision stays there but still commits and returns that state.
            if (_currentItemIndex > 0) {
                _currentItemIndex--;
            }
            var newState = _history[_currentItemIndex].State;
            Commit (newState);
            return newState;
        }

        /// <summary>
        /// Redo this circuit.
        /// </summary>
        public string Redo()
        {
            // Redo at the latest revision stays there but still commits and returns that state.
            if (_currentItemIndex < LatestItemIndex) {
                _currentItemIndex++;
            }
            var newState = _history[_currentItemIndex].State;
            Commit (newState);
            return newState;
        }

        public string SetCurrentRevision(RevisionHistoryItem item)
        {
            // Only items this repository handed out cast to Item; any other subclass throws here.
            var hi = (Item)item;
            var i = _history.IndexOf(hi);
            // An item not found in the history, such as one dropped by a later save, leaves the
            // current revision unchanged and skips the commit.
            if (0 <= i && i <= LatestItemIndex) {
                _currentItemIndex = i;
                var newState = _history[_currentItemIndex].State;
                Commit(newState);
                return newState;
            }
            return _history[_currentItemIndex].State;
        }

        /// <summary>
        /// Gets a collection that represents all the Undo history of the circuit
        /// </summary>
        /// <returns>The list of all the changes of the circuit.</returns>
        public IEnumerable<RevisionHistoryItem> GetUndoHistory(int maxItems)
        {
            // Newest first by creation time, at most maxItems entries.
            return _history.OrderByDescending (h => h.Time).Select (h => ((RevisionHistoryItem)h)).Take(maxItems);
        }

        /// <summary>
        /// Determines whether this instance can undo the current circuit.
        /// </summary>
        /// <returns><c>true</c> if this instance can undo; otherwise, <c>false</c>.</returns>
        public bool CanUndo {
            get { return _currentItemIndex > 0; }
        }

        /// <summary>
        /// Determines whether this instance can redo the current circuit.
        /// </summary>
        /// <returns><c>true</c> if this instance can redo; otherwise, <c>false</c>.</returns>
        public bool CanRedo {
            get { return _currentItemIndex < LatestItemIndex; }
        }


        #region ICircuitRepository

        /// <summary>
        /// Gets or sets the Application (not repository) Id that owns this item.
        /// The AppId is specified by the user of a repository.
        /// </summary>
        /// <value>The app id.</value>
        public string AppId {
            get;
            // Only this class or subclasses can set the id; new repositories get a fresh id,
            // clones keep the original's.
            protected set;
        }
            
        /// <summary>
        /// Gets or sets the name of this Repository instance's circuit.
        /// The setter should just store this value, but it can take other actions to make the repository persistent.
        /// </summary>
        /// <value>The name of the current circuit.</value>
        public virtual string Name { 
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the folder for the current item.
        /// The value can be a path if the repository supports paths.
        /// </summary>
        /// <value>The current folder.</value>
        public virtual string Folder { 
            get { return _folder; }
            set { _folder = value; }
        }

        public IEnumerable<string> Folders { get { return _folders; } }


        public virtual CircuitDump GetSubcircuitDump(string circuitPath)
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Adds the saved dump to the public history entry without exposing it to callers.
        /// </summary>
        class Item : RevisionHistoryItem
        {
            public string State { get; set; }
        }
    }
}
