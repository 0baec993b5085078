using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace Plugin.SDK.HS_SQLite
{
    /// <summary>
    /// Reads whole tables from an SQLite database file.
    /// </summary>
    public class MRSQLite
    {
        private SqliteConnection connection;

        /// <summary>
        /// Opens the database file read-only.
        /// </summary>
        /// <returns>true when the file is open</returns>
        public bool Open(string path)
        {
            try
            {
                connection = new SqliteConnection("Data Source=" + path + ";Read Only=True;FailIfMissing=True");
                connection.Open();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                connection = null;
                return false;
            }
        }

        /// <summary>
        /// Reads the given columns of every row of table, one dictionary (column name to value) per row.
        /// </summary>
        /// <returns>The rows, or null on failure.</returns>
        public List<Dictionary<string, object>> Get(string table, string[] columns)
        {
            if (connection == null)
                return null;
            try
            {
                List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT " + string.Join(", ", columns) + " FROM " + table;
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>();
                            for (int i = 0; i < columns.Length; i++)
                                row.Add(columns[i], reader.GetValue(i));
                            result.Add(row);
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return null;
            }
        }

        public void Close()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }
    }
}
