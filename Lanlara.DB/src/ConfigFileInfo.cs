/*
 * Describes a stored configuration file and compares two descriptions by value, using name, size,
 * creation date and user name.
 */
using System;

namespace Lanlara.DB
{
    [Serializable]
    public class ConfigFileInfo
    {
        public string fileName;
        public int fileSize;
        public DateTime creationDate;
        public string userName;

        /// <summary>
        /// ReferenceEquals covers two nulls and the same object. The casts to object keep the null
        /// test from calling this operator again.
        /// </summary>
        public static bool operator ==(ConfigFileInfo a1, ConfigFileInfo a2)
        {
            if (ReferenceEquals(a1, a2))
            {
                return true;
            }
            if (((object)a1 == null) || ((object)a2 == null))
            {
                return false;
            }
            return a1.fileName == a2.fileName &&
                   a1.fileSize == a2.fileSize &&
                   a1.creationDate == a2.creationDate &&
                   a1.userName == a2.userName;
        }

        public static bool operator !=(ConfigFileInfo a1, ConfigFileInfo a2)
        {
            return !(a1 == a2);
        }

        public override bool Equals(object a1)
        {
            var other = a1 as ConfigFileInfo;
            return other != null && other == this;
        }

        /// <summary>
        /// XORs the hashes of the same four fields that == compares, with 0 for a null string, so
        /// equal values give equal hashes. Changing a field while the object is a hash key changes
        /// its hash.
        /// </summary>
        public override int GetHashCode()
        {
            return (fileName != null ? fileName.GetHashCode() : 0) ^
                   fileSize.GetHashCode() ^
                   creationDate.GetHashCode() ^
                   (userName != null ? userName.GetHashCode() : 0);
        }
    }
}
