/*
 * Plain data holder for ProSim's main database status, filled by ProsimService from the SDK's own
 * info object.
 */
using System;

namespace PrilaNor.Prosim.Model
{
    public class ProsimMainDatabaseInfo
    {
        public bool IsAvailable { get; set; }
        public string Version { get; set; }
        public DateTime Timestamp { get; set; }
        public string SimulatorName { get; set; }
        public string SimulatorPath { get; set; }

    }
}
