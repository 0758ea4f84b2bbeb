// Stand-in for the GHI Premium board libraries: only the members that src/ calls. The real-time
// clock reads the machine's time and never sets it; the SD card is the run folder, always mounted.
using System;

namespace GHI.Premium.Hardware
{
    public static class RealTimeClock
    {
        public static DateTime GetTime()
        {
            return DateTime.Now;
        }//end GetTime

        public static void SetTime(DateTime time)
        {
        }//end SetTime
    }
}

namespace GHI.Premium.IO
{
    public class PersistentStorage
    {
        public PersistentStorage(string deviceId)
        {
        }

        public void MountFileSystem()
        {
        }//end MountFileSystem

        public void UnmountFileSystem()
        {
        }//end UnmountFileSystem
    }
}

namespace GHI.Premium.System
{
}
