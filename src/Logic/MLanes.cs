/*
 * Plain holder for one lane's ID, IP address, database name, active and ping flags, and last
 * update time.
 */
using System;
using DorsaNia.Helper;

namespace DorsaNia.Logic
{
    public class MLanes
    {
        public int LaneID { get; set; }
        public string LaneIPAddress { get; set; }
        public string LaneDBName { get; set; }
        public bool IsActive { get; set; }
        public bool IsPingStatus { get; set; }
        public DateTime LastUpdateTime { get; set; }
    }
}
