/*
 * Sends each data access call to MySqlHelperDAL, choosing the backend from ConfigHelper.Config.
 * Server calls use ServerDbType and lane-local calls use LocalDbType. When the type is SqlServer,
 * no call is made and each method returns its starting value: an empty table or set, 0, or false.
 * Except for GetDataTableByQuery, failures become return values. The execute methods give -1,
 * GetDataTableByProcedure gives an empty DataSet with IsSuccess cleared, and SaveDiffFile gives
 * false after logging to the lane's log file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using DorsaNia.Helper;

namespace DorsaNia.Logic
{
    public class BL
    {
        /// <summary>
        /// Has no try/catch, so MySql errors reach the caller. The sibling methods catch them and
        /// report the failure instead.
        /// </summary>
        public static DataTable GetDataTableByQuery(string query)
        {
            // Starts empty, so the SqlServer case returns a table with no rows or columns.
            DataTable dtData = new DataTable();
            switch (ConfigHelper.Config.ServerDbType)
            {
                case ConfigHelper.DbConnectionType.SqlServer:
                    break;
                case ConfigHelper.DbConnectionType.MySql:
                    dtData = MySqlHelperDAL.GetDataTableByQuery(query);
                    break;

            }

            // For MySql this is the table built by MySqlHelperDAL, not the empty one created
            // above.
            return dtData;
        }

        public static DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName)
        {
            DataSet dtData = new DataSet();
            // On any exception Config.IsSuccess is cleared, as MySqlHelperDAL does, and an empty
            // DataSet is returned.
            try
            {
                switch (ConfigHelper.Config.ServerDbType)
                {
                    case ConfigHelper.DbConnectionType.SqlServer:
                        break;
                    case ConfigHelper.DbConnectionType.MySql:
                        dtData = MySqlHelperDAL.GetDataTableByProcedure(prams, ProcedureName);
                        break;
                }
            }
            catch (Exception e)
            {
                ConfigHelper.Config.IsSuccess = false;
                // The log entry carries no lane ID, so it goes to the hour's shared log file
                // rather than a per-lane one.
                Common.WriteLog("GetDataTableByProcedure. Error=" + e.ToString());
            }
            return dtData;
        }

        public static int ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName)
        {
            // Stays 0 for SqlServer; -1 on any exception.
            int result = 0;
            try
            {
                switch (ConfigHelper.Config.ServerDbType)
                {
                    case ConfigHelper.DbConnectionType.SqlServer:
                        break;
                    case ConfigHelper.DbConnectionType.MySql:
                        result = MySqlHelperDAL.ExecuteProcedure(prams, ProcedureName);
                        break;
                }
            }
            catch (Exception e)
            {
                result = -1;
            }
            return result;
        }

        public static int ExecuteIUQuery(string Query, bool isLocal = false, string LocCon = "")
        {
            // Stays 0 when the chosen type is SqlServer, the same value as a MySql call that
            // affects no rows.
            int result = 0;
            try
            {
                // isLocal picks both the type setting and the connection. Only the local branch
                // passes LocCon on, so the statement runs against that lane database instead of
                // the server.
                if (isLocal)
                {
                    switch (ConfigHelper.Config.LocalDbType)
                    {
                        case ConfigHelper.DbConnectionType.SqlServer:
                            break;
                        case ConfigHelper.DbConnectionType.MySql:
                            result = MySqlHelperDAL.ExecuteIUQuery(Query, isLocal, LocCon);
                            break;
                    }
                }
                else
                {
                    switch (ConfigHelper.Config.ServerDbType)
                    {
                        case ConfigHelper.DbConnectionType.SqlServer:
                            break;
                        case ConfigHelper.DbConnectionType.MySql:
                            // Passes only the query, so the DAL's defaults for isLocal and LocCon
                            // send it to the server connection.
                            result = MySqlHelperDAL.ExecuteIUQuery(Query);
                            break;
                    }
                }

            }
            catch (Exception e)
            {
                // -1 tells a failure apart from 0 rows affected. The exception itself is neither
                // logged nor passed on.
                result = -1;
            }
            return result;
        }

        public static Boolean SaveDiffFile(string LaneIP, string LaneDB, DataTable dtData, string LaneNO)
        {
            // Stays false for the SqlServer case and whenever an exception is caught.
            Boolean result = false;
            try
            {
                string LocalConnection;
                switch (ConfigHelper.Config.LocalDbType)
                {
                    case ConfigHelper.DbConnectionType.SqlServer:

                        break;
                    case ConfigHelper.DbConnectionType.MySql:
                        // LocalConString is a format template: the lane IP, database name, user
                        // and password fill slots {0} to {3} in that order. A template with more
                        // slots throws FormatException, which is caught below.
                        LocalConnection = string.Format(ConfigHelper.Config.LocalConString, LaneIP, LaneDB, "lane_app_user", "<LANE_DB_PASSWORD>");
                        result = MySqlHelperDAL.SaveDiffFile(dtData, LocalConnection, LaneNO);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Passing LaneNO as the LaneID routes this entry to the lane's own hourly file,
                // for example 14-3.txt for lane "3" at hour 14.
                Common.WriteLog("SaveDiffFile. Error=" + ex.ToString() + ", Lane No. " + LaneNO, false, LaneNO);
            }

            return result;
        }
    }
}
