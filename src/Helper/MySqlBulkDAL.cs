/*
 * Runs one SQL text command against the MySQL database named by a connection string. It opens the
 * connection, executes the command without reading results, and reports success as a boolean. Any
 * exception is logged with the lane number.
 */
using System;
using System.Data;
using MySql;
using MySql.Data;
using System.Data.Common;
using DorsaNia.Logic;
using MySql.Data.MySqlClient;

namespace DorsaNia.Helper
{
    public class MySqlBulkDAL
    {
        /// <summary>
        /// Returns true only when ExecuteNonQuery finishes without throwing; LaneNo only labels log
        /// entries.
        /// </summary>
        public bool SaveDiffFile(string sCommand, string LaneConn, string LaneNo = "")
        {
            bool Retval = false;
            try
            {
                using (var CN = new MySqlConnection(LaneConn))
                {
                    // A newly constructed connection starts closed, so Open runs here.
                    if (CN.State == ConnectionState.Closed)
                    {
                        CN.Open();
                    }
                    try
                    {
                        using (MySqlCommand MYSQLCommand = new MySqlCommand(sCommand.ToString(), CN))
                        {
                            MYSQLCommand.CommandType = CommandType.Text;
                            MYSQLCommand.ExecuteNonQuery();
                            Retval = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Command failures are logged and swallowed here, leaving Retval false.
                        Common.WriteLog("SaveDiffFile. Error=" + ex.ToString() + ", Lane No. " + LaneNo, false, LaneNo);
                    }
                    finally
                    {
                        CN.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                // Catches failures while creating or opening the connection, such as a bad
                // connection string or an unreachable server.
                Common.WriteLog("SaveDiffFile. Error=" + ex.ToString() + ", Lane No. " + LaneNo, false, LaneNo);
            }
            return Retval;

        }
    }
}
