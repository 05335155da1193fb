/*
 * Drives the built service against the central and lane databases and checks how blacklisted tags
 * reach lanes by diff. Each test resets the databases, registers lanes and tags through Db, and
 * only then starts the service, so the first pass sees the seeded data. A pass counts as finished
 * when a lane's BlacklistUpdateTillTime equals the newest SynchTime in blacklisttags, so every
 * wait polls that pair.
 */
using Xunit;

namespace DorsaNia.Tests
{
    public class DiffTransferTests
    {
        [Fact]
        public void EveryLaneGetsTheBlacklistAndAChangedTagOnTheNextPass()
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1");
            Db.AddLane(2, "lane2");
            Db.AddTag("T1", "B");
            Db.AddTag("T2", "B");
            Db.AddTag("T3", "B");

            service.Start("--DataSynchType=0");

            // The target is MAX(SynchTime) read again on every poll, so a tag changed later moves
            // the target with it.
            Service.WaitFor(() => Db.TillTime(1) == Db.NewestSynchTime() && Db.TillTime(2) == Db.NewestSynchTime(), "the first pass");
            foreach (string lane in new[] { "lane1", "lane2" })
            {
                Assert.Equal("T1=B,T2=B,T3=B", Db.LaneTags(lane));
                // After the first pass each lane holds exactly one history row.
                Assert.Equal(1L, Convert.ToInt64(Db.Scalar(Db.Lane(lane), "SELECT COUNT(*) FROM fastagblacklistupdatehistory;")));
            }

            // Changing T2 in the central table is expected to show up on a later pass, which is
            // why the next wait gets 120 seconds instead of the default 60.
            Db.Query(Db.Central, "UPDATE blacklisttags SET Status='W' WHERE CardID='T2';");
            Service.WaitFor(() => Db.LaneTags("lane1") == "T1=B,T2=W,T3=B" && Db.LaneTags("lane2") == "T1=B,T2=W,T3=B", "the changed tag", 120);
            // The lane tags can match before the till-time is written, so the till-time gets its
            // own wait before the temp table is read.
            Service.WaitFor(() => Db.TillTime(1) == Db.NewestSynchTime() && Db.TillTime(2) == Db.NewestSynchTime(), "the till-time of the second pass");
            // The second pass sent the changed tag alone.
            Assert.Equal("T2=W", Db.LaneTags("lane1", "ihmclblacklistfinaltagdetailstemp"));
        }

        /// <summary>
        /// Runs once for each statement synch type; the second value is what the temp table should
        /// hold afterwards, which is empty for type 2.
        /// </summary>
        [Theory]
        [InlineData("1", "T1=B,T2=B")]
        [InlineData("2", "")]
        public void StatementSynchTypesMergeIntoTheLiveTable(string synchType, string tempTable)
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1");
            // A stored X row for T1 shows that the merge overwrites an existing live row instead
            // of only adding new ones.
            Db.Query(Db.Lane("lane1"), "INSERT INTO ihmclblacklistfinaltagdetails(TagID, Status) VALUES ('T1', 'X');");
            Db.AddTag("T1", "B");
            Db.AddTag("T2", "B");

            service.Start("--DataSynchType=" + synchType);

            Service.WaitFor(() => Db.TillTime(1) == Db.NewestSynchTime(), "the pass");
            Assert.Equal("T1=B,T2=B", Db.LaneTags("lane1"));
            // Type 1 goes through the temp table, type 2 straight into the live table.
            Assert.Equal(tempTable, Db.LaneTags("lane1", "ihmclblacklistfinaltagdetailstemp"));
        }

        /// <summary>
        /// Seeds 20,003 rows, so the service has to choose per lane. Lane 2's till-time lies after
        /// the old rows' SynchTime but before the new ones, so it gets only the three new rows.
        /// Lane 1's till-time lies before all of them and would need every row, so it is marked for
        /// an init load instead.
        /// </summary>
        [Fact]
        public void OverTwentyThousandRowsSendsEachLaneItsNewerRowsOrAnInitLoad()
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1", tillTime: "2000-01-01");
            Db.AddLane(2, "lane2", tillTime: "2026-03-01");
            Db.Query(Db.Central, "INSERT INTO blacklisttags(CardID, Status, EffectiveDate, ReasonCode, BLHID, SynchTime)" +
                " SELECT CONCAT('OLD', seq), 'B', '2026-01-01', '01', '7', '2026-01-01' FROM seq_1_to_20000;");
            for (int i = 1; i <= 3; i++)
            {
                // SynchTimes one second apart, all later than both lanes' till-times.
                Db.AddTag("NEW" + i, "B", "2026-06-01 00:00:0" + i);
            }

            service.Start("--DataSynchType=1");

            Service.WaitFor(() => Db.TillTime(2) == Db.NewestSynchTime(), "the pass of lane 2");
            Assert.Equal("NEW1=B,NEW2=B,NEW3=B", Db.LaneTags("lane2"));
            // IsInitTransfer 0 marks a lane as waiting for an init load.
            Service.WaitFor(() => Convert.ToInt32(Db.LaneProcess(1, "IsInitTransfer")) == 0, "lane 1 marked for an init load");
            // Lane 1 receives nothing and keeps its old till-time, leaving the whole list to the
            // init load.
            Assert.Equal("", Db.LaneTags("lane1"));
            Assert.Equal(new DateTime(2000, 1, 1), Db.TillTime(1));
        }
    }
}
