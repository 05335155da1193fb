/*
 * Keeps the blacklist and plate tag tables on each lane database in step with a central server
 * through two long-running loops that share static state. GetMLanes loads the lane list into
 * lstLane once, and UpdateLaneStatus then pings and checks each lane's database and reports every
 * lane's up or down state to the server. GettingBlacklistTagFromServer runs a daily plate sync and
 * a daily init-flag reset. On every pass it also pushes a full init tag set to each lane through a
 * staging table that is swapped in by rename, and then prunes old XML files.
 * DataTransferServerToLane pushes incremental changes every minute, either from a server query or
 * from per-lane XML files, and skips the file path while uniqueTagProcess shows an init push is
 * running. Both loops run only while IsThreadStart is true, so it has to be set before either loop
 * is started.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorsaNia.Helper;

namespace DorsaNia.Logic
{
    /// <summary>
    /// Static class: every worker method and field here is static, so the lane list and the flags
    /// are shared by all threads that call into it.
    /// </summary>
    public class Logic
    {
        /// <summary>
        /// Gates both worker loops; it is checked only at the top of each loop, so clearing it lets
        /// the pass in progress (including its sleeps) finish before the loop exits.
        /// </summary>
        public static bool IsThreadStart = false;
        /// <summary>
        /// Day of the last IsInitTransfer reset; starting at now means the first reset happens on
        /// the first pass after the day-of-month changes, not at startup.
        /// </summary>
        public static DateTime LastInitTime = DateTime.Now;
        private static bool IsFirstTime = true;
        /// <summary>
        /// True while the init push is writing to lanes; the XML file path of
        /// DataTransferServerToLane reads it and skips its whole pass, and it is cleared after the
        /// tasks finish or when the pass throws.
        /// </summary>
        private static bool uniqueTagProcess = false;
        private static int IsUdp = 0;
        private static DateTime dtDataReceive = DateTime.Now;
        /// <summary>
        /// Lane list filled by GetMLanes and updated in place by UpdateLaneStatus; entries are
        /// changed from several tasks at once, each task touching only its own MLanes object.
        /// </summary>
        public static List<MLanes> lstLane = new List<MLanes>();
        /// <summary>
        /// Starts one day back so the plate-number sync runs on the very first pass of
        /// GettingBlacklistTagFromServer instead of waiting for the next day.
        /// </summary>
        public static DateTime PlateUpdateTime = DateTime.Now.AddDays(-1);

        /// <summary>
        /// Rebuilds lstLane from the first result table of the status procedure with OperationType
        /// 1. A missing table or an empty table is logged, and any exception is logged and
        /// swallowed, which can leave the list holding only the rows read before the failure.
        /// UpdateLaneStatus does nothing until this has put at least one lane in the list.
        /// </summary>
        public static void GetMLanes()
        {
            try
            {
                if (lstLane != null)
                {
                    // Clearing first makes a repeated call replace the lanes rather than append
                    // duplicates.
                    lstLane.Clear();
                }

                Dictionary<string, string> dictParam = new Dictionary<string, string>();
                // One stored procedure serves several jobs chosen by OperationType: 1 loads lanes
                // here, 8, 9 and 10 fetch tag data and 11 reports lane status. Every parameter
                // value is passed as a string.
                dictParam.Add("OperationType", "1");
                dictParam.Add("_LaneID", "1");
                dictParam.Add("_IsActive", "1");

                DataSet ds = BL.GetDataTableByProcedure(dictParam, "USP_Fastag_BlacklistStatus_Get");

                if (ds != null && ds.Tables.Count > 0)
                {
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        Common.WriteLog("Total lanes found = " + ds.Tables[0].Rows.Count, true);
                        Common.WriteLog("Bellow lanes details in mlanes table at service start time", true);
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            MLanes ml = new MLanes();
                            // Convert.ToInt16 throws for a null or out-of-range ID; the outer
                            // catch then stops loading the remaining rows.
                            ml.LaneID = Convert.ToInt16(dr["LaneID"]);
                            ml.LaneIPAddress = dr["LaneIP"].ToString();
                            ml.LaneDBName = dr["LaneDatabaseName"].ToString();

                            // Both flags start from the table's IsActive column. UpdateLaneStatus
                            // replaces IsActive with a live check and copies it into IsPingStatus
                            // once the server accepts the report.
                            ml.IsActive = Convert.ToInt32(dr["IsActive"]).Equals(1);
                            ml.IsPingStatus = Convert.ToInt32(dr["IsActive"]).Equals(1);
                            // An inactive lane gets a time 15 seconds in the past, half of the
                            // 30-second window used in UpdateLaneStatus. For example, if it is
                            // loaded at 10:00:00 it stamps 09:59:45, so a check at 10:00:16 finds
                            // it over 30 seconds stale unless a live check succeeded first.
                            ml.LastUpdateTime = Convert.ToInt32(dr["IsActive"]).Equals(1) ? DateTime.Now : DateTime.Now.AddSeconds(-15);
                            lstLane.Add(ml);
                            Common.WriteLog("Lane-" + ml.LaneID + ", LaneIPAddress=" + ml.LaneIPAddress + ", LaneDBName=" + ml.LaneDBName + ", IsActive=" + ml.IsActive, true);
                        }
                    }
                    else
                    {
                        Common.WriteLog("GetMLanes() Data not found. plz check mlanes table", false);
                    }
                }
                else
                {
                    Common.WriteLog("GetMLanes() Data not found. plz check mlanes table", false);
                }
            }
            catch (Exception ex)
            {
                Common.WriteLog("GetMLanes() " + ex.Message, false);
            }
        }

        /// <summary>
        /// Worker loop for full loads. Each pass runs an optional daily plate sync, an optional
        /// daily init reset, a full init tag push to every lane returned by OperationType 9,
        /// cleanup, and XML pruning, then sleeps one minute plus thirty seconds. An exception
        /// anywhere skips to the 30-second sleep, so a failed pass restarts after about 30 seconds
        /// instead of about 90.
        /// </summary>
        public static void GettingBlacklistTagFromServer()
        {
            while (IsThreadStart)
            {
                try
                {
                    // New, empty tables for each pass. dtTagID is read by the init-reset log below
                    // even when the plate branch did not run, so it must not start null.
                    DataTable dtLane = new DataTable();
                    DataTable dtTagID = new DataTable();
                    DataSet ds = new DataSet();

                    // Runs only when SynchPlateNumber is 1 and the day-of-month differs from the
                    // last run. The timestamp is set before fetching, so a failed fetch is not
                    // retried until the next day.
                    if (ConfigHelper.Config.SynchPlateNumber.Equals(1) && PlateUpdateTime.Day != DateTime.Now.Day)
                    {
                        PlateUpdateTime = DateTime.Now;
                        Dictionary<string, string> dictParam = new Dictionary<string, string>();

                        Common.WriteLog("Going to fetch Plate Number ...", true);
                        ds = BL.GetDataTableByProcedure(dictParam, "USP_Fastag_PlateNumber_Get");

                        // Two result sets are expected: lanes first, plate rows second. Anything
                        // less skips the plate sync for this pass.
                        if (ds != null && ds.Tables.Count > 1)
                        {
                            dtLane = ds.Tables[0];
                            dtTagID = ds.Tables[1];

                            List<Task> tasks = new List<Task>();


                            if (dtTagID != null && dtTagID.Rows.Count > 0 && dtLane.Rows.Count > 0)
                            {

                                // The rows are split once and the same batch list is read by every
                                // lane task; none of the tasks changes it.
                                List<System.Data.DataTable> lstBlacklist = SplitDataTableTomultiple(dtTagID, ConfigHelper.Config.SynchRecordCount);

                                foreach (DataRow dr in dtLane.Rows)
                                {
                                    // connectionStr and LaneID are declared inside the loop body,
                                    // so each lambda captures its own lane's values rather than
                                    // the last row's.
                                    string connectionStr = string.Format(ConfigHelper.Config.LocalConString, dr["LaneIP"].ToString().Trim(), dr["LaneDatabaseName"].ToString().Trim(), "laneappuser", "<LANE_DB_PASSWORD>");
                                    string LaneID = Convert.ToString(dr["LaneID"]);

                                    tasks.Add(Task.Run(() =>
                                    {
                                        MySqlHelperNew mySqlHelper = new MySqlHelperNew();
                                        // An unreachable lane is skipped here without a log of its
                                        // own and gets no plate update until the next day's run.
                                        bool isValid = mySqlHelper.ConnectionVerify(connectionStr, LaneID, false);

                                        if (isValid)
                                        {
                                            // Empties the plate staging table before loading; a
                                            // negative result is only logged and the inserts still
                                            // go ahead.
                                            int retValue = mySqlHelper.ExecuteIUQuery("truncate table mfastagdetailstemp", true, connectionStr);
                                            if (retValue < 0)
                                            {
                                                Common.WriteLog("truncate table mfastagdetailstemp failed.", false, LaneID);
                                            }

                                            Common.WriteLog("Going to bulk insert in mfastagdetailstemp lane no.=" + LaneID + " , total rows=" + dtTagID.Rows.Count.ToString(), true, LaneID);

                                            bool resultFilelane = false;
                                            MySqlHelperConnectorDAL mySqlHelperConnector = new MySqlHelperConnectorDAL();
                                            // Batches go in order with a one-second pause after
                                            // each; the first failing batch stops the loop and
                                            // leaves resultFilelane false, so the swap below is
                                            // skipped and the live table stays as it was. Example:
                                            // 25,000 rows with SynchRecordCount 10,000 gives three
                                            // batches and at least three seconds of pauses.
                                            foreach (DataTable dataTable in lstBlacklist)
                                            {
                                                resultFilelane = mySqlHelperConnector.SavePlateNumberFile(dataTable, connectionStr, LaneID);

                                                if (resultFilelane.Equals(false))
                                                {
                                                    Common.WriteLog("Process terminated bcz PlateNumber insersion faild on Lane =" + LaneID + " , total rows=" + dataTable.Rows.Count.ToString(), true, LaneID);
                                                    break;
                                                }

                                                Thread.Sleep(1000);
                                            }

                                            // This holds the last batch's result, which is true
                                            // only if every batch succeeded; the list is never
                                            // empty because the source had rows.
                                            if (resultFilelane)
                                            {
                                                Common.WriteLog("Plate Number Updated Successfully on Lane no." + LaneID, true, LaneID);

                                                // Renamoving table
                                                string Renamequery = "RENAME TABLE mfastagdetails TO mfastagdetails_old, mfastagdetailstemp To mfastagdetails,mfastagdetails_old TO mfastagdetailstemp;";
                                                // A single MySQL RENAME TABLE swaps the staging and
                                                // live tables in one step, so the lane never sees
                                                // the live name missing; the old live data becomes
                                                // the next staging table and is truncated on the
                                                // next run.
                                                int ret = mySqlHelper.ExecuteIUQuery(Renamequery, true, connectionStr);
                                                // Zero or more counts as success; a negative result
                                                // gets no log entry here.
                                                if (ret >= 0)
                                                {
                                                    Common.WriteLog("Plate Number Merge Successfully on Lane no." + LaneID + ", Rows Effected Count =" + ret.ToString(), true, LaneID);
                                                }
                                            }
                                        }
                                    }));

                                }

                                // Blocks until every lane finishes, so the slowest lane sets the
                                // length of the pass. Task exceptions are logged here.
                                Task allTasks = Task.WhenAll(tasks);
                                try
                                {
                                    // Wait rethrows as an AggregateException if any lane task
                                    // faulted; it is logged, and the other lanes' work has already
                                    // finished by then.
                                    allTasks.Wait();
                                }
                                catch (Exception ex)
                                {
                                    Common.WriteLog("(GettingBlacklistTagFromServer)PlateNumber Task--" + ex.ToString(), false);
                                }

                            }
                        }
                    }

                    #region Init
                    // Once a day, when UniqueTagInit is 1, every LaneFastagProcess row on the
                    // server gets IsInitTransfer=0. The row count in the log is the plate count if
                    // the plate sync ran in this pass, otherwise 0.
                    if (ConfigHelper.Config.UniqueTagInit.Equals(1) && LastInitTime.Day != DateTime.Now.Day)
                    {
                        LastInitTime = DateTime.Now;
                        // retVal is the affected row count, and the log line is written only when
                        // at least one row changed.
                        int retVal = BL.ExecuteIUQuery("update LaneFastagProcess set IsInitTransfer=0;", false);
                        if (retVal > 0)
                        {
                            Common.WriteLogIntit("Update IsInitTransfer=0. Total Lane =" + retVal + " , total rows=" + dtTagID.Rows.Count.ToString(), true);
                        }
                    }
                    #endregion

                    #region common function
                    // Releases the plate rows before dtTagID is reassigned to the init result
                    // below.
                    if (dtTagID != null && dtTagID.Rows.Count > 0)
                    {
                        dtTagID.Rows.Clear();
                        dtTagID.Dispose();
                    }

                    Dictionary<string, string> Params = new Dictionary<string, string>();
                    // OperationType 9 returns the lanes to load (first table, including
                    // BlacklistMergeTime) and the full tag set (second table).
                    Params.Add("OperationType", "9");
                    Params.Add("_LaneID", "0");
                    Params.Add("_IsActive", "0");

                    Common.WriteLogIntit("Going to fetch Init TagID...", true);
                    // Set to true right before the call and tested right after, so only a false
                    // value set during this call blocks the push.
                    ConfigHelper.Config.IsSuccess = true;
                    ds = BL.GetDataTableByProcedure(Params, "USP_Fastag_BlacklistStatus_Get");
                    if (ConfigHelper.Config.IsSuccess && ds != null && ds.Tables.Count > 1)
                    {
                        dtLane = ds.Tables[0];
                        dtTagID = ds.Tables[1];

                        List<Task> tasks = new List<Task>();


                        if (dtTagID != null && dtTagID.Rows.Count > 0 && dtLane.Rows.Count > 0)
                        {
                            
                            // Raised before any lane task starts, so the XML file path pauses
                            // while lane tables are being replaced.
                            uniqueTagProcess = true;
                            Common.WriteLog("Total init tags found from db = " + dtTagID.Rows.Count, true);
                            List<System.Data.DataTable> lstBlacklist = SplitDataTableTomultiple(dtTagID, ConfigHelper.Config.SynchRecordCount);

                            foreach (DataRow dr in dtLane.Rows)
                            {
                                string connectionStr = string.Format(ConfigHelper.Config.LocalConString, dr["LaneIP"].ToString().Trim(), dr["LaneDatabaseName"].ToString().Trim(), "laneappuser", "<LANE_DB_PASSWORD>");
                                string LaneID = Convert.ToString(dr["LaneID"]);
                                // Formatted here, on the loop thread, for each lane; inside the
                                // task it is parsed back to pick which archived XML files to
                                // requeue. A null value throws here and ends the whole pass
                                // through the outer catch.
                                string BlacklistMergeTime = Convert.ToDateTime(dr["BlacklistMergeTime"]).ToString("yyyy-MM-dd HH:mm:ss");

                                tasks.Add(Task.Run(() =>
                                {
                                    MySqlHelperNew mySqlHelper = new MySqlHelperNew();
                                    bool isValid = mySqlHelper.ConnectionVerify(connectionStr, LaneID, false);

                                    if (isValid)
                                    {
                                        // Empties the init staging table; a failed truncate is
                                        // only logged, as in the plate branch.
                                        int retValue = mySqlHelper.ExecuteIUQuery("truncate table ihmclblacklistfinaltagdetailsinit", true, connectionStr);
                                        if (retValue < 0)
                                        {
                                            Common.WriteLog("truncate table ihmclblacklistfinaltagdetailsinit failed.", false, LaneID);
                                        }

                                        Common.WriteLog("Going to bulk insert in ihmclblacklistfinaltagdetailsinit lane no.=" + LaneID + " , total rows=" + dtTagID.Rows.Count.ToString(), true, LaneID);

                                        bool resultFilelane = false;
                                        MySqlHelperConnectorDAL mySqlHelperConnector = new MySqlHelperConnectorDAL();
                                        foreach (DataTable dataTable in lstBlacklist)
                                        {
                                            // Same stop-on-first-failure batch loop as the plate
                                            // sync, but written through SaveInitFile into the init
                                            // staging table.
                                            resultFilelane = mySqlHelperConnector.SaveInitFile(dataTable, connectionStr, LaneID);

                                            if (resultFilelane.Equals(false))
                                            {
                                                Common.WriteLog("Process terminated bcz Init insersion faild on Lane =" + LaneID + " , total rows=" + dataTable.Rows.Count.ToString(), true, LaneID);
                                                break;
                                            }

                                            Thread.Sleep(1000);
                                        }

                                        if (resultFilelane)
                                        {
                                            try
                                            {
                                                DataTable dtResult = new DataTable();
                                                Dictionary<string, string> laneParams = new Dictionary<string, string>();
                                                // OperationType 10 for this lane is run through the
                                                // lane helper after loading; the swap goes ahead
                                                // only when the first row's RESULT column reads
                                                // "done".
                                                laneParams.Add("OperationType", "10");
                                                laneParams.Add("_LaneID", LaneID);
                                                laneParams.Add("_IsActive", "0");

                                                DataSet dsLane = mySqlHelper.GetDataTableByProcedure(laneParams, "USP_Fastag_BlacklistStatus_Get");

                                                if (dsLane != null && dsLane.Tables.Count > 0)
                                                {
                                                    dtResult = dsLane.Tables[0];
                                                }

                                                if (dtResult != null && dtResult.Rows.Count > 0 && dtResult.Rows[0]["RESULT"].ToString().Equals("done"))
                                                {
                                                    Common.WriteLog("Init Blacklist Updated Successfully on Lane no." + LaneID, true, LaneID);

                                                    // Renamoving table
                                                    string Renamequery = "RENAME TABLE ihmclblacklistfinaltagdetails TO ihmclblacklistfinaltagdetails_old, ihmclblacklistfinaltagdetailsinit To ihmclblacklistfinaltagdetails,ihmclblacklistfinaltagdetails_old TO ihmclblacklistfinaltagdetailsinit;";
                                                    // Same three-way rename as the plate branch: the
                                                    // init table becomes live and the old live table
                                                    // becomes the next staging table.
                                                    int ret = mySqlHelper.ExecuteIUQuery(Renamequery, true, connectionStr);
                                                    if (ret >= 0)
                                                    {
                                                        // An upsert on the lane's history table, so a
                                                        // repeated key only refreshes LastUPdatetime and
                                                        // BlKSyncTime instead of adding a row.
                                                        ret = mySqlHelper.ExecuteIUQuery("INSERT INTO fastagblacklistupdatehistory(ProjectID, PlazaID, LastUPdatetime, BlKSyncTime, NetworkStatus) values(1, 1, now(), now(), '') ON DUPLICATE KEY UPDATE LastUPdatetime = now()," +
                                                            "\tBlKSyncTime = now();", true, connectionStr);

                                                        Common.WriteLog("Blacklist Merge Successfully on Lane no." + LaneID + ", Rows Effected Count =" + ret.ToString(), true, LaneID);

                                                        // backpath is the lane's queue of XML files waiting
                                                        // to be applied (read by the file path of
                                                        // DataTransferServerToLane); updatepath is today's
                                                        // dated archive folder for files already applied.
                                                        string backpath = ConfigHelper.Config.Drive + "BelroTo" + ConfigHelper.Config.Seperator + "BlacklistFilesForLane" + ConfigHelper.Config.Seperator + "Lane" + LaneID;
                                                        string updatepath = ConfigHelper.Config.Drive + "BelroTo" + ConfigHelper.Config.Seperator + "BlacklistFiles" + ConfigHelper.Config.Seperator + "Lane" + LaneID + ConfigHelper.Config.Seperator + "Updated" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
                                                        if (!Directory.Exists(updatepath))
                                                        {
                                                            Common.CreateDirectory(updatepath);
                                                        }

                                                        // After a full reload, archived XML files last
                                                        // accessed from ten minutes before this lane's
                                                        // BlacklistMergeTime onward are moved back into the
                                                        // queue, so their changes are applied again on top
                                                        // of the new table. Example: a merge time of
                                                        // 12:00:00 selects files accessed at or after
                                                        // 11:50:00.
                                                        var fileList = Directory.GetFiles(updatepath, "*.xml", SearchOption.AllDirectories).Select(f => new FileInfo(f)).Where(f => f.LastAccessTime >= Convert.ToDateTime(BlacklistMergeTime).AddMinutes(-10)).ToList();
                                                        foreach (FileInfo file in fileList)
                                                        {
                                                            if (!Directory.Exists(backpath))
                                                            {
                                                                Common.CreateDirectory(backpath);
                                                            }

                                                            string destinatiopath = backpath + ConfigHelper.Config.Seperator + file.Name;
                                                            // MoveTo with overwrite set replaces any queued file
                                                            // of the same name.
                                                            file.MoveTo(destinatiopath, true);

                                                            Common.WriteLog("Again File move to :-" + destinatiopath, true, LaneID);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Common.WriteLog("Blacklist Merging failed on Lane no." + LaneID, false, LaneID);
                                                    }
                                                }
                                                else
                                                {
                                                    Common.WriteLog("Blacklist Update Failled on Lane no." + LaneID, false, LaneID);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Common.WriteLog("Blacklist Update Failled on Lane no." + LaneID + "--" + ex.Message, false, LaneID);
                                            }
                                            // A one-second pause after each lane's merge attempt,
                                            // whether it succeeded or not.
                                            Thread.Sleep(1000);
                                        }
                                    }
                                }));
                            }

                            Task allTasks = Task.WhenAll(tasks);
                            try
                            {
                                // Blocks until every lane's init task has ended; a faulted task
                                // surfaces here as an exception and is logged.
                                allTasks.Wait();
                            }
                            catch (Exception ex)
                            {
                                Common.WriteLog("(GettingBlacklistTagFromServer)Init Task--" + ex.ToString(), false);
                            }

                            // Lowered only after every lane task has finished, so the file path
                            // stays paused for the whole init push.
                            uniqueTagProcess = false;
                            // The batch copies are no longer needed once all tasks are done, so
                            // their rows are released here.
                            foreach(DataTable dtbl in lstBlacklist)
                            {
                                dtbl.Rows.Clear();
                                dtbl.Dispose();
                            }
                            lstBlacklist.Clear();
                        }

                    }
                    #endregion

                    // Final cleanup for the pass; it also lowers uniqueTagProcess again.
                    if (dtTagID != null && dtTagID.Rows.Count > 0)
                    {
                        uniqueTagProcess = false;
                        dtTagID.Rows.Clear();
                        dtTagID.Dispose();
                    }

                    // Pruning runs once per pass, after both pushes have finished with the lane
                    // folders.
                    DeleteXmlFiles();

                    // Together with the 30-second sleep below, a normal pass repeats about every
                    // 90 seconds.
                    Thread.Sleep(System.TimeSpan.FromMinutes(1));
                }
                catch (Exception ex)
                {
                    // Lowering the flag here keeps a failed init pass from blocking the XML file
                    // path forever.
                    uniqueTagProcess = false;
                    Common.WriteLogIntit("GettingBlacklistTagFromServer()--" + ex.ToString(), false);
                }
                Thread.Sleep(System.TimeSpan.FromSeconds(30));
                // A heartbeat line that is written after every pass, including failed ones.
                Common.WriteLogIntit("I am live.=GettingBlacklistTagFromServer()", true);
            }
        }

        /// <summary>
        /// Worker loop for incremental changes. Each pass refreshes lane status, then when
        /// FileBasedDataTransfer is 0 it pulls changed tags from the server and sends them to every
        /// lane in parallel; otherwise it applies the queued XML files of each eligible lane. It
        /// then sleeps 60 seconds, and any exception is logged so the loop continues.
        /// </summary>
        public static void DataTransferServerToLane()
        {
            while (IsThreadStart)
            {
                // Runs before every pass; because PingStatus sends ten pings per lane with 200 ms
                // gaps, this takes at least about two seconds even when all lanes answer.
                UpdateLaneStatus();
                Common.WriteLog("DataTransferServerToLane = Process Start", true);
                try
                {
                    #region Diff

                    if (ConfigHelper.Config.FileBasedDataTransfer.Equals(0))
                    {
                        DataTable dtLane = new DataTable();
                        DataTable dtTagID = new DataTable();
                        DataSet ds = new DataSet();


                        Dictionary<string, string> dictParam = new Dictionary<string, string>();
                        dictParam.Clear();
                        // OperationType 8 returns the lanes (with LastSynchTime and
                        // BlacklistUpdateTillTime) in the first table and the changed tags (with
                        // SynchTime) in the second.
                        dictParam.Add("OperationType", "8");
                        dictParam.Add("_LaneID", "0");
                        dictParam.Add("_IsActive", "0");

                        Common.WriteLog("Going to fetch Diff TagID...", true);
                        ds = BL.GetDataTableByProcedure(dictParam, "USP_Fastag_BlacklistStatus_Get");

                        if (ds != null && ds.Tables.Count > 1)
                        {
                            dtLane = ds.Tables[0];
                            dtTagID = ds.Tables[1];

                            List<Task> tasks = new List<Task>();
                            if (dtTagID != null && dtTagID.Rows.Count > 0 && dtLane.Rows.Count > 0)
                            {
                                // Newest SynchTime among the fetched tags; on success it is stored
                                // as each lane's BlacklistUpdateTillTime, moving that lane's
                                // watermark forward.
                                DateTime drSynchTime = (DateTime)dtTagID.Rows.OfType<DataRow>().Max(r => r["SynchTime"]);

                                // The spread between the lanes' watermarks; a positive Interval
                                // means the lanes are at different points, which enables the
                                // per-lane filtering below. Example: one lane at 10:00 and another
                                // at 10:05 give an Interval of 5.
                                DateTime minLastSynchTime = (DateTime)dtLane.Rows.OfType<DataRow>().Min(r => r["BlacklistUpdateTillTime"]);
                                DateTime maxLastSynchTime = (DateTime)dtLane.Rows.OfType<DataRow>().Max(r => r["BlacklistUpdateTillTime"]);

                                double Interval = (maxLastSynchTime - minLastSynchTime).TotalMinutes;

                                if (Interval > 0)
                                {
                                    Common.WriteLog("Found time interval between min & max time . minute=" + Interval, true);
                                }

                                string sqlStr = "";
                                // DataSynchType picks how the shared SQL text is built: "1" uses
                                // DiffString, "2" uses DiffStringFinal, and any other value leaves
                                // it empty ("0" inserts the table directly further on).
                                if (ConfigHelper.Config.DataSynchType.Equals("1"))
                                {
                                    sqlStr = Common.DiffString(dtTagID);
                                }
                                else if (ConfigHelper.Config.DataSynchType.Equals("2"))
                                {
                                    sqlStr = Common.DiffStringFinal(dtTagID);
                                }

                                // dr is a foreach variable, so each lambda captures its own row;
                                // the connection details are read inside the task.
                                foreach (DataRow dr in dtLane.Rows)
                                {
                                    tasks.Add(Task.Run(() =>
                                    {
                                        try
                                        {
                                            string connectionStr = string.Format(ConfigHelper.Config.LocalConString, dr["LaneIP"].ToString().Trim(), dr["LaneDatabaseName"].ToString().Trim(), "laneappuser", "<LANE_DB_PASSWORD>");
                                            string LaneID = Convert.ToString(dr["LaneID"]);
                                            DateTime LastSynchTime = Convert.ToDateTime(dr["LastSynchTime"]);
                                            DateTime BlacklistUpdateTillTime = Convert.ToDateTime(dr["BlacklistUpdateTillTime"]);
                                            DataTable dtUpdatedTillTime = new DataTable();

                                            MySqlHelperNew mySqlHelper = new MySqlHelperNew();

                                            // Type "2" neither truncates the temp table here nor
                                            // runs the merge query further on.
                                            if (!ConfigHelper.Config.DataSynchType.Equals("2"))
                                            {
                                                int retValue = mySqlHelper.ExecuteIUQuery("truncate table ihmclblacklistfinaltagdetailstemp", true, connectionStr);
                                                if (retValue < 0)
                                                {
                                                    Common.WriteLog("truncate table ihmclblacklistfinaltagdetailstemp failed.", false);
                                                }
                                            }

                                            bool isValid = false;
                                            MySqlBulkDAL objBulk = new MySqlBulkDAL();
                                            MySqlHelperConnectorDAL mySqlHelperConnector = new MySqlHelperConnectorDAL();

                                            if (ConfigHelper.Config.DataSynchType.Equals("0"))
                                            {
                                                isValid = mySqlHelperConnector.SaveDiffFile(dtTagID, connectionStr, LaneID);
                                            }
                                            else
                                            {
                                                // Per-lane filtering happens only when the lanes
                                                // disagree and more than 20,000 rows were fetched.
                                                // Rows newer than this lane's watermark are kept: 1
                                                // to 20,000 of them are inserted, more than that
                                                // marks the lane for a full init load, and none
                                                // gives a log line. Example: 50,000 fetched, 3,000
                                                // newer gives a 3,000-row insert.
                                                if (Interval > 0 && dtTagID.Rows.Count > 20000)
                                                {
                                                    // CopyToDataTable throws on no rows; an empty clone then leads to "Filter data not found."
                                                    IEnumerable<DataRow> newerRows = dtTagID.Rows.OfType<DataRow>().Where(r => Convert.ToDateTime(r["SynchTime"]) > BlacklistUpdateTillTime);
                                                    dtUpdatedTillTime = newerRows.Any() ? newerRows.CopyToDataTable<DataRow>() : dtTagID.Clone();
                                                    if (dtUpdatedTillTime.Rows.Count > 0 && dtUpdatedTillTime.Rows.Count <= 20000)
                                                    {
                                                        string filterSqlStr = Common.DiffStringFinal(dtUpdatedTillTime);

                                                        Common.WriteLog("Going to Filter Tags Bulk insert on lane no.=" + LaneID + " , total rows=" + dtTagID.Rows.Count.ToString() + ", Filter rows=" + dtUpdatedTillTime.Rows.Count.ToString(), true);
                                                        isValid = objBulk.SaveDiffFile(filterSqlStr, connectionStr, LaneID);
                                                    }
                                                    else if (dtUpdatedTillTime.Rows.Count > 20000)
                                                    {
                                                        // Written to the server database; isValid stays
                                                        // false, so this lane's watermark is not advanced in
                                                        // this pass.
                                                        int retVal = mySqlHelper.ExecuteIUQuery("UPDATE LaneFastagProcess SET IsInitTransfer=0 WHERE LaneID=" + LaneID + ";", false, ConfigHelper.Config.ServerConString);
                                                        Common.WriteLog("UPDATE LaneFastagProcess IsInitTransfer=0 on lane no.=" + LaneID + " , bcz found total rows=" + dtUpdatedTillTime.Rows.Count.ToString() + " & Lastsynch - " + BlacklistUpdateTillTime.ToString("yyyy-MM-dd HH:mm:ss.fff"), true);
                                                    }
                                                    else
                                                    {
                                                        Common.WriteLog("Filter data not found.", true);
                                                    }
                                                }
                                                else
                                                {
                                                    Common.WriteLog("Going to Bulk insert on lane no.=" + LaneID + " , total rows=" + dtTagID.Rows.Count.ToString(), true);
                                                    // Without filtering, every lane receives the same
                                                    // SQL text built once before the loop.
                                                    isValid = objBulk.SaveDiffFile(sqlStr, connectionStr, LaneID);
                                                }
                                            }

                                            if (isValid)
                                            {
                                                try
                                                {
                                                    Common.WriteLog("Blacklist Updated Successfully on Lane no." + LaneID + ", SynchTyme between " + LastSynchTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " & " + drSynchTime.ToString("yyyy-MM-dd HH:mm:ss.fff"), true);

                                                    // Merges the temp table into the live table as an
                                                    // upsert: existing tags get their fields overwritten
                                                    // and SynchTime set to now.
                                                    string query = "INSERT INTO ihmclblacklistfinaltagdetails(TagID, Status, EffectiveDate, ReasonCode,BLHID,SynchTime) select" +
                                                        " t.TagID,t.Status,t.EffectiveDate,t.ReasonCode,t.BLHID,now() from ihmclblacklistfinaltagdetailstemp t ON DUPLICATE KEY UPDATE Status = t.Status,ReasonCode = t.ReasonCode,EffectiveDate = t.EffectiveDate,BLHID = t.BLHID,SynchTime = now();";

                                                    // Type "2" skips the merge and counts it as a
                                                    // success with the value 1.
                                                    int ret = ConfigHelper.Config.DataSynchType.Equals("2") ? 1 : mySqlHelper.ExecuteIUQuery(query, true, connectionStr);
                                                    if (ConfigHelper.Config.DataSynchType.Equals("2"))
                                                    {
                                                        isValid = true;
                                                    }


                                                    // On success the lane's history row is refreshed and
                                                    // the server watermark is set to drSynchTime, the
                                                    // newest time in the whole fetch, even when only a
                                                    // filtered subset was inserted.
                                                    if (ret >= 0)
                                                    {
                                                        Common.WriteLog("Blacklist Merge Successfully on Lane no." + LaneID + ", Rows Effected Count =" + ret.ToString(), true);

                                                        ret = mySqlHelper.ExecuteIUQuery("INSERT INTO fastagblacklistupdatehistory(ProjectID, PlazaID, LastUPdatetime, BlKSyncTime, NetworkStatus) values(1, 1, now(), now(), '') ON DUPLICATE KEY UPDATE LastUPdatetime = now(),"+
                                                            "\tBlKSyncTime = now();", true, connectionStr);

                                                        // Formatted with milliseconds so the stored
                                                        // watermark keeps the full precision of drSynchTime.
                                                        int retVal = mySqlHelper.ExecuteIUQuery("UPDATE LaneFastagProcess SET IsUpdate=1, BlacklistUpdateTime=NOW(), BlacklistUpdateTillTime='" + drSynchTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "' WHERE LaneID=" + LaneID + ";", false, ConfigHelper.Config.ServerConString);
                                                        if (retVal > 0)
                                                        {
                                                            Common.WriteLog("Updated LaneFastagProcess Successfully on Lane no." + LaneID, true);
                                                        }
                                                        else
                                                        {
                                                            Common.WriteLog("LaneFastagProcess updation failed on Lane no." + LaneID, false);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Common.WriteLog("Blacklist Merging failed on Lane no." + LaneID, false);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Common.WriteLog("(DataTransferServerToLane)Blacklist Update(inner) Failled on Lane no." + LaneID + "--" + ex.ToString(), false);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Common.WriteLog("(DataTransferServerToLane)Blacklist Update(Outer) Failled on Lane no." + dr["LaneIP"].ToString().Trim() + "--" + ex.ToString(), false);
                                        }

                                    }).ContinueWith(t =>
                                    {
                                        // The task added to the list is this continuation, which
                                        // completes normally even when the work faulted, so faults
                                        // are logged here rather than by the Wait below.
                                        if (t.IsFaulted)
                                        {
                                            Common.WriteLog("(DataTransferServerToLane)Task(IsFaulted)--" + t.Exception.ToString(), false);
                                        }
                                    }));
                                }

                                // Blocks until every lane's transfer and its continuation are
                                // done, so the slowest lane sets the length of the pass.
                                Task allTasks = Task.WhenAll(tasks.ToArray());
                                try
                                {
                                    allTasks.Wait();
                                }
                                catch (Exception ex)
                                {
                                    Common.WriteLog("(DataTransferServerToLane)Task--" + ex.ToString(), false);
                                }
                            }
                        }
                    }
                        #endregion


                else
                {
                        #region XML data

                        Common.WriteLog("Step 1(FileBasedDataTransfer)= Going to Diff File Synch...", true);

                        // File mode takes its lanes from a direct query: only rows with
                        // IsDataMove, IsActive and IsBlackListReq set to 1 and LaneTypeID 1,
                        // joined to the lane configuration for the IP and database name.
                        DataTable dtLaneBlacklist = BL.GetDataTableByQuery("SELECT LaneFastagProcess.LaneID,mlaneconfiguration.LaneIP, mlaneconfiguration.LaneDatabaseName FROM LaneFastagProcess inner join mlaneconfiguration " +
                        " on LaneFastagProcess.LaneID = mlaneconfiguration.TollLaneID where" +
                        " LaneFastagProcess.IsDataMove=1 " +
                        " AND " +
                        " LaneFastagProcess.IsActive=1 AND LaneFastagProcess.IsBlackListReq=1 AND " +
                        " LaneFastagProcess.LaneTypeID=1;");

                        Common.WriteLog("Step 2=Total Lanes=" + dtLaneBlacklist.Rows.Count, true);

                        List<Task> tasks = new List<Task>();
                        if (dtLaneBlacklist != null && dtLaneBlacklist.Rows.Count > 0)
                        {
                            // The whole file pass is skipped while the init push is replacing lane
                            // tables; the queued files stay put until a later pass.
                            if (!uniqueTagProcess)
                            {
                                foreach (DataRow dr in dtLaneBlacklist.Rows)
                                {
                                    Common.WriteLog("Step 3=Going Add Task of Lane=" + dr["LaneIP"].ToString().Trim(), true);

                                    tasks.Add(Task.Run(() =>
                                    {
                                        try
                                        {
                                            Common.WriteLog("Step 4= Going to Connect Lane=" + dr["LaneIP"].ToString().Trim(), true);
                                            Common.WriteLog("Step 4= Going to Connect Lane=" + dr["LaneIP"].ToString().Trim(), true, dr["LaneIP"].ToString().Trim());

                                            string connectionStr = string.Format(ConfigHelper.Config.LocalConString, dr["LaneIP"].ToString().Trim(), dr["LaneDatabaseName"].ToString().Trim(), "laneappuser", "<LANE_DB_PASSWORD>");
                                            string LaneID = Convert.ToString(dr["LaneID"]);

                                            MySqlHelperNew mySqlHelper = new MySqlHelperNew();
                                            bool isValid = mySqlHelper.ConnectionVerify(connectionStr, LaneID, false);

                                            // isValid is passed as the log's success flag, so a
                                            // failed connection is logged as a failure line.
                                            Common.WriteLog("Step 5= Connected Lane=" + dr["LaneIP"].ToString().Trim(), isValid, LaneID);

                                            if (isValid)
                                            {

                                                MySqlBulkDAL objBulk = new MySqlBulkDAL();

                                                string backpath = ConfigHelper.Config.Drive + "BelroTo" + ConfigHelper.Config.Seperator + "BlacklistFilesForLane" + ConfigHelper.Config.Seperator + "Lane" + LaneID;
                                                string updatepath = ConfigHelper.Config.Drive + "BelroTo" + ConfigHelper.Config.Seperator + "BlacklistFiles" + ConfigHelper.Config.Seperator + "Lane" + LaneID;
                                                // Reads only the top level of the lane's queue
                                                // folder; if the folder is missing, GetFiles throws
                                                // and the outer catch skips this lane.
                                                string[] TagIDFiles = Directory.GetFiles(backpath, "*.xml", SearchOption.TopDirectoryOnly);

                                                Common.WriteLog("Step 6========== Load all files count= " + TagIDFiles.Count() + "===========", true, LaneID);
                                                foreach (string file in TagIDFiles)
                                                {
                                                    try
                                                    {
                                                        Common.WriteLog("Going to load xml data of lane no.=" + LaneID + ", File-Path :- " + file, true, LaneID);
                                                        DataSet ds = new DataSet();
                                                        // Only the first table read from each XML file is
                                                        // used.
                                                        ds.ReadXml(file);

                                                        if (ds != null && ds.Tables.Count > 0)
                                                        {
                                                            // ToTable below materializes this sort, so rows are
                                                            // sent grouped by ReasonCode, highest first, and
                                                            // oldest UpdatedTime first within each group.
                                                            ds.Tables[0].DefaultView.Sort = "ReasonCode Desc, UpdatedTime Asc";

                                                            //sorted DataTable
                                                            DataTable dt = ds.Tables[0].DefaultView.ToTable();

                                                            if (dt.Rows.Count > 0)
                                                            {
                                                                // The newest UpdatedTime in the file; it becomes
                                                                // BlKSyncTime in the lane's history row after a
                                                                // successful load.
                                                                DateTime max = dt.Rows.OfType<DataRow>().Select(k => Convert.ToDateTime(k["UpdatedTime"])).Max();

                                                                // Lane-side batches use SynchLaneRecordCount, which
                                                                // is set separately from the server-side
                                                                // SynchRecordCount.
                                                                List<System.Data.DataTable> lstBlacklist = SplitDataTableTomultiple(dt, ConfigHelper.Config.SynchLaneRecordCount);

                                                                // DiffStringFinalFile is an instance method, so it
                                                                // needs a Common instance, unlike the static
                                                                // DiffString helpers above.
                                                                Common objCommon = new Common();

                                                                Common.WriteLog("Going to Bulk insert Tags on lane no.=" + LaneID + " , total rows=" + dt.Rows.Count.ToString(), true, LaneID);
                                                                bool isValid1 = false;
                                                                // Each batch is turned into SQL and sent in turn; a
                                                                // failure stops the loop, and since the file is
                                                                // moved only on success it stays queued and is
                                                                // retried on the next pass.
                                                                foreach (System.Data.DataTable dtbl in lstBlacklist)
                                                                {
                                                                    string Sqlstr = objCommon.DiffStringFinalFile(dtbl);
                                                                    isValid1 = objBulk.SaveDiffFile(Sqlstr, connectionStr, LaneID);
                                                                    if (isValid1.Equals(false))
                                                                    {
                                                                        Common.WriteLog("Process terminated bcz diff insersion failled on Lane =" + LaneID + " , total rows=" + dtbl.Rows.Count.ToString(), true, LaneID);
                                                                        break;
                                                                    }
                                                                    Common.WriteLog("Bulk inserted lane no.=" + LaneID + " , total rows=" + dtbl.Rows.Count.ToString(), true, LaneID);
                                                                    // Each sent batch's rows are released right away to
                                                                    // keep memory down while a large file is processed.
                                                                    dtbl.Rows.Clear();
                                                                    dtbl.Dispose();

                                                                    Thread.Sleep(100);
                                                                }

                                                                if (isValid1)
                                                                {
                                                                    mySqlHelper.ExecuteIUQuery("INSERT INTO fastagblacklistupdatehistory(ProjectID, PlazaID, LastUPdatetime, BlKSyncTime, NetworkStatus) values(1, 1, now(), '" + max.ToString("yyyy-MM-dd HH:mm:ss") + "', '') ON DUPLICATE KEY UPDATE LastUPdatetime = now(),\tBlKSyncTime = '" + max.ToString("yyyy-MM-dd HH:mm:ss") + "';", true, connectionStr);

                                                                    // In file mode the server watermark for the lane is
                                                                    // set to the current time, not to the file's newest
                                                                    // UpdatedTime.
                                                                    int retVal = mySqlHelper.ExecuteIUQuery("UPDATE LaneFastagProcess SET IsUpdate=1, BlacklistUpdateTime=NOW(), BlacklistUpdateTillTime='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "' WHERE LaneID=" + LaneID + ";", false, ConfigHelper.Config.ServerConString);
                                                                    if (retVal > 0)
                                                                    {
                                                                        Common.WriteLog("Updated LaneFastagProcess Successfully on Lane no." + LaneID, true, LaneID);
                                                                    }
                                                                    else
                                                                    {
                                                                        Common.WriteLog("LaneFastagProcess updation failed on Lane no." + LaneID, false, LaneID);
                                                                    }

                                                                    // An applied file is copied into today's archive
                                                                    // folder and then deleted from the queue; copying
                                                                    // with overwrite replaces a same-named archived
                                                                    // file.
                                                                    FileInfo f = new FileInfo(file);
                                                                    string destinatiopath = updatepath + ConfigHelper.Config.Seperator + "Updated" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
                                                                    Common.WriteLog("Going move to file :-" + destinatiopath, true, LaneID);

                                                                    Common.CreateDirectory(destinatiopath);
                                                                    destinatiopath = destinatiopath + ConfigHelper.Config.Seperator + f.Name;
                                                                    string sourcepath = backpath + ConfigHelper.Config.Seperator + f.Name;

                                                                    Common.WriteLog("source path :-" + sourcepath, true, LaneID);
                                                                    Common.WriteLog("destinatioin path :-" + destinatiopath, true, LaneID);
                                                                    if (File.Exists(sourcepath))
                                                                    {
                                                                        File.Copy(sourcepath, destinatiopath, true);
                                                                        Common.WriteLog("File moved to :-" + destinatiopath, true, LaneID);
                                                                        File.Delete(sourcepath);
                                                                    }
                                                                    else
                                                                    {
                                                                        Common.WriteLog("File not found Path :- " + destinatiopath, true, LaneID);
                                                                    }
                                                                }
                                                                dt.Rows.Clear();
                                                                dt.Dispose();
                                                            }
                                                            else
                                                            {
                                                                // An empty file is archived in the same way, so it
                                                                // is not read again on every pass.
                                                                FileInfo f = new FileInfo(file);
                                                                Common.WriteLog("Blank File :-" + f.Name, true, LaneID);
                                                                string destinatiopath = updatepath + ConfigHelper.Config.Seperator + "Updated" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
                                                                Common.WriteLog("Going move to file :-" + destinatiopath, true, LaneID);

                                                                Common.CreateDirectory(destinatiopath);
                                                                destinatiopath = destinatiopath + ConfigHelper.Config.Seperator + f.Name;
                                                                string sourcepath = backpath + ConfigHelper.Config.Seperator + f.Name;

                                                                Common.WriteLog("source path :-" + sourcepath, true, LaneID);
                                                                Common.WriteLog("destinatioin path :-" + destinatiopath, true, LaneID);
                                                                if (File.Exists(sourcepath))
                                                                {
                                                                    File.Copy(sourcepath, destinatiopath, true);
                                                                    Common.WriteLog("File move to :-" + destinatiopath, true, LaneID);
                                                                    File.Delete(sourcepath);
                                                                }
                                                                else
                                                                {
                                                                    Common.WriteLog("File not found Path :- " + destinatiopath, true, LaneID);
                                                                }
                                                            }
                                                            ds.Tables.Clear();
                                                            ds.Dispose();
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A failing file is logged and skipped; the
                                                        // remaining files of the lane are still processed.
                                                        Common.WriteLog("Blacklist Update(Inner) Failled on Lane no." + dr["LaneIP"].ToString().Trim() + "--" + ex.ToString(), false, LaneID);
                                                    }
                                                }
                                                // The count logged is the number of files found, not
                                                // the number applied.
                                                Common.WriteLog("Step 7= All Files Transfer===========" + TagIDFiles.Count() + "==============", true, LaneID);
                                            }
                                            else
                                            {
                                                // A lane that fails the connection check is logged
                                                // and skipped for this pass.
                                                Common.WriteLog("Blacklist Update(GettingBlacklistTagFromServer) Failled on Lane no." + dr["LaneIP"].ToString().Trim(), false, Convert.ToString(dr["LaneID"]));
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Common.WriteLog("Blacklist Update(Outer) Failled on Lane no." + dr["LaneIP"].ToString().Trim() + "--" + ex.ToString(), false, Convert.ToString(dr["LaneID"]));
                                        }

                                    }).ContinueWith(t =>
                                    {
                                        if (t.IsFaulted)
                                        {
                                            Common.WriteLog("Task(IsFaulted)--" + t.Exception.ToString(), false);
                                        }
                                    }));
                                }

                                Common.WriteLog("Task: All Task Start", true);
                                Task allTasks = Task.WhenAll(tasks.ToArray());
                                try
                                {
                                    // Wait blocks until every lane task and its continuation are
                                    // done.
                                    allTasks.Wait();
                                    Common.WriteLog("Task: All Task Complete", true);
                                }
                                catch (Exception ex)
                                {
                                    Common.WriteLog("Task--" + ex.ToString(), false);
                                }
                            }
                            else
                            {
                                Common.WriteLog("Unique Tag Process is running.", true);
                            }

                        }
                        else
                        {
                            Common.WriteLog("Lane details not found.", false);
                        }
                        #endregion
                    }  
                }
                catch (Exception ex)
                {
                    Common.WriteLog("DataTransferServerToLane()--" + ex.ToString(), false);
                }

                Thread.Sleep(System.TimeSpan.FromSeconds(60));
                Common.WriteLog("DataTransferServerToLane = Process End", true);
            }
        }

        /// <summary>
        /// Splits a table into copies of at most batchSize rows, keeping row order. A table that
        /// already fits, even an empty one, comes back as one full copy under its own name.
        /// Otherwise rows go into a clone that is copied out whenever it fills or the last row
        /// arrives, named Table_1, Table_2 and so on. Example: 25 rows with batchSize 10 give 10,
        /// 10 and 5. A batchSize of zero or less never fills, so all the rows come back in one
        /// table.
        /// </summary>
        private static List<DataTable> SplitDataTableTomultiple(DataTable originalTable, int batchSize)
        {
            List<DataTable> lstTables = new List<DataTable>();
            DataTable dtBatch = originalTable.Clone();
            int rowCount = 0;
            int tableNo = 1;

            // A copy is returned even here, so callers that clear and dispose batches never touch
            // the original table.
            if (originalTable.Rows.Count <= batchSize)
            {
                lstTables.Add(originalTable.Copy());
            }
            else
            {
                for (int index = 0; index < originalTable.Rows.Count; index++)
                {
                    dtBatch.ImportRow(originalTable.Rows[index]);
                    rowCount++;

                    // The last-row test flushes a final partial batch that would never reach
                    // batchSize.
                    if (index + 1 == originalTable.Rows.Count || rowCount == batchSize)
                    {
                        dtBatch.TableName = "Table_" + tableNo;
                        lstTables.Add(dtBatch.Copy());
                        // Clearing after Copy is safe because Copy already holds its own rows.
                        dtBatch.Rows.Clear();
                        tableNo++;
                        rowCount = 0;
                    }
                }
            }
            return lstTables;
        }

        /// <summary>
        /// Two phases. First every lane is checked in parallel (ping, then database connection) to
        /// set IsActive and, on success, LastUpdateTime, and lanes not seen up within 30 seconds
        /// are forced inactive. Then each lane's state is reported one by one with OperationType
        /// 11, and on a "done" reply IsPingStatus takes the IsActive value. Every exception is
        /// logged or ignored, so the caller's loop keeps running.
        /// </summary>
        public static void UpdateLaneStatus()
        {
            try
            {
                if (lstLane != null && lstLane.Count > 0)
                {
                    List<Task> tasks = new List<Task>();

                    foreach (var ml in lstLane)
                    {
                        tasks.Add(Task.Run(() =>
                        {
                            // Each PingStatus call takes at least about two seconds, so running
                            // the lanes in parallel keeps the total close to the slowest lane.
                            ml.IsActive = PingStatus(ml.LaneIPAddress);
                            if (ml.IsActive.Equals(true))
                            {
                                string connectionString = string.Format(ConfigHelper.Config.LocalConString, ml.LaneIPAddress.Trim(), ml.LaneDBName.Trim(), "laneappuser", "<LANE_DB_PASSWORD>");
                                MySqlHelperNew mySqlHelperNew = new MySqlHelperNew();
                                // A lane that answers pings but whose database connection fails is
                                // still marked inactive.
                                ml.IsActive = mySqlHelperNew.ConnectionVerify(connectionString, ml.LaneID.ToString(), false);
                            }
                            // LastUpdateTime only moves forward on a successful check, so it keeps
                            // the last time the lane was seen up.
                            ml.LastUpdateTime = ml.IsActive.Equals(true) ? DateTime.Now : ml.LastUpdateTime;
                        }));
                    }
                    Task allTasks = Task.WhenAll(tasks);
                    try
                    {
                        // Task errors are ignored here; a lane whose task failed keeps its earlier
                        // values until the staleness check below.
                        allTasks.Wait();
                    }
                    catch
                    {}
                }

                // Forces inactive any lane not seen up for more than 30 seconds, which covers
                // lanes whose check task failed before setting IsActive. Example: last up at
                // 10:00:00, checked at 10:00:31, gives 31 seconds, so the lane is marked inactive.
                lstLane.Where(w => DateTime.Now.Subtract(w.LastUpdateTime).TotalSeconds > 30).ToList().ForEach(i => i.IsActive = false);

                if (lstLane != null && lstLane.Count > 0)
                {
                    foreach (var ml in lstLane)
                    {
                        try
                        {

                            Dictionary<string, string> dictParam = new Dictionary<string, string>();
                            dictParam.Add("OperationType", "11");
                            dictParam.Add("_LaneID", ml.LaneID.ToString());
                            dictParam.Add("_IsActive", ml.IsActive.Equals(true) ? "1" : "0");

                            DataSet ds = BL.GetDataTableByProcedure(dictParam, "USP_Fastag_BlacklistStatus_Get");

                            DataTable dtResult = new DataTable();
                            if (ds != null && ds.Tables.Count > 0)
                            {
                                dtResult = ds.Tables[0];
                            }
                            // Only a first-column value of "done" counts as accepted; any other
                            // reply leaves IsPingStatus unchanged and writes no log.
                            if (dtResult != null && dtResult.Rows.Count > 0 && dtResult.Rows[0][0].ToString().Equals("done"))
                            {
                                // Updates every entry that has this LaneID, so duplicate rows for
                                // one lane stay in agreement.
                                lstLane.Where(w => w.LaneID.Equals(ml.LaneID)).ToList().ForEach(i => i.IsPingStatus = i.IsActive);
                                Common.WriteLogIntit("Lane-" + ml.LaneID + " is " + (ml.IsActive.Equals(true) ? "Up" : "Down") + "--Last Up Time-" + ml.LastUpdateTime.ToString("HH:mm:ss.fff"), true);
                            }
                        }
                        catch (Exception ex)
                        {
                            Common.WriteLogIntit("Update Status = " +ex.Message, false);
                        }
                    }    
                }
            }
            catch (Exception ex)
            {
                Common.WriteLogIntit("UpdateLaneStatus() = " + ex.Message, false);
            }
        }

        /// <summary>
        /// Sends ten pings with a one-second timeout, 200 ms apart. Any exception counts as a
        /// failure, and a success resets the counter to zero, so only the failures after the last
        /// success count. Example: the first four fail and the rest succeed gives 0, so true; the
        /// third succeeds and the last seven fail gives 7 &gt; 5, so false. Worst case it takes
        /// about 12 seconds.
        /// </summary>
        public static bool PingStatus(string IPAddress)
        {
            bool IsPass = true;
            int PingFailCount = 0;

            for (int i=0;i<10;i++)
            {
                try
                {
                    using System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
                    System.Net.NetworkInformation.PingReply reply = ping.Send(IPAddress, 1000);
                    if (reply != null)
                    {
                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                        { PingFailCount = 0; }
                        else
                        {
                            PingFailCount++;
                        }
                    }
                    else
                    { PingFailCount++; }
                }
                catch
                {
                    PingFailCount++;
                }
                Thread.Sleep(200);
            }
            if (PingFailCount > 5)
            {
                IsPass = false;
            }
            return IsPass;
        }

        /// <summary>
        /// Prunes XML files for each lane in ConfigHelper.Config.dtLanes, using the lane ID from
        /// the first column. It deletes queued and archived files in the lane's BlacklistFiles
        /// folder and queued files in its BlacklistFilesForLane folder, each by the age of its last
        /// access. The lane configuration is loaded first when it is missing or empty.
        /// </summary>
        private static void DeleteXmlFiles()
        {
            try
            {
                if (ConfigHelper.Config.dtLanes == null || ConfigHelper.Config.dtLanes.Rows.Count.Equals(0))
                {
                    ConfigHelper.Config.GetLaneConfiguration();
                }

                string blacklistFilesPath = ConfigHelper.Config.Drive + "BelroTo" + ConfigHelper.Config.Seperator + "BlacklistFiles" + ConfigHelper.Config.Seperator;

                string blacklistFilesForLanePath = ConfigHelper.Config.Drive + "BelroTo" + ConfigHelper.Config.Seperator + "BlacklistFilesForLane" + ConfigHelper.Config.Seperator;
                if(ConfigHelper.Config.dtLanes != null && ConfigHelper.Config.dtLanes.Rows.Count > 0)
                {
                    foreach (DataRow dr in ConfigHelper.Config.dtLanes.Rows)
                    {
                        string folder = blacklistFilesPath + ConfigHelper.Config.Seperator + "Lane" + dr[0].ToString();
                        if (Directory.Exists(folder))
                        {
                            // Deletes a top-level file when it was last accessed on a different
                            // day-of-month and more than 15 minutes ago. Example: at 00:05 a file
                            // accessed at 23:55 the previous day is kept, and at 00:11 it is
                            // deleted.
                            Directory.GetFiles(folder, "*.*",
                                                 SearchOption.TopDirectoryOnly).Select(f => new FileInfo(f))
                            .Where(f => f.LastAccessTime.Day != DateTime.Now.Day && f.LastAccessTime < DateTime.Now.AddMinutes(-15)).ToList()
                            .ForEach(f => f.Delete());
                        }

                        string updatedFolder = folder + ConfigHelper.Config.Seperator + "Updated";
                        if (Directory.Exists(updatedFolder))
                        {
                            // The dated archive folders are searched recursively, and any file not
                            // accessed for more than 72 hours is deleted.
                            Directory.GetFiles(updatedFolder, "*.*",
                                                 SearchOption.AllDirectories).Select(f => new FileInfo(f))
                            .Where(f => f.LastAccessTime < DateTime.Now.AddHours(-72)).ToList()
                            .ForEach(f => f.Delete());
                        }
                         
                        string folder2 = blacklistFilesForLanePath + ConfigHelper.Config.Seperator + "Lane" + dr[0].ToString();

                        // The queue in BlacklistFilesForLane is pruned only when the lane's
                        // BlacklistFiles folder also exists, using the same day and 15-minute
                        // rule.
                        if (Directory.Exists(folder2) && Directory.Exists(folder))
                        {
                            Directory.GetFiles(folder2, "*.*",
                                                 SearchOption.TopDirectoryOnly).Select(f => new FileInfo(f))
                            .Where(f => f.LastAccessTime.Day != DateTime.Now.Day && f.LastAccessTime < DateTime.Now.AddMinutes(-15)).ToList()
                            .ForEach(f => f.Delete());
                             
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error stops pruning for the remaining lanes until the next pass.
                Common.WriteLogIntit("DeleteXmlFiles()" + ex.ToString(),false);
            }
        }
    }
}
