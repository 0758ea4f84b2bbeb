/*
 * Small helpers for setting the clock, timing a stretch of code with tick and tock, and filling
 * Program.sbStateNames with fixed-width labels. tick and tock share static fields, so timings
 * cannot nest.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Premium.Hardware;
using GHI.Premium.IO;
using GHI.Premium.System;

namespace miniCPF
{
    class CPFUtilities
    {
        static readonly object utilLock = new object();
        static StringBuilder sb = new StringBuilder(256);
        static DateTime synchDateTime;
        static DateTime tickStartTime;
        static DateTime tockEndTime;
        static TimeSpan timeDiff;
        static long elapsedMilliseconds;

        public static void synchTime(int year, int month, int day, int hour, int minute, int second)
        {
            synchDateTime = new DateTime(year, month, day, hour, minute, second);
            // Sets the running system time and the RealTimeClock hardware time to the same value
            // before Program.timeSynched is raised.
            Utility.SetLocalTime(synchDateTime);
            RealTimeClock.SetTime(synchDateTime);

            Program.timeSynched = true;
        }// end synchTime

        public static void tick()
        {
            tickStartTime = System.DateTime.Now;
        }

        public static void tock()
        {
            tockEndTime = DateTime.Now;
            timeDiff = tockEndTime - tickStartTime;

            // Rebuilds total milliseconds from the TimeSpan parts: 1 minute 2.5 seconds gives
            // 60000 + 2000 + 500 = 62500. It must follow a tick, or it measures from an older or
            // default start.
            elapsedMilliseconds = timeDiff.Days * 24 * 3600 * 1000 +
                timeDiff.Hours * 3600 * 1000 + timeDiff.Minutes * 60 * 1000 + timeDiff.Seconds * 1000
                + timeDiff.Milliseconds;
            sb.Clear();
            sb.Append("Elapsed time (mSec) = ");
            sb.Append(elapsedMilliseconds.ToString());
            Debug.Print(sb.ToString());
        }// end tock

        public static void setStateNames()
        {
            // Each label is padded with spaces to 16 characters so names line up in fixed-width
            // output. Indexes 0 through 15 are filled, so sbStateNames needs at least 16 entries.
            Program.sbStateNames[0] = new StringBuilder("SM Not Running  ");
            Program.sbStateNames[1] = new StringBuilder("Run Engr Test   ");
            Program.sbStateNames[2] = new StringBuilder("Initialize      ");
            Program.sbStateNames[3] = new StringBuilder("SOSetBellows    ");
            Program.sbStateNames[4] = new StringBuilder("PreMissionDelay ");
            Program.sbStateNames[5] = new StringBuilder("SurfaceOps      ");
            Program.sbStateNames[6] = new StringBuilder("ABSetBellows    ");
            Program.sbStateNames[7] = new StringBuilder("AB Retract      ");
            Program.sbStateNames[8] = new StringBuilder("Descend         ");
            Program.sbStateNames[9] = new StringBuilder("Anchor          ");
            Program.sbStateNames[10] = new StringBuilder("DeAnchor        ");
            Program.sbStateNames[11] = new StringBuilder("Ascend          ");
            Program.sbStateNames[12] = new StringBuilder("Surface         ");
            Program.sbStateNames[13] = new StringBuilder("EmergencyAscend ");
            Program.sbStateNames[14] = new StringBuilder("ProcessErrors   ");
            Program.sbStateNames[15] = new StringBuilder("Exit            ");
        }// end setStateNames
    }// end class CPFUtilities
}// end miniCPF
