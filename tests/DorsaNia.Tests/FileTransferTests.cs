/*
 * Checks file-based transfer, where tag lists arrive as XML DataSet files in per-lane folders
 * under the service's Drive. The first test writes files into BlacklistFilesForLane, starts the
 * service with FileBasedDataTransfer on, and waits until they are moved under
 * BlacklistFiles/LaneN/Updated/<today> and merged into the lane table. The second calls the merge
 * directly, with no service running. The third ages files by their last-access time and checks
 * which ones the service deletes.
 */
using System.Data;
using DorsaNia.Helper;
using DorsaNia.Logic;
using Xunit;

namespace DorsaNia.Tests
{
    public class FileTransferTests
    {
        /// <summary>A lane's tag file as the README describes it: rows of TagID, Status, UpdatedTime.</summary>
        private static DataTable TagFile(params (string TagID, string Status, string UpdatedTime)[] rows)
        {
            // ReasonCode and FasTagRHID get the same fixed values in every row, so callers pass
            // only the three columns that vary. WriteXml writes each row as an element named after
            // the table.
            var table = new DataTable("Table");
            foreach (string column in new[] { "TagID", "Status", "UpdatedTime", "ReasonCode", "FasTagRHID" })
            {
                table.Columns.Add(column);
            }
            foreach (var row in rows)
            {
                table.Rows.Add(row.TagID, row.Status, row.UpdatedTime, "01", "9");
            }
            return table;
        }

        [Fact]
        public void LaneFilesAreUpsertedAndArchivedAndALaneWithoutAFolderIsLogged()
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1");
            Db.AddLane(2, "lane2");
            // Lane 3 points at database lane1 but gets no folder, so its failure should appear in
            // the lane-3 log.
            Db.AddLane(3, "lane1");
            // One second earlier, so a till-time stored without its fraction of a second still
            // compares as later.
            DateTime started = DateTime.Now.AddSeconds(-1);
            foreach (int lane in new[] { 1, 2 })
            {
                // The stored TAGA has an effective date later than the file's TAGA row, so the
                // file's W must not replace the stored B.
                Db.Query(Db.Lane("lane" + lane), "INSERT INTO ihmclblacklistfinaltagdetails(TagID, Status, EffectiveDate) VALUES ('TAGA', 'B', '2026-12-10 12:00:00');");
                string folder = service.LaneFolder("BlacklistFilesForLane", lane);
                Directory.CreateDirectory(folder);
                // WriteSchema embeds the column schema, so the reader gets the same columns back.
                TagFile(("TAGA", "W", "2026-12-09T12:00:00"), ("TAGB", "B", "2026-12-11T08:00:00")).WriteXml(folder + "/a.xml", XmlWriteMode.WriteSchema);
                TagFile(("TAGC", "B", "2026-12-12T09:30:00")).WriteXml(folder + "/b.xml", XmlWriteMode.WriteSchema);
                // An empty file still counts as one of the three files to archive.
                TagFile().WriteXml(folder + "/empty.xml", XmlWriteMode.WriteSchema);
            }

            service.Start("--FileBasedDataTransfer=1", "--SynchLaneRecordCount=1");

            foreach (int lane in new[] { 1, 2 })
            {
                string archive = service.LaneFolder("BlacklistFiles", lane) + "/Updated/" + service.Today;
                // The archive folder is named for today's local date, and all three files, the
                // empty one included, must arrive there.
                Service.WaitFor(() => Directory.Exists(archive) && Directory.GetFiles(archive).Length == 3, "the archived files of lane " + lane);
                Assert.Empty(Directory.GetFiles(service.LaneFolder("BlacklistFilesForLane", lane)));
                Assert.Equal("TAGA=B,TAGB=B,TAGC=B", Db.LaneTags("lane" + lane));
                Assert.True(Db.TillTime(lane) > started);
                // The bound is TAGB's UpdatedTime, the newest in a.xml and older than b.xml's row,
                // so the check holds whichever file's newest time was recorded.
                Assert.True(Convert.ToDateTime(Db.Scalar(Db.Lane("lane" + lane), "SELECT BlKSyncTime FROM fastagblacklistupdatehistory;")) >= new DateTime(2026, 12, 11, 8, 0, 0));
            }
            // Each lane has its own log file, ending in the lane number.
            Service.WaitFor(() => service.Log("-3.txt").Contains("Failled on Lane no."), "the lane without a folder");
        }

        [Fact]
        public void StoredTagGivesWayOnlyToASameOrLaterEffectiveDate()
        {
            // No service is started here; the DAL is called directly against lane1.
            Db.Reset();
            Db.Query(Db.Lane("lane1"), "INSERT INTO ihmclblacklistfinaltagdetails(TagID, Status, EffectiveDate) VALUES" +
                " ('SAME', 'B', '2026-12-10 12:00:00'), ('LATER', 'B', '2026-12-10 12:00:00'), ('EARLIER', 'B', '2026-12-10 12:00:00');");
            // Rows at the same time as the stored effective date, one second later and one second
            // earlier; only the first two are expected to turn W.
            DataTable file = TagFile(("SAME", "W", "2026-12-10T12:00:00"), ("LATER", "W", "2026-12-10T12:00:01"), ("EARLIER", "W", "2026-12-10T11:59:59"));

            // DiffStringFinalFile turns the table into the input that SaveDiffFile merges, and
            // SaveDiffFile must report success.
            Assert.True(new MySqlBulkDAL().SaveDiffFile(new Common().DiffStringFinalFile(file), Db.Lane("lane1")));

            Assert.Equal("EARLIER=B,LATER=W,SAME=W", Db.LaneTags("lane1"));
        }

        [Fact]
        public void OldTagFilesArePrunedAndFreshOnesStay()
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1");
            string pending = service.LaneFolder("BlacklistFiles", 1);
            string forLane = service.LaneFolder("BlacklistFilesForLane", 1);
            // One archive folder named for an old day and one named for today.
            string oldArchive = pending + "/Updated/2026-01-01";
            string newArchive = pending + "/Updated/" + service.Today;
            // Ages become last-access times. Two days is stale in the pending and for-lane
            // folders, and four days in an old archive is pruned. Two days in today's archive must
            // stay, so archives are kept longer than lane folders.
            var ages = new Dictionary<string, TimeSpan>
            {
                [pending + "/stale.xml"] = TimeSpan.FromDays(2),
                [pending + "/fresh.xml"] = TimeSpan.Zero,
                [forLane + "/stale.xml"] = TimeSpan.FromDays(2),
                [forLane + "/fresh.xml"] = TimeSpan.Zero,
                [oldArchive + "/old.xml"] = TimeSpan.FromDays(4),
                [newArchive + "/recent.xml"] = TimeSpan.FromDays(2),
            };
            foreach (var file in ages)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Key));
                // The smallest valid DataSet XML.
                File.WriteAllText(file.Key, "<NewDataSet />");
                // Set after the write, because writing the file updates its access time.
                File.SetLastAccessTime(file.Key, DateTime.Now - file.Value);
            }

            service.Start();

            Service.WaitFor(() => !File.Exists(pending + "/stale.xml") && !File.Exists(forLane + "/stale.xml") && !File.Exists(oldArchive + "/old.xml"), "the pruning");
            Assert.True(File.Exists(pending + "/fresh.xml"));
            Assert.True(File.Exists(forLane + "/fresh.xml"));
            Assert.True(File.Exists(newArchive + "/recent.xml"));
        }
    }
}
