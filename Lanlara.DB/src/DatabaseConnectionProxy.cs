using System;

namespace Lanlara.DB
{
	public class DatabaseConnectionProxy : MarshalByRefObject
	{

		/// <summary>
		/// Static, so every proxy in this domain returns the first connection stored.
		/// </summary>
		private static DatabaseConnection instance;

		/// <summary>
		/// Проксирует объект DatabaseConnection в другой домен
		/// </summary>
		public DatabaseConnectionProxy()
		{
			if (instance == null)
				instance = DatabaseConnection.Instance;   //Singleton Pattern from DatabaseConnection
		}

		/// <summary>
		/// Создает proxy из объекта DatabaseConnection
		/// </summary>
		public DatabaseConnectionProxy(DatabaseConnection connection)
		{
			// A connection passed after the first proxy was created is ignored.
			if (instance == null)
				instance = connection;   // Singleton Pattern from DatabaseConnection
		}

		/// <summary>
		/// Null lease means no lifetime expiry, so remote callers keep the proxy until the domain
		/// unloads.
		/// </summary>
		public override System.Object InitializeLifetimeService()
		{
			// Keep object alive 
			return null;
		}

		public DatabaseConnection Instance
		{
			get { return instance; }
		}
	}
}
