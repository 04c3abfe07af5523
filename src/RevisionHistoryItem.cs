using System;

namespace Circuit
{
    /// <summary>
    /// One entry in the undo history list shown to the user.
    /// </summary>
    public class RevisionHistoryItem
    {
        public RevisionHistoryItem()
        {
        }

        /// <summary>
        /// Gets or sets the item title.
        /// </summary>
        /// <value>The item title.</value>
        public string Title {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the time when this item was created.
        /// </summary>
        /// <value>The time.</value>
        public DateTime Time {
            get;
            set;
        }

        /// <summary>
        /// Is this item active (colored)?
        /// </summary>
        /// <value><c>true</c> if this instance is active; otherwise, <c>false</c>.</value>
        public bool IsActive {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets an application-defined tag that indicates the Undo type.
        /// This tag can be used to provide a specialized user interface.
        /// </summary>
        /// <value>The tag.</value>
        public object Tag {
            get;
            set;
        }
    }
}
