/*
 * Holds delays in seconds, bound from configuration and read by Programme.
 */
using GallaTor.Hosting;

namespace Lordaren.Apps.JobScheduler.Startup
{
    public class JobSchedulerSettings : IApplicationSettings
    {
        public int NbSecondsBeforeUpdateSchedules { get; set; }
        public int NbSecondsDelayAfterException { get; set; }
    }
}
