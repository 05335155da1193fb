/*
 * Process-wide settings live as static members of the nested Config class, and some of them are
 * filled from the central database. GetLaneConfiguration and GetPlazaIP both query through
 * MySqlHelperDAL, which reads ServerConString, so that string has to be set before either runs.
 * GetPlazaIP compares the host in ServerConString with the source plaza's address stored in the
 * database and records a match in IsValidIP. DbConnectionType names the database kinds held by
 * ServerDbType and LocalDbType.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Data;
using System.Linq;
using DorsaNia.Logic;

namespace DorsaNia.Helper
{
    public class ConfigHelper
    {
        public class Config
        {
            public static string DataSynchType = "0";
            public static int SynchRecordCount = 0;
            public static int SynchLaneRecordCount = 0;
            public static int FileBasedDataTransfer = 0;
            public static int UniqueTagInit = 0;
            public static int SynchPlateNumber = 0;

            /// <summary>
            /// Set to false by a GetDataTableByProcedure call (BL, MySqlHelperDAL, MySqlHelperNew)
            /// that fails.
            /// </summary>
            public static bool IsSuccess = false;

            /// <summary>
            /// Holds the TollLaneID of each lane with LaneTypeID 1, as loaded by
            /// GetLaneConfiguration. It stays null until that method runs.
            /// </summary>
            public static DataTable dtLanes;

            /// <summary>
            /// GetPlazaIP sets this to true on a match and leaves it unchanged otherwise.
            /// </summary>
            public static bool IsValidIP = false;

            /// <summary>
            /// Stays "0" until GetPlazaIP finds a row, and then keeps the stored address even when
            /// it does not match.
            /// </summary>
            public static string PlazaIPAddress = "0";

            public static IConfiguration Configuration { get; set; }
            public static string LocalConString { get; set; }
            public static string ServerConString { get; set; }
            public static ConfigHelper.DbConnectionType ServerDbType { get; set; }
            public static ConfigHelper.DbConnectionType LocalDbType { get; set; }
            public static string Seperator { get; set; }
            public static string Drive { get; set; }
            public static int BlacklistSize { get; set; }
            public static void GetLaneConfiguration()
            {
                try
                {
                    // GetDataTableByQuery catches its own errors and returns an empty table, so a
                    // database failure usually leaves dtLanes empty rather than reaching the catch
                    // below.
                    dtLanes = MySqlHelperDAL.GetDataTableByQuery("select TollLaneID from mlaneconfiguration where LaneTypeID=1;");
                }
                catch (Exception ex)
                {
                    Common.WriteLog("GetLaneConfiguration()" + ex.Message, false);
                }
            }

            public static void GetPlazaIP()
            {
                try
                {
                    // A failed query also comes back as an empty table, which leads to the
                    // not-found log entry instead of the catch.
                    DataTable dt = MySqlHelperDAL.GetDataTableByQuery("select ServerIPAddress from mplazas where IsSource=1 and Active=1;");
                    if(dt!=null && dt.Rows.Count>0)
                    {
                        PlazaIPAddress = Convert.ToString(dt.Rows[0][0]);
                        // The server named in ServerConString must be this address; a null or
                        // unreadable connection string throws, and the catch below logs the error.
                        if(new MySql.Data.MySqlClient.MySqlConnectionStringBuilder(ServerConString).Server == PlazaIPAddress)
                        {
                            // The comparison is an exact string match, so a host name in the
                            // connection string never matches a stored numeric address.
                            IsValidIP = true;
                        }
                        else
                        {
                            Common.WriteLog("Server IP Address missmatched from mplaza table.", false);
                        }
                    }
                    else
                    {
                        Common.WriteLog("GetPlazaID() Server IP Address not found from mplaza table.", false);
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("GetPlazaIP()" + ex.Message, false);
                }
            }
        }
        public enum DbConnectionType
        {
            None,
            SqlServer,
            MySql,
            Oracle,
            Postgres,
            Other
        }
    }
}
