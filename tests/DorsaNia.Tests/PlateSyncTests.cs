/*
 * Checks that, with SynchPlateNumber on, the central plate list in fastagplatenumbers replaces
 * each served lane's mfastagdetails, passing through mfastagdetailstemp.
 */
using Xunit;

namespace DorsaNia.Tests
{
    public class PlateSyncTests
    {
        [Fact]
        public void EveryServedLaneGetsThePlateListInBatches()
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1");
            Db.AddLane(2, "lane2");
            Db.Query(Db.Central, "INSERT INTO fastagplatenumbers(TagID, PlateNumber) VALUES ('T1','P1'), ('T2','P2'), ('T3','P3');");
            // The expected list holds only T1 to T3, so this OLD row must be gone afterwards.
            Db.Query(Db.Lane("lane1"), "INSERT INTO mfastagdetails(TagID, PlateNumber) VALUES ('OLD','P0');");

            // With SynchRecordCount=2, the three plates go as a batch of two and then a batch of
            // one.
            service.Start("--SynchPlateNumber=1", "--SynchRecordCount=2");

            // Each lane reports in its own log file, ending in the lane number.
            Service.WaitFor(() => service.Log("-1.txt").Contains("Plate Number Merge Successfully on Lane no.1") && service.Log("-2.txt").Contains("Plate Number Merge Successfully on Lane no.2"), "the plate sync");
            foreach (string lane in new[] { "lane1", "lane2" })
            {
                Assert.Equal("T1=P1,T2=P2,T3=P3", Db.LaneTags(lane, "mfastagdetails", "PlateNumber"));
            }
            // Three plates in batches of two; lines written by both lanes at once can overwrite each other.
            Assert.Matches("Bulk inserted in mfastagdetailstemp, Lane No. [12]. total rows=2,", service.Log());
        }
    }
}
