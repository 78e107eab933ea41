/*
 * Describes a change to a database record in serializable form: the anchor, table, dictionary,
 * client, DSN, a guid and the kind of event. The extended subclass adds XML, identity and column
 * values. Each class has a copy constructor that copies these fields, and column dictionaries are
 * copied rather than shared.
 */
using System;
using System.Collections.Generic;

using Lanlara.Xml;

namespace Lanlara.DB
{
	#region class RecordChangedHandlerArgs
	/// <summary>
	/// Данные о модификации записи в БД
	/// </summary>
	[Serializable]
	public class RecordChangedHandlerArgs
	{
		public readonly CAnchor				id;
		public readonly string				tableName;
		public readonly string				dictionaryName;
		public readonly Guid				clientId;
		public readonly string				dsnName;
		/// <summary>
		/// Unlike the other fields, eventId is not readonly, so the change kind can be reassigned
		/// after construction.
		/// </summary>
		public DatabaseConnection.DatabaseConnectionEvents eventId;			// Тип модификации
		public readonly Guid				selfGuid;			// Об упрощении следить гуид присланный параметром

		#region Constructors

		public RecordChangedHandlerArgs(CAnchor anc, String table, String dictionary, Guid client, String dsn, Guid sGuid, DatabaseConnection.DatabaseConnectionEvents ev)
		{
			this.id					= anc;
			this.tableName			= table;
			this.dictionaryName		= dictionary;
			this.clientId			= client;
			this.eventId			= ev;
			this.dsnName			= dsn;
			this.selfGuid			= sGuid;
		}

		/// <summary>
		/// Copies field by field, so arg must be non-null because its members are read directly.
		/// </summary>
		public RecordChangedHandlerArgs(RecordChangedHandlerArgs arg)
		{
			id				= arg.id;
			tableName		= arg.tableName;
			dictionaryName	= arg.dictionaryName;
			clientId		= arg.clientId;
			dsnName			= arg.dsnName;
			eventId			= arg.eventId;
			selfGuid		= arg.selfGuid;
		}

		#endregion

		#region overrides

		/// <summary>
		/// Returns only the anchor's text, and a null id throws NullReferenceException.
		/// </summary>
		public override String ToString() 
		{
			return id.ToString();
		}
		#endregion
	}
	#endregion

	#region class RecordChangedExHandlerArgs : RecordChangedHandlerArgs
	/// <summary>
	/// Данные о модификации записи в БД. Расширенный вариант
	/// </summary>
	[Serializable]
	public class RecordChangedExHandlerArgs : RecordChangedHandlerArgs
	{
		public string								xmlData;
		public string								identity;
		public Dictionary<String, String>			columns;

		#region Constructors

		public RecordChangedExHandlerArgs(CAnchor anc, String table, String dictionary, Guid client, String dsn, Guid sGuid, String xml, String ident, Dictionary<String, String> columns, DatabaseConnection.DatabaseConnectionEvents ev)
			: base(anc, table, dictionary, client, dsn, sGuid, ev)
		{
			this.xmlData	= xml;
			this.identity	= ident;
			// A new dictionary is built so later edits to the caller's dictionary do not reach
			// these args, and a null argument leaves columns null.
			if (columns != null)
				this.columns = new Dictionary<string, string>(columns);
		}

		public RecordChangedExHandlerArgs(RecordChangedExHandlerArgs arg)
			:base(arg)
		{
			if (arg != null)
			{
				xmlData = arg.xmlData;
				identity = arg.identity;
				// Columns are copied here in the same way as in the main constructor.
				if (arg.columns != null)
					columns = new Dictionary<string, string>(arg.columns);
			}
		}

		#endregion
	}
	#endregion
}
