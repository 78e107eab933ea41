/*
 * Describes the links stored in a named table from one anchor, Id1, to a list of anchors, Id2.
 * Equality and hashing look only at Id1, so two instances with the same Id1 count as equal
 * whatever their table or targets.
 */
using System;
using System.Collections.Generic;
using Lanlara.Xml;

namespace Lanlara.DB
{
    [Serializable]
    public class LinkInfo
    {
        #region Properties

        public CAnchor Id1 { get; private set; }

        public List<CAnchor> Id2 { get; private set; }

        public string LinksTableName { get; private set; }


        #endregion

        #region Constructor

        public LinkInfo(string linksTableName, CAnchor id1, List<CAnchor> id2)
        {
            LinksTableName = linksTableName;
            Id1 = id1;
            // Copies the caller's list, so later changes to that list do not reach this object.
            Id2 = new List<CAnchor>(id2);
        }

        #endregion

        #region Methods

        public static bool operator ==(LinkInfo a1, LinkInfo a2)
        {
            if (ReferenceEquals(a1, a2))
            {
                return true;
            }
            // The casts to object keep these null checks from calling this operator again.
            if (((object)a1 == null) || ((object)a2 == null))
            {
                return false;
            }
            // Uses CAnchor's == operator, and GetHashCode agrees with it by hashing Id1 alone.
            return (a1.Id1 == a2.Id1);
        }

        public static bool operator !=(LinkInfo a1, LinkInfo a2)
        {
            return !(a1 == a2);
        }

        public override bool Equals(object a1)
        {
            var other = a1 as LinkInfo;
            return (other != null) && (other == this);
        }

        public override int GetHashCode()
        {
            return Id1.GetHashCode();
        }

        #endregion
    }
}
