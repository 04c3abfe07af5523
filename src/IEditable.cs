/*
 * Editing session with begin and end calls around reading and writing EditInfo values.
 */
using System.Collections.Generic;

namespace Circuit
{
    public interface IEditable
    {
        string Name { get; }
        void BeginEdit(string name);
        IEnumerable<EditInfo> EditValues { get; }
        void SetEditValue(EditInfo val);
        EditInfo GetEditValue(object element, int index);
        void EndEdit();
    }
}
