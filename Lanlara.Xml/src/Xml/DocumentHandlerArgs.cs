/*
 * Carries the arguments for document events: saving, saved and closing, node value changes, node
 * and reference additions or removals, reference retargeting, undo and unlock. Most derive from
 * CancellableHandlerArgs; UndoInformation and the saved and unlocked arguments do not. The two
 * reference argument types can be built only inside this assembly, through internal constructors
 * that set all of their fields at once. The other types are created empty and filled field by
 * field.
 */
using System.Collections.Generic;

namespace Lanlara.Xml
{
    /// <summary>
    /// Pairs the previous text value with an optional previous node; OldNode stays null when only a
    /// value is recorded.
    /// </summary>
    public class UndoInformation
    {
        public UndoInformation(string oldValue, XmlNodeCM oldNode = null)
        {
            OldValue = oldValue;
            OldNode = oldNode;
        }

        /// <summary>
        /// The setters are private, so an instance cannot change after construction.
        /// </summary>
        public string OldValue { get; private set; }

        public XmlNodeCM OldNode { get; private set; }
    }

    public class DocumentSavingHandlerArgs : CancellableHandlerArgs
    {
        public string FileName;
    }

    public class DocumentSavedHandlerArgs
    {
        public string FileName;
        public List<CAnchor> records;
    }

    public class DocumentClosingHandlerArgs : CancellableHandlerArgs
    {
    }

    public class NodeChangingHandlerArgs : CancellableHandlerArgs
    {
        public XmlNodeCM Node;
        public string NewValue;

        public bool LockNode;
    }

    public class NodeAddingRemovingHandlerArgs : CancellableHandlerArgs
    {
        public XmlNodeCM ParentNode;
        public XmlNodeCM Node;
    }

    public class ReferenceChangingHandlerArgs : CancellableHandlerArgs
    {
        public XmlNodeCM Reference;
        public XmlNodeCM NewRecord;
        public CAnchor CurrentRecordAnchor;
        public CAnchor NewRecordAnchor;

        internal ReferenceChangingHandlerArgs(XmlNodeCM reference, XmlNodeCM newRecord, CAnchor currentRecordAnchor, CAnchor newRecordAnchor)
        {
            Reference = reference;
            NewRecord = newRecord;
            CurrentRecordAnchor = currentRecordAnchor;
            NewRecordAnchor = newRecordAnchor;
        }
    }

    public class ReferenceAddingRemovingHandlerArgs : CancellableHandlerArgs
    {
        public XmlNodeCM ReferencesCollection;
        public XmlNodeCM Record;
        public CAnchor RecordAnchor;

        internal ReferenceAddingRemovingHandlerArgs(XmlNodeCM referencesCollection, XmlNodeCM record, CAnchor recordAnchor)
        {
            ReferencesCollection = referencesCollection;
            Record = record;
            RecordAnchor = recordAnchor;
        }
    }


    public class NodeUndoingHandlerArgs : CancellableHandlerArgs
    {
        public XmlNodeCM Node;
        /// <summary>
        /// The snapshot to restore, as described by UndoInformation.
        /// </summary>
        public UndoInformation Info;
    }

    public class NodeUnlockedHandlerArgs
    {
        public XmlNodeCM Node;
        public bool UnlockAll;
    }
}
