/*
 * Gives timestamps finer than DateTime.Now by adding a Stopwatch's elapsed time to a wall-clock
 * start time taken when the pair was last reset.
 */
using System;
using System.Diagnostics;
namespace Trace
{
    public class HiResDateTime
    {
        DateTime StartTime;
        Stopwatch StopWatch;

        public HiResDateTime()
        {
            this.StartTime = DateTime.Now;
            this.StopWatch = Stopwatch.StartNew();
        }

        public DateTime Now
        {
            get
            {
                // Resynchronize so the time does not drift from the system clock
                if ((DateTime.Now.AddSeconds(-10) > StartTime) || (DateTime.Now.AddSeconds(10) < StartTime))
                {
                    this.StartTime = DateTime.Now;
                    this.StopWatch = Stopwatch.StartNew();
                }

                return StartTime.AddTicks(StopWatch.Elapsed.Ticks);
            }
        }
    }
}
