/*
 * Static helpers that run SQL text and stored procedures against the central database named by
 * Config.ServerConString, plus an insert and an execute path that take a caller-supplied
 * connection string. Every method opens a connection per call, catches its own exceptions and logs
 * them through WriteLog. Failures therefore surface as return values: an empty DataTable or
 * DataSet, -1 from the execute methods, and false from SaveDiffFile. GetDataTableByProcedure also
 * clears Config.IsSuccess on failure. CheckDbConnection returns only once the central server
 * accepts a connection.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using DorsaNia.Logic;
using static DorsaNia.Logic.Common;

namespace DorsaNia.Helper
{
    public class MySqlHelperDAL
    {
        /// <summary>
        /// Fill opens and closes the connection itself. On any error the table is returned as it
        /// stands after logging, so an empty result may mean either failure or no rows.
        /// </summary>
        public static DataTable GetDataTableByQuery(string query)
        {
            DataTable dataTable = new DataTable();
            try
            {
                using (MySqlConnection connection = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.CommandType = CommandType.Text;
                        using (MySqlDataAdapter myAdapter = new MySqlDataAdapter(command))
                        {
                            myAdapter.Fill(dataTable);

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                WriteLog("GetDataTableByQuery. Error=" + ex.ToString());
            }
            return dataTable;
        }

        /// <summary>
        /// Returns every result set the procedure produces as tables of the DataSet, in order. Each
        /// dictionary entry becomes a parameter bound by name with a string value, and a null or
        /// empty dictionary sends none.
        /// </summary>
        public static DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName)
        {
            DataSet dataSet = new DataSet();
            try
            {
                using (MySqlConnection myConnection = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    using (MySqlCommand cmd = new MySqlCommand(ProcedureName, myConnection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        if (prams != null && prams.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> pair in prams)
                            {
                                cmd.Parameters.AddWithValue(pair.Key, pair.Value);
                            }
                        }
                        using (MySqlDataAdapter myAdapter = new MySqlDataAdapter(cmd))
                        {
                            myAdapter.Fill(dataSet);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Only failures touch this flag; a successful call leaves it as it was.
                ConfigHelper.Config.IsSuccess = false;
                WriteLog("GetDataTableByProcedure. Error=" + ex.ToString());
            }
            return dataSet;
        }
        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery, or -1 when anything fails.
        /// </summary>
        public static int ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName)
        {
            int iRes = 0;
            try
            {
                using (MySqlConnection cn = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    try
                    {
                        using (MySqlCommand cmd = new MySqlCommand(ProcedureName, cn))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            if (prams != null && prams.Count > 0)
                            {
                                foreach (KeyValuePair<string, string> pair in prams)
                                {
                                    cmd.Parameters.AddWithValue(pair.Key, pair.Value);
                                }
                            }
                            // The connection opens only after every parameter is attached,
                            // immediately before execution.
                            if (cn.State == ConnectionState.Closed)
                                cn.Open();
                            iRes = cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        // -1 marks failure, so it cannot be confused with zero affected rows.
                        iRes = -1;
                        WriteLog("ExecuteIUQuery(). Error=" + ex.ToString());
                    }
                    finally
                    {
                        // The finally closes the connection whether execution succeeded or threw.
                        if (cn.State == System.Data.ConnectionState.Open)
                        {
                            cn.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                iRes = -1;
                WriteLog("ExecuteProcedure(). Error=" + ex.ToString());
            }
            return iRes;
        }
        /// <summary>
        /// isLocal picks the connection: false uses the central ServerConString, and true uses the
        /// loccon string supplied by the caller. Returns the affected-row count, or -1 on failure
        /// at either level.
        /// </summary>
        public static int ExecuteIUQuery(string Query, bool isLocal = false, string loccon = "")
        {
            int iRes = 0;
            try
            {
                if (isLocal.Equals(false))
                {
                    using (MySqlConnection cn = new MySqlConnection(ConfigHelper.Config.ServerConString))
                    {
                        try
                        {
                            using (MySqlCommand cmd = new MySqlCommand(Query, cn))
                            {
                                cmd.CommandType = System.Data.CommandType.Text;
                                if (cn.State == ConnectionState.Closed)
                                    cn.Open();
                                iRes = cmd.ExecuteNonQuery();

                                // Closed straight after execution, so on success the finally below
                                // finds nothing to close.
                                if (cn.State == System.Data.ConnectionState.Open)
                                {
                                    cn.Close();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            iRes = -1;
                            WriteLog("ExecuteIUQuery(). Error=" + ex.ToString());
                        }
                        finally
                        {
                            if (cn.State == System.Data.ConnectionState.Open)
                            {
                                cn.Close();
                            }
                        }
                    }
                }
                else
                {
                    // loccon defaults to an empty string, so a call with isLocal set to true has
                    // to pass the connection string to use.
                    using (MySqlConnection cn = new MySqlConnection(loccon))
                    {
                        try
                        {
                            using (MySqlCommand cmd = new MySqlCommand(Query, cn))
                            {
                                cmd.CommandType = System.Data.CommandType.Text;
                                if (cn.State == ConnectionState.Closed)
                                    cn.Open();
                                iRes = cmd.ExecuteNonQuery();
                            }
                        }
                        catch (Exception ex)
                        {
                            iRes = -1;
                            WriteLog("ExecuteIUQuery(). Error=" + ex.ToString());
                        }
                        finally
                        {
                            if (cn.State == System.Data.ConnectionState.Open)
                            {
                                cn.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                iRes = -1;
                WriteLog("ExecuteIUQuery(). Error=" + ex.ToString());
            }
            return iRes;
        }

        /// <summary>
        /// Builds one multi-row INSERT from every row of dtData and runs it on the lane connection.
        /// Returns true once the statement executes. Each value is escaped with
        /// MySqlHelper.EscapeString and wrapped in single quotes.
        /// </summary>
        public static bool SaveDiffFile(DataTable dtData, string LaneConn, string LaneNo = "")
        {
            bool IsSuccess = false;
            try
            {
                WriteLog("Going to bulk insert in ihmclblacklistfinaltagdetailstemp lane no.=" + LaneNo + " , total rows=" + dtData.Rows.Count, true);
                // The listed columns receive the four values of each tuple, in this order.
                StringBuilder sb = new StringBuilder("INSERT INTO ihmclblacklistfinaltagdetailstemp(TagID,Status,EffectiveDate,ReasonCode)VALUES ");
                using (MySqlConnection cnLocal = new MySqlConnection(LaneConn))
                {
                    List<string> rowsList = new List<string>();
                    // Each row needs TagID, Status, EffectiveDate and ReasonCode columns. A
                    // missing column, or an EffectiveDate that is DBNull or not convertible to
                    // DateTime, throws before the connection opens, and the outer catch logs it.
                    foreach (DataRow row in dtData.Rows)
                    {                        
                            rowsList.Add(string.Format("('{0}','{1}','{2}','{3}')",
                                MySqlHelper.EscapeString(Convert.ToString(row["TagID"])),
                                MySqlHelper.EscapeString(Convert.ToString(row["Status"])),
                                MySqlHelper.EscapeString(Convert.ToDateTime(row["EffectiveDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff")),
                                MySqlHelper.EscapeString(Convert.ToString(row["ReasonCode"]))));                        
                    }
                    // Tuples are joined with commas, so two rows give VALUES
                    // ('a','b','c','d'),('e','f','g','h'); with the semicolon appended next. An
                    // empty table leaves VALUES ; which MySQL rejects, so the method returns
                    // false.
                    sb.Append(string.Join(",", rowsList));
                    sb.Append(";");
                    // The connection opens only after the statement text is fully built. An Open
                    // failure here is outside the inner try and is logged by the outer catch.
                    if (cnLocal.State == ConnectionState.Closed)
                        cnLocal.Open();
                    try
                    {
                        using (MySqlCommand cmd = new MySqlCommand(sb.ToString(), cnLocal))
                        {
                            cmd.CommandType = CommandType.Text;
                            // cnt is the affected-row count reported by the server, logged in
                            // place of the input row count.
                            int cnt = cmd.ExecuteNonQuery();
                            IsSuccess = true;
                            WriteLog("Bulk inserted in ihmclblacklistfinaltagdetailstemp lane no.=" + LaneNo + " , total rows=" + cnt, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("SaveDiffFile. Error=" + ex.ToString() + ", Lane No. " + LaneNo);
                    }
                    finally
                    {
                        cnLocal.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("SaveDiffFile. Error=" + ex.ToString() + ", Lane No. " + LaneNo);
            }
            return IsSuccess;
        }

        /// <summary>
        /// Retries every two seconds, with no limit, until a connection to the central server
        /// opens. Errors are discarded without logging, and only success is logged. The calling
        /// thread stays blocked for the whole wait.
        /// </summary>
        public static void CheckDbConnection()
        {
            while (true)
            {
                try
                {
                    using (MySqlConnection cnLocal = new MySqlConnection(ConfigHelper.Config.ServerConString))
                    {
                        cnLocal.Open();
                        cnLocal.Close();
                        break;
                    }
                }
                catch { }
                Thread.Sleep(2000);
            }
            WriteLog("Checking mysql connection....OK",true);
        }
    }
}
