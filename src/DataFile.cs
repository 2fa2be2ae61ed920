/*
 * Reads and writes the whole program data set as one XML file beside the executable, with its
 * schema, so column types survive each round trip. One static lock guards every access. insert
 * holds that lock across load, add and save, and because C# locks are re-entrant, its nested load
 * and save calls take the same lock again without blocking.
 */
using System;
using System.Data;
using System.IO;

namespace SpamBasher
{
    /// <summary>
    /// The program's data file, SpamBasher.xml beside the program: settings, accounts, whitelist, filter words and log.
    /// </summary>
    public class DataFile
    {
        private static string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpamBasher.xml");
        private static object fileLock = new object();

        public static DataSet load()
        {
            lock (fileLock)
            {
                DataSet data = new DataSet();
                data.ReadXml(fileName, XmlReadMode.ReadSchema);
                return data;
            }
        }

        public static void save(DataSet _data)
        {
            lock (fileLock)
            {
                _data.WriteXml(fileName, XmlWriteMode.WriteSchema);
            }
        }

        public static DataRow insert(string _table, params object[] _values)
        {
            lock (fileLock)
            {
                DataSet data = load();
                // The row is added to a fresh copy read from disk and the whole file is written
                // back, so rows saved by another caller in between are kept.
                DataRow row = data.Tables[_table].Rows.Add(_values);
                save(data);
                return row;
            }
        }
    }
}
