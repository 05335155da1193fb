/*
 * Runs queries, stored procedures and inserts as instance methods that mirror the static helpers
 * in MySqlHelperDAL. The class has no fields and each call opens a fresh connection, so one
 * instance can be reused freely. Reads and procedure calls go to the central server in
 * Config.ServerConString. ExecuteIUQuery can target another connection, and SaveDiffFile and
 * ConnectionVerify work on a lane's connection string. Unlike the static readers,
 * GetDataTableByQuery and GetDataTableByProcedure close their connection in an inner finally and
 * can log an error at two levels.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using DorsaNia.Helper;

namespace DorsaNia.Helper
{
    using static DorsaNia.Logic.Common;
    /// <summary>
    /// Instance counterpart of MySqlHelperDAL, offering the same central-database calls plus a lane
    /// connection probe. Each method catches and logs its own errors and reports failure through
    /// its return value, or through Config.IsSuccess for GetDataTableByProcedure.
    /// </summary>
    public class MySqlHelperNew
    {
        /// <summary>
        /// Returns the query's rows in a new DataTable, or the table as it stands once an error is
        /// logged, so an empty table may mean failure or no matches.
        /// </summary>
        public DataTable GetDataTableByQuery(string query)
        {
            DataTable dataTable = new DataTable();
            try
            {
                using (MySqlConnection connection = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    // The inner try keeps query errors inside the using block so the finally can
                    // close the connection. The outer catch sees only errors from creating the
                    // connection, such as a connection string the constructor rejects.
                    try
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
                    catch (Exception ex)
                    {
                        WriteLog("GetDataTableByQuery. Error=" + ex.ToString());
                    }
                    finally
                    {
                        // Fill has usually closed the connection already; Close on a closed
                        // connection has no effect.
                        connection.Close();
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
        /// Like the static version, a failure clears Config.IsSuccess and is logged. The caller gets
        /// an empty DataSet.
        /// </summary>
        public DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName)
        {
            DataSet dataSet = new DataSet();
            try
            {
                using (MySqlConnection myConnection = new MySqlConnection(ConfigHelper.Config.ServerConString))
                {
                    try
                    {
                        using (MySqlCommand cmd = new MySqlCommand(ProcedureName, myConnection))
                        {
                            cmd.CommandType = CommandType.StoredProcedure;
                            // Parameters are bound by name with string values, and a null or empty
                            // dictionary runs the procedure without any.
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
                    catch (Exception ex)
                    {
                        ConfigHelper.Config.IsSuccess = false;
                        WriteLog("GetDataTableByProcedure. Error=" + ex.ToString());
                    }
                    finally
                    {
                        myConnection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures before the inner try, such as constructing the
                // connection.
                ConfigHelper.Config.IsSuccess = false;
                WriteLog("GetDataTableByProcedure. Error=" + ex.ToString());
            }
            return dataSet;
        }
        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery, or -1 after logging any error.
        /// </summary>
        public int ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName)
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
                        iRes = -1;
                        WriteLog("ExecuteIUQuery(). Error=" + ex.ToString());
                    }
                    finally
                    {
                        // The finally closes the connection whether execution succeeded or threw,
                        // and the using block then disposes it.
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
        /// isLocal chooses the target: false runs Query on the central server, and true runs it on
        /// loccon. Any failure at either level returns -1, which cannot be confused with zero
        /// affected rows.
        /// </summary>
        public int ExecuteIUQuery(string Query, bool isLocal = false, string loccon = "")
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

                                // Closed straight after execution, so on the success path the
                                // finally finds nothing to close.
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
                    // loccon is used as given. With isLocal set to true the caller has to supply
                    // it, since its default is an empty string.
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
        /// Builds the statement the same way as MySqlHelperDAL.SaveDiffFile: one INSERT with an
        /// escaped, quoted tuple per row and EffectiveDate formatted as yyyy-MM-dd HH:mm:ss.fff. It
        /// runs on the lane connection and returns true only when the statement executes.
        /// </summary>
        public bool SaveDiffFile(DataTable dtData, string LaneConn, string LaneNo = "")
        {
            bool IsSuccess = false;
            try
            {
                WriteLog("Going to bulk insert in ihmclblacklistfinaltagdetailstemp lane no.=" + LaneNo + " , total rows=" + dtData.Rows.Count, true);
                StringBuilder sb = new StringBuilder("INSERT INTO ihmclblacklistfinaltagdetailstemp(TagID,Status,EffectiveDate,ReasonCode)VALUES ");
                using (MySqlConnection cnLocal = new MySqlConnection(LaneConn))
                {
                    List<string> rowsList = new List<string>();
                    // A missing column, or an EffectiveDate that is DBNull or not convertible,
                    // throws here before any connection opens. The outer catch then logs it and
                    // the method returns false.
                    foreach (DataRow row in dtData.Rows)
                    {
                        rowsList.Add(string.Format("('{0}','{1}','{2}','{3}')", 
                            MySqlHelper.EscapeString(Convert.ToString(row["TagID"])), 
                            MySqlHelper.EscapeString(Convert.ToString(row["Status"])), 
                            MySqlHelper.EscapeString(Convert.ToDateTime(row["EffectiveDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff")), 
                            MySqlHelper.EscapeString(Convert.ToString(row["ReasonCode"]))));
                    }
                    // For example, rows (A,1,t1,R) and (B,0,t2,R) produce VALUES
                    // ('A','1','t1','R'),('B','0','t2','R'); an empty table leaves VALUES ; which
                    // the server rejects, giving false.
                    sb.Append(string.Join(",", rowsList));
                    sb.Append(";");
                    // Open sits outside the inner try, so a lane that refuses the connection is
                    // logged by the outer catch.
                    if (cnLocal.State == ConnectionState.Closed)
                        cnLocal.Open();
                    try
                    {
                        using (MySqlCommand cmd = new MySqlCommand(sb.ToString(), cnLocal))
                        {
                            cmd.CommandType = CommandType.Text;
                            // cnt is the affected-row count the server reports, not the number of
                            // input rows.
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
        /// Reports whether a connection to the lane opens; no query is sent. IsLaneActive only
        /// changes the log line: when set, the message says the lane is up and leaves out the
        /// exception text. LaneNo is also passed to WriteLog as its third argument.
        /// </summary>
        public bool ConnectionVerify(string LaneConn, string LaneNo, bool IsLaneActive = false)
        {
            bool IsConnectionVerify = false;
            try
            {
                // This connection is released by the Close in the finally below.
                MySqlConnection cn = new MySqlConnection(LaneConn);
                try
                {
                    cn.Open();
                    IsConnectionVerify = true;
                }
                catch (Exception ex)
                {
                   if(IsLaneActive)
                        WriteLog("Lane is up but found Mysql Connection failed of lane no.=" + LaneNo,true,LaneNo);
                   else
                        WriteLog("Found Mysql Connection failed of lane no.=" + LaneNo+", Error : "+ex.ToString(), true, LaneNo);
                }
                finally
                {
                    cn.Close();
                }
            }
            catch
            {
            }
            // An exception outside the Open attempt, such as one from constructing the connection,
            // is swallowed without a log entry and leaves the result false.
            return IsConnectionVerify;
        }        
    }
}
