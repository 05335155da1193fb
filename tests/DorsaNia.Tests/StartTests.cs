/*
 * Checks what the service does at start. When the plaza address matches the connection, it lists
 * the lanes and runs both transfer loops; when it does not, only the lane-status thread runs; and
 * when a setting fails to parse, no thread starts at all.
 */
using Xunit;

namespace DorsaNia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLogsTheLanesAndStartsBothTransferLoops()
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1");
            Db.AddLane(2, "lane2");

            service.Start();

            // The diff loop writes to the main log and the init loop to the _Intit log.
            Service.WaitFor(() => service.Log().Contains("DataTransferServerToLane = Process Start") && service.Log("_Intit.txt").Contains("Going to fetch Init TagID..."), "both transfer loops");
            string log = service.Log();
            Assert.Contains("Checking mysql connection....OK", log);
            Assert.Contains("Total lanes found = 2", log);
            Assert.Contains("Lane-1, LaneIPAddress=127.0.0.1, LaneDBName=lane1, IsActive=True", log);
            Assert.Contains("Lane-2, LaneIPAddress=127.0.0.1, LaneDBName=lane2, IsActive=True", log);
            Assert.Contains("Service Start Successfully", log);
            Assert.DoesNotContain("not started", log);
        }

        [Fact]
        public void PlazaAddressOutsideTheConnectionStartsOnlyTheLaneStatus()
        {
            using var service = new Service();
            Db.Reset("127.0.0.9");
            Db.AddLane(1, "lane1");

            service.Start();

            Service.WaitFor(() => service.Log().Contains("Blacklist Update on lane process is not started."), "the start");
            // A transfer loop logs within a second or two of the start.
            Thread.Sleep(5000);
            string log = service.Log();
            Assert.Contains("Server IP Address missmatched from mplaza table.", log);
            // After five seconds, neither loop's text may appear in either log.
            Assert.DoesNotContain("DataTransferServerToLane", log);
            Assert.DoesNotContain("Going to fetch Init TagID...", service.Log("_Intit.txt"));
        }

        [Fact]
        public void SettingThatFailsToParseStopsTheStartBeforeAnyThread()
        {
            using var service = new Service();
            Db.Reset();
            Db.AddLane(1, "lane1");

            // A non-number given for a numeric setting.
            service.Start("--SynchRecordCount=x");

            Service.WaitFor(() => service.Log().Contains("Service Start Failled.."), "the failed start");
            // The lane-status thread reports within a few seconds of a start.
            Thread.Sleep(5000);
            Assert.DoesNotContain("Service Start Successfully", service.Log());
            // There is no lane-status line either, so the failed parse also stops the lane-status
            // thread.
            Assert.DoesNotContain("Lane-1 is", service.Log("_Intit.txt"));
        }
    }
}
