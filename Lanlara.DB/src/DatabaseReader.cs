/*
 * Gives one reading interface over three row sources: a DbDataReader, an ODBC connection wrapper
 * or a proxy connection wrapper. Each constructor sets exactly one source, and each member hands
 * the call to whichever source is set, so the order of the tests doesn't change which source
 * answers. When no source is set, most members return a fixed value instead: false, null, -1 or
 * DateTime.MinValue. Callers advance with Read, fetch columns by ordinal or name, and finish with
 * Close or Dispose.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;

namespace Lanlara.DB
{
    public class DatabaseReader : IDisposable
    {
        private readonly DbDataReader dataReader;
        private readonly DatabaseConnectionProxyWrapper connectionProxy;
        private readonly DatabaseConnectionODBC connectionOdbc;

        public DatabaseReader(DbDataReader reader)
        {
            dataReader = reader;
        }

        public DatabaseReader(DatabaseConnectionODBC connection)
        {
            connectionOdbc = connection;
        }

        public DatabaseReader(DatabaseConnectionProxyWrapper proxy)
        {
            connectionProxy = proxy;
        }

        /// <summary>
        /// Closes the reader, whichever its source, as Close does.
        /// </summary>
        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Advances the source that is set. With no source it returns false, so a read loop ends at
        /// once.
        /// </summary>
        public bool Read()
        {
            bool success = false;
            if(dataReader!=null)
            {
                success = dataReader.Read();
            }
            else if (connectionOdbc != null)
            {
                success = connectionOdbc.ReadReader();
            }
            else if (connectionProxy != null)
            {
                success = connectionProxy.ReadReader();
            }
            return success;
        }

        public void Close()
        {
            if (dataReader != null)
            {
                dataReader.Close();
            }
            else if (connectionOdbc != null)
            {
                connectionOdbc.CloseReader();                
            }
            else if (connectionProxy != null)
            {
                connectionProxy.CloseReader();
            }
        }

        /// <summary>
        /// Вроде работает и для OleDB и ODBC
        /// </summary>
        public string GetString(int ordinal, bool noCheckNull = false)
        {
            // With noCheckNull the DbDataReader path skips the IsDBNull test, so the caller must
            // know the column isn't null. Otherwise a database null comes back as null. The ODBC
            // and proxy paths ignore the flag.
            if (dataReader != null)
            {
                if (noCheckNull)
                {
                    return dataReader.GetString(ordinal);
                }
                return dataReader.IsDBNull(ordinal) ? null : dataReader.GetString(ordinal);
            }
            if (connectionOdbc != null)
            {
                return connectionOdbc.GetReaderString(ordinal);
            }
            if (connectionProxy != null)
            {
                return connectionProxy.GetReaderString(ordinal);
            }
            return null;
        }

        /// <summary>
        /// Читает Blob по байтам (OleDB, ODBC, Oracle)
        /// </summary>
        /// <returns>Содержимое Blob поля, возможно пустое</returns>
        public string GetBLOBAsString(int ordinal, byte[] bts = null)
        {
            // The ODBC and proxy sources read the field themselves. The chunked read below needs
            // the DbDataReader, and bts is used only there.
            if (connectionProxy != null) return connectionProxy.GetBLOBAsString(ordinal);
            if (connectionOdbc != null) return connectionOdbc.GetBLOBAsString(ordinal, null);

            // A supplied buffer sets the chunk size. By default the chunk is 65536 bytes.
            if (bts == null) bts = new byte[16384 * 4];
            int bufferSize = bts.Length;

            long len = bufferSize;
            using (MemoryStream stream = new MemoryStream(bufferSize))
            {
                long pos = 0;
                // Reads chunk after chunk from offset pos and stops at the first read shorter than
                // the buffer. With 65536-byte chunks, a 150000-byte field takes reads of 65536,
                // 65536 and 18928. A field of exactly 131072 bytes needs a third read that returns
                // 0. An empty field stops after one read of 0 and gives an empty string.
                while (len == bufferSize)
                {
                    try
                    {
                        len = dataReader.GetBytes(ordinal, pos, bts, 0, bufferSize);
                        stream.Write(bts, 0, (int)len);
                    }
                    catch
                    {
                        // A failing read is passed on to the caller.
                        throw;
                    }
                    pos += len;
                }
                byte[] res = stream.ToArray();
                // The bytes are decoded as UTF-16 little-endian text, two bytes per character.
                string text = Encoding.Unicode.GetString(res);
                stream.Close();
                return text;
            }
        }

        /// <summary>
        /// Читает Blob по байтам (OleDB, ODBC)
        /// </summary>
        /// <returns>Содержимое Blob поля, возможно пустое</returns>
        public byte[] GetBLOBAsBytes(int ordinal)
        {
            if (connectionProxy != null) return connectionProxy.GetBLOBAsBytes(ordinal);
            if (connectionOdbc != null) return connectionOdbc.GetBLOBAsBytes(ordinal);

            // Uses the same chunk loop as GetBLOBAsString with a fixed 65536-byte buffer and
            // returns the raw bytes. An empty field gives an empty array.
            byte[] bts = new byte[16384 * 4];
            const int bufferSize = 16384 * 4;

            long len = bufferSize;
            using (MemoryStream stream = new MemoryStream(bufferSize))
            {
                long pos = 0;
                while (len == bufferSize)
                {
                    try
                    {
                        len = dataReader.GetBytes(ordinal, pos, bts, 0, bufferSize);
                        stream.Write(bts, 0, (int)len);
                    }
                    catch
                    {
                        throw;
                    }
                    pos += len;
                }
                byte[] res = stream.ToArray();
                stream.Close();
                return res;
            }
        }

        /// <summary>
        /// Вроде работает и для OleDB и ODBC
        /// </summary>
        /// <returns>Данные в собственном типе</returns>
        public object this[int ordinal]
        {
            // Returns the value in the type the source reports, so a DbDataReader gives
            // DBNull.Value for a database null. With no source set the result is null.
            get
            {
                if (dataReader != null)
                {
                    return dataReader[ordinal];
                }
                if (connectionProxy != null)
                {
                    return connectionProxy.GetReaderValue(ordinal);
                }
                if (connectionOdbc != null)
                {
                    return connectionOdbc.GetReaderValue(ordinal);
                }
                return null;
            }
        }

        /// <summary>
        /// Вроде работает и для OleDB и ODBC
        /// </summary>
        /// <returns>Данные в собственном типе</returns>
        public object this[string ordinal]
        {
            get
            {
                if (dataReader != null)
                {
                    return dataReader[ordinal];
                }
                if (connectionProxy != null)
                {
                    return connectionProxy.GetReaderValue(ordinal);
                }
                if (connectionOdbc != null)
                {
                    return connectionOdbc.GetReaderValue(ordinal);
                }
                return null;
            }
        }

        public int FieldCount
        {
            get
            {
                // A result of -1 marks a reader with no source set.
                return dataReader != null ? 
                    dataReader.FieldCount : 
                    connectionProxy != null ?
                    connectionProxy.GetReaderFieldCount() :
                    connectionOdbc != null ?
                    connectionOdbc.GetReaderFieldCount() : -1;
            }
        }

        /// <summary>
        /// Вроде работает и для OleDB и ODBC
        /// </summary>
        public Boolean HasRows
        {
            get
            {
                return dataReader != null ?
                    dataReader.HasRows :
                    connectionProxy != null ?
                    connectionProxy.GetReaderHasRows() :
                    connectionOdbc != null && connectionOdbc.GetReaderHasRows();
            }
        }

        /// <summary>
        /// Вроде работает и для OleDB и ODBC
        /// </summary>
        public Boolean IsDBNull(int ordinal)
        {
            return dataReader != null ?
                dataReader.IsDBNull(ordinal) :
                connectionProxy != null ?
                connectionProxy.IsReaderDBNull(ordinal) :
                connectionOdbc != null &&
                connectionOdbc.IsReaderDBNull(ordinal);
        }

        public int GetInt32(int ordinal)
        {
            // The ODBC and proxy sources convert by themselves. A DbDataReader column is converted
            // here according to its field type. With no source set the result is -1.
            if (connectionProxy != null)
            {
                return connectionProxy.GetReaderInt32(ordinal);
            }
            
            if (connectionOdbc != null)
            {
                return connectionOdbc.GetReaderInt32(ordinal);
            }
            
            if (dataReader!=null)
            {
                var type = dataReader.GetFieldType(ordinal);
                if (type == typeof(int))
                {
                    return dataReader.GetInt32(ordinal);
                }
                // A double is rounded by Convert.ToInt32, which rounds halves to the even number,
                // so 2.5 gives 2 and 3.5 gives 4. Any other field type is read as decimal with the
                // same rounding. A value outside the int range throws OverflowException.
                return type == typeof (double) ?
                    Convert.ToInt32(dataReader.GetDouble(ordinal)) :
                    Convert.ToInt32(dataReader.GetDecimal(ordinal));
            }
            return -1;
        }

        public DateTime GetDateTime(int ordinal)
        {
            if (dataReader != null)
            {
                return dataReader.GetDateTime(ordinal);
            }
            
            if (connectionProxy != null)
            {
                return connectionProxy.GetReaderDateTime(ordinal);
            }
            
            if (connectionOdbc != null)
            {
                return connectionOdbc.GetReaderDateTime(ordinal);
            }

            return DateTime.MinValue;
        }
    }
}
