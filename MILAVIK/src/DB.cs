/*
 * Keeps one process-wide connection string and server name in static fields, set by a
 * SetDBConnectionString overload, and opens SQL Server connections from it. ConnectDatabase first
 * probes with TestDB, which opens and closes a throwaway connection. It then opens a second
 * connection that the caller owns and should pass to DisconnectDatabase. Connection failures come
 * back as false or null rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace MILAVIK
{
    public class DB
    {
        private static string connectionString;  //DB連線字串
        private static string serverName;  //DB伺服器名稱

        public static void SetDBConnectionString(string Server, string DBName, string Account, string Passwd)
        {
            serverName = Server;
            connectionString = "Data Source=" + Server + ",1433" + ";Initial Catalog=" + DBName
                     + ";Persist Security Info=True;User ID=" + Account + ";Password=" + Passwd + ";";
        }

        public static void SetDBConnectionString(string Server, string DBName, string Account, string Passwd, int port)
        {
            serverName = Server;
            connectionString = "Data Source=" + Server + "," + port.ToString()+ ";Initial Catalog=" + DBName
                     + ";Persist Security Info=True;User ID=" + Account + ";Password=" + Passwd + ";";
        }

        public static void SetDBConnectionString(string connStr)
        {
            // The indexer throws if the returned dictionary has no entry under the key "DATA
            // SOURCE".
            Dictionary<string, string> keyAtt = STRING.KeyPairDataToDictionary(connStr, ";");
            string ipaddress = keyAtt["DATA SOURCE"];
            // An empty data source leaves both static fields as they were.
            if (ipaddress != "")
            {
                serverName = STRING.GetToken(ipaddress, ',', 0);
                connectionString = connStr;
            }
        }


        public static string GetDBConnectionString()
	    {
		    return connectionString;
	    }

        public static bool IsSQLConnectionAvailable(string connStr)
        {
            SqlConnection conn = new SqlConnection();
            try
            {
                conn.ConnectionString = connStr;
                conn.Open();
            }
            catch
            {
                return false;
            }
            finally
            {
                // The finally runs on both paths, including the early return false, so the probe
                // connection never stays open.
                if (conn.State == ConnectionState.Open)
                    conn.Close();
            }
            return true;
        }

        public static SqlConnection ConnectDatabase()   // 連線
        {
            // Each call therefore opens two connections: one to test and one to return.
            if (TestDB())
            {
                SqlConnection conn = new SqlConnection(connectionString);
                try
                {
                    // A newly constructed connection is Closed, so Open always runs here.
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();
                    return conn;      //連線成功則回傳連線，不成功會回傳null
                }
                catch
                {
                    DisconnectDatabase(conn);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        public static void DisconnectDatabase(SqlConnection conn)   // 斷線
        {
            if (conn != null)
            {
                conn.Close();
                conn.Dispose();
                // This clears only the local parameter; the caller's variable still refers to the
                // closed, disposed connection.
                conn = null;
            }
        }

        public static Boolean TestDB()   // 測試
        {
            //連線成功可連至SQL資料庫了
            if (IsSQLConnectionAvailable(connectionString))
            {
                return true;
            }
            else
            {
                return false;
            }

                
        }
    }
}
