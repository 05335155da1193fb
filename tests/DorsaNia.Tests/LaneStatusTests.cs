/*
 * Checks the lane-status thread, which tries each lane's database and records Up or Down in the
 * _Intit log and in IsActive.
 */
using Xunit;

namespace DorsaNia.Tests
{
    public class LaneStatusTests
    {
        [Fact]
        public void LaneWithADatabaseIsUpAndLaneWithoutOneIsDown()
        {
            using var service = new Service();
            // A foreign plaza address leaves the lane-status thread alone in the service.
            Db.Reset("127.0.0.9");
            // Each lane starts with IsActive opposite to the expected result, so both assertions
            // show that the thread rewrote it. Lane 3's database does not exist.
            Db.AddLane(1, "lane1", isActive: 0);
            Db.AddLane(3, "lane_missing", isActive: 1);

            service.Start();

            Service.WaitFor(() => service.Log("_Intit.txt").Contains("Lane-3 is Down"), "the lane status");
            Assert.Contains("Lane-1 is Up", service.Log("_Intit.txt"));
            Assert.Equal(1, Convert.ToInt32(Db.LaneProcess(1, "IsActive")));
            Assert.Equal(0, Convert.ToInt32(Db.LaneProcess(3, "IsActive")));
        }
    }
}
