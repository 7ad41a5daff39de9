using System;
using ServiceStack.DataAnnotations;

namespace QuaraTro.Models
{
    /// <summary>
    /// One row per setup run in the heartbeat database. The progress viewer reads and flags the
    /// same table.
    /// </summary>
    public class Heartbeat
    {
        [AutoIncrement]
        public long Id { get; set; }
        public string ProjectSetupInstanceId { get; set; }
        public string ProjectName { get; set; }
        public string CurrentStep { get; set; }
        public int PercentComplete { get; set; }
        public DateTime LastHeartbeat { get; set; }
        public bool CancelEventSent { get; set; }
        public bool CancelEventReceived { get; set; }
        public bool CanSafelyStopHeartbeat { get; set; }
        public bool ProjectSetupStarted { get; set; }
        public bool Completed { get; set; }
    }
}
