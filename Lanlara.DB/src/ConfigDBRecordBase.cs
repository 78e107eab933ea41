/*
 * Holds a configuration record and carries it through .NET binary serialization by packing its
 * fields into protobuf-net byte arrays. The base record writes its members under the key "0". The
 * derived record lets the base write "0" and then writes a whole copy of itself under "1". Reading
 * follows the same chain: the protected (info, context) constructor calls the virtual Deserialize,
 * which restores the base fields from "0" and, for ConfigDBRecord, the table name and flags from
 * "1". The copy constructors give the copy its own maps while sharing the records listed in them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Lanlara.Xml;
using ProtoBuf;

namespace Lanlara.DB
{
    [ProtoContract]
    [Serializable]
    public class ConfigDBRecordBase : ISerializable
    {
        [ProtoMember(1)]
        public CAnchor Id;
        [ProtoMember(2)]
        public string xml;
        [ProtoMember(3)]
        public string identity;
        [ProtoMember(4)]
        public string dictionary;
        [ProtoMember(5)]
        public bool favorite;
        [ProtoMember(6)]
        public int version;
        [ProtoMember(7)]
        public Dictionary<string, string> columns;
        [ProtoMember(8)]
        public Dictionary<string, List<ConfigDBRecordBase>> linkedRecords;
        [ProtoMember(9)]
        public DateTime creationDate;

        public ConfigDBRecordBase()
        {
            creationDate = DateTime.MinValue;
            columns = new Dictionary<string, string>();
        }

        public ConfigDBRecordBase(ConfigDBRecordBase copy)
        {
            Copy(copy);
        }

        /// <summary>
        /// Copies every field from copy. The columns map, the linked-record map and each of its
        /// lists are new objects, so adding or removing entries doesn't touch copy, while the
        /// records inside the lists are shared. copy.columns must not be null, and neither may any
        /// list in copy.linkedRecords, because the collection copy constructors reject null.
        /// </summary>
        protected void Copy(ConfigDBRecordBase copy)
        {
            Id = copy.Id;
            xml = copy.xml;
            identity = copy.identity;
            dictionary = copy.dictionary;
            favorite = copy.favorite;
            version = copy.version;
            columns = new Dictionary<string, string>(copy.columns);
            creationDate = copy.creationDate;
            linkedRecords = copy.linkedRecords != null
                ? new Dictionary<string, List<ConfigDBRecordBase>>(copy.linkedRecords.Count)
                : null;
            if (linkedRecords != null && copy.linkedRecords != null)
            {
                foreach (var f in copy.linkedRecords)
                {
                    linkedRecords.Add(f.Key, new List<ConfigDBRecordBase>(f.Value));
                }
            }
        }

        protected virtual void Serialize(SerializationInfo info)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                ConfigDBRecordBase copy = new ConfigDBRecordBase(this);
                // protobuf-net writes no entries for an empty map. The parameterless constructor
                // also leaves linkedRecords null, so an empty map would read back as null. The
                // single "-1" entry with a null list marks "present but empty" so that Deserialize
                // can restore it.
                if (linkedRecords != null && linkedRecords.Count == 0)
                {
                    // Written to the copy, so this record's own map stays empty.
                    copy.linkedRecords.Add("-1", null);
                    Serializer.Serialize(stream, copy);
                }
                else
                {
                    Serializer.Serialize(stream, copy);
                }
                info.AddValue("0", stream.ToArray());
            }
        }

        protected virtual void Deserialize(SerializationInfo info)
        {
            byte[] data = (byte[])info.GetValue("0", typeof (byte[]));
            using (MemoryStream stream = new MemoryStream(data))
            {
                ConfigDBRecordBase record = (ConfigDBRecordBase)Serializer.Deserialize(typeof (ConfigDBRecordBase), stream);
                // Turns the "-1" marker back into an empty map. This must happen before Copy,
                // which copies each list and would reject the marker's null list.
                if (record.linkedRecords != null && record.linkedRecords.Count == 1 && record.linkedRecords.ContainsKey("-1"))
                {
                    record.linkedRecords = new Dictionary<string, List<ConfigDBRecordBase>>();
                }
                // Inside this class Copy resolves to the base overload, so only the base fields
                // are taken here.
                Copy(record);
            }
        }

        protected ConfigDBRecordBase(SerializationInfo info, StreamingContext context)
        {
            Deserialize(info);
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            Serialize(info);
        }
    }

    [ProtoContract]
    [Serializable]
    public class ConfigDBRecord : ConfigDBRecordBase
    {
        [ProtoMember(11)]
        private string _tableName; // no direct access

        [ProtoMember(12)]
        public bool isMainDictionary;
        /// <summary>
        /// protobuf-net leaves out a member equal to its DefaultValue, so a true is never written.
        /// The parameterless constructor sets checkIdentity and backup to true so that an omitted
        /// value reads back as true.
        /// </summary>
        [ProtoMember(13), DefaultValue(true)]
        public bool checkIdentity;
        [ProtoMember(14)]
        public string userName;
        [ProtoMember(15), DefaultValue(true)]
        public bool backup;
        [ProtoMember(16)]
        public DateTime modificationDate;
        [ProtoMember(17)]
        public Dictionary<string, string> additionalColumns;

        public string tableName
        {
            get
            {
                return _tableName;
            }
            set
            {
                dictionary = value;
                _tableName = DatabaseUtil.GetTableName(value);
            }
        }

        public ConfigDBRecord()
        {
            modificationDate = DateTime.MinValue;
            checkIdentity = true;
            backup = true;
            additionalColumns = new Dictionary<string, string>();
        }

        /// <summary>
        /// base.Copy and then the derived Copy, which copies the table name and keeps dictionary.
        /// </summary>
        public ConfigDBRecord(ConfigDBRecord copy)
        {
            base.Copy(copy);
            Copy(copy);
        }

        /// <summary>
        /// Builds a derived record from a plain base record. Overload resolution picks the base
        /// Copy, then the tableName setter derives _tableName from the source's dictionary. This
        /// constructor doesn't call the parameterless one, so checkIdentity and backup stay false
        /// and additionalColumns has to be created here.
        /// </summary>
        public ConfigDBRecord(ConfigDBRecordBase copy)
        {
            Copy(copy);
            tableName = copy.dictionary;
            additionalColumns = new Dictionary<string, string>();
        }

        protected void Copy(ConfigDBRecord copy)
        {
            _tableName = copy._tableName;
            isMainDictionary = copy.isMainDictionary;
            checkIdentity = copy.checkIdentity;
            userName = copy.userName;
            backup = copy.backup;
            modificationDate = copy.modificationDate;
            additionalColumns = new Dictionary<string, string>(copy.additionalColumns);
        }
        
        protected override void Serialize(SerializationInfo info)
        {
            base.Serialize(info);
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, new ConfigDBRecord(this));
                info.AddValue("1", stream.ToArray());
            }
        }

        protected override void Deserialize(SerializationInfo info)
        {
            // The order matters. The base call restores Id, xml, columns and the other base fields
            // from "0", then the derived Copy sets only the fields declared in ConfigDBRecord from
            // "1".
            base.Deserialize(info);
            byte[] data = (byte[])info.GetValue("1", typeof (byte[]));
            using (MemoryStream stream = new MemoryStream(data))
            {
                Copy((ConfigDBRecord) Serializer.Deserialize(typeof (ConfigDBRecord), stream));
            }
        }

        protected ConfigDBRecord(SerializationInfo info, StreamingContext context)
        {
            Deserialize(info);
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            Serialize(info);
        }
    }
}
