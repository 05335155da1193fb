/*
 * Test harness for the service. Service runs the built DorsaNia.dll with dotnet in a separate
 * process, gives it a fresh temporary Drive folder and command-line settings, and reads the logs
 * written there. Db reaches the central and lane MySQL databases directly to seed rows and read
 * results. Tests create a Service in a using block, seed through Db.Reset and the Add methods,
 * call Start, then poll with WaitFor. The databases are shared by all tests, so parallel test runs
 * are turned off for the whole assembly.
 */
using System.Data;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorsaNia.Tests
{
    /// <summary>
    /// The built service run as its own process, with its own Drive folder and settings given on
    /// the command line, as a user starts it. Dispose ends the process.
    /// </summary>
    public sealed class Service : IDisposable
    {
        /// <summary>
        /// A GUID keeps each test's folder apart, and the trailing slash lets paths be built by
        /// plain concatenation.
        /// </summary>
        public readonly string Drive = Path.Combine(Path.GetTempPath(), "dorsania-test-" + Guid.NewGuid().ToString("N")) + "/";
        private Process process;

        /// <summary>
        /// Today's local date in the same format as the archive folder names under Updated.
        /// </summary>
        public string Today => DateTime.Now.ToString("yyyy-MM-dd");

        /// <summary>
        /// For example, LaneFolder("BlacklistFiles", 1) gives Drive +
        /// "BelroTo/BlacklistFiles/Lane1".
        /// </summary>
        public string LaneFolder(string root, int laneID) => Drive + "BelroTo/" + root + "/Lane" + laneID;

        public void Start(params string[] settings)
        {
            // Runs from the test output folder, where the built service dll is copied. Output is
            // redirected, so it has to be read continuously or a full pipe could stall the child.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DorsaNia.dll"));
            start.ArgumentList.Add("--Drive=" + Drive);
            foreach (string setting in settings)
            {
                start.ArgumentList.Add(setting);
            }
            process = Process.Start(start);
            // The handlers throw the lines away; reading asynchronously only keeps both pipes
            // drained.
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Every log file under Drive whose name ends with the suffix, joined.</summary>
        public string Log(string suffix = ".txt")
        {
            string folder = Drive + "BelroTo/Log";
            if (!Directory.Exists(folder))
            {
                return "";
            }
            // Searches subfolders too and sorts the paths, so the joined text always comes in the
            // same order.
            return string.Join("\n", Directory.GetFiles(folder, "*" + suffix, SearchOption.AllDirectories).Order().Select(File.ReadAllText));
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Polls every half second. Once the deadline passes, the assertion fails with the
            // description; a condition that throws fails the test at once.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for: " + what);
                Thread.Sleep(500);
            }
        }

        public void Dispose()
        {
            // A Service that was never started has no process, so only its folder is removed.
            if (process != null && !process.HasExited)
            {
                // Kill(true) ends the whole process tree, and the wait lets it exit before the
                // folder is deleted.
                process.Kill(true);
                process.WaitForExit();
            }
            if (Directory.Exists(Drive))
            {
                Directory.Delete(Drive, true);
            }
        }
    }

    /// <summary>
    /// The central database and the lanes lane1 and lane2 that db/setup.sh made, reached as the
    /// users the service connects as.
    /// </summary>
    public static class Db
    {
        public const string Central = "Server=127.0.0.1;Database=dorsania;Uid=server_db_user;Pwd=<SERVER_DB_PASSWORD>;";

        public static string Lane(string database) => "Server=127.0.0.1;Database=" + database + ";Uid=laneappuser;Pwd=<LANE_DB_PASSWORD>;";

        public static DataTable Query(string connection, string sql, params object[] values)
        {
            using var cn = new MySqlConnection(connection);
            using var cmd = new MySqlCommand(sql, cn);
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            }
            var table = new DataTable();
            new MySqlDataAdapter(cmd).Fill(table);
            return table;
        }

        public static object Scalar(string connection, string sql, params object[] values)
        {
            DataTable table = Query(connection, sql, values);
            // Returns null when there is no row; Convert.ToInt32 turns that null into 0.
            return table.Rows.Count == 0 ? null : table.Rows[0][0];
        }

        /// <summary>
        /// Empties the central tables and both lanes, and registers this machine as the source plaza at the
        /// given address.
        /// </summary>
        public static void Reset(string plazaIP = "127.0.0.1")
        {
            Query(Central, "DELETE FROM mplazas; DELETE FROM mlaneconfiguration; DELETE FROM LaneFastagProcess; DELETE FROM blacklisttags;" +
                " DELETE FROM fastagplatenumbers;" +
                " INSERT INTO mplazas(ServerIPAddress, IsSource, Active) VALUES (@p0, 1, 1);", plazaIP);
            foreach (string lane in new[] { "lane1", "lane2" })
            {
                Query(Lane(lane), "TRUNCATE ihmclblacklistfinaltagdetails; TRUNCATE ihmclblacklistfinaltagdetailstemp; TRUNCATE ihmclblacklistfinaltagdetailsinit;" +
                    " TRUNCATE fastagblacklistupdatehistory; TRUNCATE mfastagdetails; TRUNCATE mfastagdetailstemp;");
            }
        }

        /// <summary>Registers a lane of type 1 at 127.0.0.1, served by the transfer passes.</summary>
        public static void AddLane(int laneID, string database, int isInitTransfer = 1, string tillTime = "2000-01-01", int isActive = 1)
        {
            // Binds @p0 to laneID, @p1 to database, @p2 to isInitTransfer, @p3 to tillTime and @p4
            // to isActive. An isInitTransfer of 1 means no init load is pending. The default
            // tillTime lies before every seeded tag, so the first diff pass sends them all.
            Query(Central, "INSERT INTO mlaneconfiguration(TollLaneID, LaneIP, LaneDatabaseName, LaneTypeID) VALUES (@p0, '127.0.0.1', @p1, 1);" +
                " INSERT INTO LaneFastagProcess(LaneID, LaneTypeID, IsDataMove, IsActive, IsBlackListReq, IsInitTransfer, BlacklistUpdateTillTime) VALUES (@p0, 1, 1, @p4, 1, @p2, @p3);",
                laneID, database, isInitTransfer, tillTime, isActive);
        }

        public static void AddTag(string cardID, string status, string synchTime = null)
        {
            // Without a synchTime, the row gets NOW(3), the current time to the millisecond, so
            // tags added later sort later.
            Query(Central, "INSERT INTO blacklisttags(CardID, Status, EffectiveDate, ReasonCode, BLHID, SynchTime) VALUES (@p0, @p1, '2026-12-01 10:00:00', '01', '7', IFNULL(@p2, NOW(3)));",
                cardID, status, synchTime);
        }

        /// <summary>One column of a lane's LaneFastagProcess row.</summary>
        public static object LaneProcess(int laneID, string column) => Scalar(Central, "SELECT " + column + " FROM LaneFastagProcess WHERE LaneID=@p0;", laneID);

        /// <summary>
        /// A lane's pass is finished when this equals NewestSynchTime.
        /// </summary>
        public static DateTime TillTime(int laneID) => Convert.ToDateTime(LaneProcess(laneID, "BlacklistUpdateTillTime"));

        public static DateTime NewestSynchTime() => Convert.ToDateTime(Scalar(Central, "SELECT MAX(SynchTime) FROM blacklisttags;"));

        /// <summary>A lane table as "TagID=Status" (or another column) pairs in TagID order.</summary>
        public static string LaneTags(string database, string table = "ihmclblacklistfinaltagdetails", string column = "Status") =>
            string.Join(",", Query(Lane(database), "SELECT TagID, " + column + " FROM " + table + " ORDER BY TagID;").Rows.Cast<DataRow>().Select(r => r[0] + "=" + r[1]));
    }
}
