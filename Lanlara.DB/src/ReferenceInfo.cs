/*
 * Describes a record reference as an anchor with its dictionary name, and ReferencesInfo gathers
 * the references of one record.
 */
using System;
using System.Collections.Generic;
using Lanlara.Xml;

namespace Lanlara.DB
{
    [Serializable]
    public class ReferenceInfo
    {
        public ReferenceInfo(CAnchor id, String dictionary)
        {
            Id = id;
            Dictionary = dictionary;
        }

        public static bool operator ==(ReferenceInfo a1, ReferenceInfo a2)
        {
            if (ReferenceEquals(a1, a2))
            {
                return true;
            }
            if (((object)a1 == null) || ((object)a2 == null))
            {
                return false;
            }
            // Equality looks only at Id, through CAnchor's == operator. The dictionary name is
            // ignored, so two references with the same Id in different dictionaries are equal.
            return a1.Id == a2.Id;
        }

        public static bool operator !=(ReferenceInfo a1, ReferenceInfo a2)
        {
            return !(a1 == a2);
        }

        public override bool Equals(object a1)
        {
            var other = a1 as ReferenceInfo;
            return other != null && other == this;
        }

        public override int GetHashCode()
        {
            // Hashes Id alone, matching what == compares.
            return Id.GetHashCode();
        }


        public CAnchor Id { get; private set; }
        public String Dictionary { get; private set; }
    }


    [Serializable]
    public class ReferencesInfo
    {
        public ReferencesInfo(CAnchor id, string dictionary)
        {
            Record = new ReferenceInfo(id, dictionary);
            // Starts with an empty reference list. The setters are private, so the record and the
            // list object are fixed after construction, while the list's contents can still
            // change.
            References = new UniqueList<ReferenceInfo>();
        }

        public ReferenceInfo Record { get; private set; }

        public UniqueList<ReferenceInfo> References { get; private set; }
    }
}
