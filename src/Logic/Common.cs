/*
 * Appends timestamped entries to hourly log files under Config.Drive, and builds multi-row MySQL
 * INSERT statements from DataTables of blacklist tag rows. WriteLog and WriteLogIntit share one
 * folder layout per service, date and hour, and call CreateDirectory to build missing folders one
 * segment at a time. The three Diff builders escape every value with MySqlHelper.EscapeString and
 * log and drop rows whose conversion fails. They differ in target table, source column names and
 * handling of duplicate keys. Both log writers swallow their own exceptions, so a failed log write
 * never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;
using DorsaNia.Helper;

namespace DorsaNia.Logic
{
    public class Common
    {
        /// <summary>
        /// Example: at hour 14 with LaneID "3", the path is Drive +
        /// BelroTo\Log\BelroToBlacklistUpdateOnLaneService\&lt;yyyy-MM-dd&gt;\14\14-3.txt. An
        /// empty LaneID gives 14.txt. Drive is joined with no separator, so it must end with one.
        /// </summary>
        public static void WriteLog(string message, Boolean IsSuccess = false, string LaneID = "")
        {
            try
            {
                string hourFolder = "BelroToBlacklistUpdateOnLaneService" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd") + ConfigHelper.Config.Seperator + DateTime.Now.Hour.ToString();
                string fileDirectory = ConfigHelper.Config.Drive + "BelroTo" + ConfigHelper.Config.Seperator + "Log" + ConfigHelper.Config.Seperator + hourFolder;
                if (!Directory.Exists(fileDirectory))
                {
                    CreateDirectory(fileDirectory);
                }
                string fileName = (fileDirectory) + ConfigHelper.Config.Seperator + ((LaneID.Length == 0) ? (DateTime.Now.Hour.ToString()) : (DateTime.Now.Hour.ToString() + "-" + LaneID)) + ".txt";
                // Append creates a missing file and never truncates. FileShare.ReadWrite lets several
                // threads append to the same hourly file, and lets it be read while in use.
                using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Close also closes the FileStream; the using block then disposes it again,
                    // which has no further effect.
                    StreamWriter logWriter = new StreamWriter(fs);
                    // The newline goes before each entry rather than after, so a new file starts
                    // with an empty line and entries from different writers never share a line.
                    logWriter.Write(Environment.NewLine);
                    logWriter.Write(DateTime.Now.ToString("HH:mm:ss.fff") + " | " + message + ", Status=" + (IsSuccess ? "Success" : "Failed"));
                    logWriter.Flush();
                    logWriter.Close();
                }
            }
            catch (Exception ex)
            { }
        }

        public static void WriteLogIntit(string message, Boolean IsSuccess)
        {
            try
            {
                string hourFolder = "BelroToBlacklistUpdateOnLaneService" + ConfigHelper.Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd") + ConfigHelper.Config.Seperator + DateTime.Now.Hour.ToString();
                string fileDirectory = ConfigHelper.Config.Drive + "BelroTo" + ConfigHelper.Config.Seperator + "Log" + ConfigHelper.Config.Seperator + hourFolder;
                if (!Directory.Exists(fileDirectory))
                {
                    CreateDirectory(fileDirectory);
                }

                // Writes to the same hour folder as WriteLog but to a separate file, for example
                // 14_Intit.txt at hour 14, with no lane suffix.
                string fileName = (fileDirectory) + ConfigHelper.Config.Seperator + DateTime.Now.Hour.ToString() + "_Intit" + ".txt";
                using (FileStream fs = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StreamWriter logWriter = new StreamWriter(fs);
                    logWriter.Write(Environment.NewLine);
                    logWriter.Write(DateTime.Now.ToString("HH:mm:ss.fff") + " | " + message + ", Status=" + (IsSuccess ? "Success" : "Failed"));
                    logWriter.Flush();
                    logWriter.Close();
                }
            }
            catch (Exception ex)
            { }
        }

        public static void CreateDirectory(string Path)
        {
            try
            {
                // Splits on the configured separator string. For example, D:\BelroTo\Log gives
                // "D:", "BelroTo" and "Log", so "D:", then D:\BelroTo, then D:\BelroTo\Log are
                // checked and created as needed.
                string[] segments = Path.Split(ConfigHelper.Config.Seperator);
                if (segments.Length > 0)
                {
                    string currentDir = "";
                    foreach (string segment in segments)
                    {
                        // The per-segment catch skips a segment that cannot be created, such as a
                        // drive root, and keeps trying the deeper ones.
                        try
                        {
                            // An empty first segment is the root of an absolute path, such as "/var/x".
                            currentDir = (currentDir.Length > 0 || segment.Length == 0) ? (currentDir + ConfigHelper.Config.Seperator + segment) : (segment);
                            if (!Directory.Exists(currentDir))
                            {
                                Directory.CreateDirectory(currentDir);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex) { }
        }

        public static string DiffString(DataTable dtData)
        {
            // Writes to the temp table. Source column CardID fills TagID, and there is no ON
            // DUPLICATE KEY clause, so every row is a plain insert.
            StringBuilder sb = new StringBuilder("INSERT INTO ihmclblacklistfinaltagdetailstemp(TagID,Status,EffectiveDate,ReasonCode,BLHID,SynchTime)VALUES ");
            List<string> values = new List<string>();
            // If the table is empty or every row fails, no value tuples follow VALUES and the
            // statement ends as "VALUES ;".
            foreach(DataRow dr in dtData.Rows)
            {
                string TempInsertSQL = "";
                try
                {
                    // EffectiveDate goes through Convert.ToDateTime, so DBNull or text that is not
                    // a date throws here. That row is then logged and left out, and the other rows
                    // still go in.
                    TempInsertSQL = string.Format("('{0}','{1}','{2}','{3}','{4}','{5}')",
                        MySqlHelper.EscapeString(Convert.ToString(dr["CardID"])),
                        MySqlHelper.EscapeString(Convert.ToString(dr["Status"])),
                        MySqlHelper.EscapeString(Convert.ToDateTime(dr["EffectiveDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff")),
                        MySqlHelper.EscapeString(Convert.ToString(dr["ReasonCode"])),
                        MySqlHelper.EscapeString(Convert.ToString(dr["BLHID"])),
                        MySqlHelper.EscapeString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")));

                    values.Add(TempInsertSQL);
                }
                catch(Exception ex)
                {
                    WriteLog("DiffString()--" + ex.Message + ", Sql=" + TempInsertSQL, false);
                }
            }
            // Every value is single-quoted, numbers included, so MySQL converts types when it
            // stores them.
            sb.Append(string.Join(",", values));
            sb.Append(";");
            return sb.ToString();
        }


        public static string DiffStringFinal(DataTable dtData)
        {
            // Same row source and columns as DiffString, but the target is the final table.
            StringBuilder sb = new StringBuilder("INSERT INTO ihmclblacklistfinaltagdetails(TagID,Status,EffectiveDate,ReasonCode,BLHID,SynchTime)VALUES ");
            List<string> values = new List<string>();
            foreach (DataRow dr in dtData.Rows)
            {
                string TempInsertSQL = "";
                try
                {
                    TempInsertSQL = string.Format("('{0}','{1}','{2}','{3}','{4}','{5}')",
                        MySqlHelper.EscapeString(Convert.ToString(dr["CardID"])),
                        MySqlHelper.EscapeString(Convert.ToString(dr["Status"])),
                        MySqlHelper.EscapeString(Convert.ToDateTime(dr["EffectiveDate"]).ToString("yyyy-MM-dd HH:mm:ss.fff")),
                        MySqlHelper.EscapeString(Convert.ToString(dr["ReasonCode"])),
                        MySqlHelper.EscapeString(Convert.ToString(dr["BLHID"])),
                        MySqlHelper.EscapeString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")));

                    values.Add(TempInsertSQL);
                }
                catch (Exception ex)
                {
                    WriteLog("DiffStringFinal()--" + ex.Message + ", Sql=" + TempInsertSQL, false);
                }
            }
            sb.Append(string.Join(",", values));
            // On a duplicate key every other column is overwritten with the incoming value, even
            // when the incoming EffectiveDate is older than the stored one.
            sb.Append(" ON DUPLICATE KEY UPDATE Status=VALUES(Status),EffectiveDate=VALUES(EffectiveDate),ReasonCode=VALUES(ReasonCode),BLHID=VALUES(BLHID),SynchTime=VALUES(SynchTime);");
            return sb.ToString();
        }

        /// <summary>
        /// An instance method, unlike the static builders, so callers need a Common object. It
        /// reads a different source shape: TagID, UpdatedTime as EffectiveDate, and FasTagRHID as
        /// BLHID.
        /// </summary>
        public string DiffStringFinalFile(DataTable dtData)
        {
            StringBuilder sb = new StringBuilder("INSERT INTO ihmclblacklistfinaltagdetails(TagID,Status,EffectiveDate,ReasonCode,BLHID,SynchTime)VALUES ");
            List<string> values = new List<string>();
            foreach (DataRow dr in dtData.Rows)
            {
                string TempInsertSQL = "";
                try
                {
                    TempInsertSQL = string.Format("('{0}','{1}','{2}','{3}','{4}','{5}')",
                        MySqlHelper.EscapeString(Convert.ToString(dr["TagID"])),
                        MySqlHelper.EscapeString(Convert.ToString(dr["Status"])),
                        MySqlHelper.EscapeString(Convert.ToDateTime(dr["UpdatedTime"]).ToString("yyyy-MM-dd HH:mm:ss.fff")),
                        MySqlHelper.EscapeString(Convert.ToString(dr["ReasonCode"])),
                        MySqlHelper.EscapeString(Convert.ToString(dr["FasTagRHID"])),
                        MySqlHelper.EscapeString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")));

                    values.Add(TempInsertSQL);
                }
                catch (Exception ex)
                {
                    // Failures are logged with the same "DiffStringFinal()" prefix as
                    // DiffStringFinal.
                    WriteLog("DiffStringFinal()--" + ex.Message + ", Sql=" + TempInsertSQL, false);
                }
            }
            sb.Append(string.Join(",", values));
            // A stored row is replaced only when the incoming EffectiveDate is equal or newer.
            // With stored 10:00 and incoming 09:00, all columns are kept; with incoming 10:00, all
            // are replaced. EffectiveDate is assigned last because MySQL applies these assignments
            // left to right, and each CASE above must compare against the stored date, not one
            // already updated.
            sb.Append(" ON DUPLICATE KEY UPDATE Status= case when EffectiveDate <= VALUES(EffectiveDate) then VALUES(Status) else Status end," +
                "ReasonCode= case when EffectiveDate <= VALUES(EffectiveDate) then VALUES(ReasonCode) else ReasonCode end," +
                "BLHID = case when EffectiveDate <= VALUES(EffectiveDate) then VALUES(BLHID) else BLHID end," +
                "SynchTime= case when EffectiveDate <= VALUES(EffectiveDate) then VALUES(SynchTime) else SynchTime end," +
                "EffectiveDate= case when EffectiveDate <= VALUES(EffectiveDate) then VALUES(EffectiveDate) else EffectiveDate end;");
            return sb.ToString();
        }
    }
}
