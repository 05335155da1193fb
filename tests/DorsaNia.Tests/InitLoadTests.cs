/*
 * Covers the init load, which replaces a lane's whole tag list, and the daily reset that requests
 * it. The first test marks lane 1 as pending and lets the service load every tag through the init
 * table. It then checks that recently accessed archive files are copied back to the lane folder
 * and that a tag changed during the load still arrives by a later diff pass. The second runs the
 * host inside the test process so it can set Logic.LastInitTime, and the third calls the procedure
 * helper directly to check its failure flag.
 */
using System.Data;
using DorsaNia.Helper;
using DorsaNia.Logic;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace DorsaNia.Tests
{
    public class InitLoadTests
    {
        [Fact]
        public void PendingLaneGetsTheWholeListInBatchesAndRecentArchivesReplayed()
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1", isInitTransfer: 0);
            // BlacklistMergeTime is set an hour back, so recent.xml, accessed now, falls after it.
            // old.xml is set two hours back, and the test only checks that it stays in the
            // archive.
            Db.Query(Db.Central, "UPDATE LaneFastagProcess SET BlacklistMergeTime = NOW() - INTERVAL 1 HOUR WHERE LaneID=1;");
            // STALE is not in the central list, and the final check expects only T1 to T5, so the
            // load must replace the lane list instead of adding to it.
            Db.Query(Db.Lane("lane1"), "INSERT INTO ihmclblacklistfinaltagdetails(TagID, Status) VALUES ('STALE', 'B');");
            for (int i = 1; i <= 5; i++)
            {
                Db.AddTag("T" + i, "B");
            }
            string archive = service.LaneFolder("BlacklistFiles", 1) + "/Updated/" + service.Today;
            Directory.CreateDirectory(archive);
            File.WriteAllText(archive + "/recent.xml", "<NewDataSet />");
            File.WriteAllText(archive + "/old.xml", "<NewDataSet />");
            File.SetLastAccessTime(archive + "/old.xml", DateTime.Now.AddHours(-2));

            // With SynchRecordCount=1, the five tags are inserted in batches of one, which the log
            // check below relies on.
            service.Start("--SynchRecordCount=1");

            // A tag changed while the load is written reaches the lane by a later diff pass.
            Service.WaitFor(() => Convert.ToInt32(Db.Scalar(Db.Lane("lane1"), "SELECT COUNT(*) FROM ihmclblacklistfinaltagdetailsinit;")) > 0, "the init load");
            Db.Query(Db.Central, "UPDATE blacklisttags SET Status='W' WHERE CardID='T1';");
            string replayed = service.LaneFolder("BlacklistFilesForLane", 1) + "/recent.xml";
            Service.WaitFor(() => File.Exists(replayed), "the replayed archive");
            // After the load, 1 marks the lane as no longer pending.
            Assert.Equal(1, Convert.ToInt32(Db.LaneProcess(1, "IsInitTransfer")));
            Assert.True(File.Exists(archive + "/old.xml"));
            // Five tags in batches of one.
            Assert.Contains("Bulk inserted in ihmclblacklistfinaltagdetailsinit, Lane No. 1. total rows=1,", service.Log());
            // Given 90 seconds, since the change arrives only with a later diff pass.
            Service.WaitFor(() => Db.LaneTags("lane1") == "T1=W,T2=B,T3=B,T4=B,T5=B", "the change made during the load", 90);
            Assert.Equal(Db.NewestSynchTime(), Db.TillTime(1));
        }

        [Fact]
        public void FirstPassOfANewDayMarksEveryLaneForAnInitLoad()
        {
            using var service = new Service();
            Db.Reset();
            // Lanes of type 2 are neither checked nor served, so only the daily reset touches them.
            Db.Query(Db.Central, "INSERT INTO LaneFastagProcess(LaneID, LaneTypeID, IsInitTransfer) VALUES (1, 2, 1), (2, 2, 1);");
            // Sets the in-process static to yesterday, so the first pass sees a new day; this only
            // works because the host runs in this process and not through Service.Start.
            Logic.Logic.LastInitTime = DateTime.Now.AddDays(-1);

            using IHost host = Program.CreateHostBuilder(new[] { "--Drive=" + service.Drive, "--UniqueTagInit=1" }).Build();
            // Only the Drive folder is taken from service. Its process is never started, so
            // Dispose just deletes the folder.
            host.Start();
            try
            {
                // Both lanes start at 1, so a sum of 0 shows the reset rewrote every row.
                Service.WaitFor(() => Convert.ToInt32(Db.Scalar(Db.Central, "SELECT SUM(IsInitTransfer) FROM LaneFastagProcess;")) == 0, "the daily reset");
                Assert.Equal(DateTime.Today, Logic.Logic.LastInitTime.Date);
                Service.WaitFor(() => service.Log().Contains("Going to fetch Diff TagID..."), "the diff pass");
            }
            finally
            {
                // The loops end after their current pass; let it finish before the next test.
                Logic.Logic.IsThreadStart = false;
                host.StopAsync().Wait();
                Thread.Sleep(1000);
            }
        }

        [Fact]
        public void FailedLaneProcedureCallClearsTheSuccessFlag()
        {
            // Points the static config at the central database and sets IsSuccess first, so the
            // test can see the failed call clear it.
            ConfigHelper.Config.ServerConString = Db.Central;
            ConfigHelper.Config.IsSuccess = true;

            // OperationType 10 as the init load sends it, but without its other two parameters.
            DataSet ds = new MySqlHelperNew().GetDataTableByProcedure(new Dictionary<string, string> { ["OperationType"] = "10" }, "USP_Fastag_BlacklistStatus_Get");

            // The failure comes back as a DataSet without tables, not as an exception.
            Assert.Empty(ds.Tables);
            Assert.False(ConfigHelper.Config.IsSuccess);
        }
    }
}
