/*
 * Holds the mission's depth profile. init fills a three-step ascent table and a one-step descent
 * table, each step holding a target depth, a PV value and a park time. Because usbCable is forced
 * to true, the shallow set of values is the one loaded. EngrLogger logs the last descent entry as
 * the target anchor depth, so init must run before EngrLogger.init, or that depth reads as 0.0.
 */
using System;
using System.IO; //Microsoft.SPOT.IO
using Microsoft.SPOT;
using Microsoft.SPOT.IO;

namespace miniCPF
{
    class MissionConfigFile
    {
        public struct DepthTable
        {
            public double depth;
            public double PV;
            public TimeSpan parkTime;
        }
        public static DepthTable[] ascendTable = new DepthTable[3];
        public static DepthTable[] descendTable = new DepthTable[1];

        /// <summary>
        /// With three arguments, TimeSpan takes hours, minutes and seconds, so this is 60 seconds.
        /// </summary>
        public static TimeSpan parkSamplePeriod = new TimeSpan(0, 0, 60);

        static bool usbCable = true;
        public static void init()
        {
            //Initialize the configuration parameters.
            usbCable = false;
            //comment the next line for a free-running cpf mode.
            usbCable = true;
            // The second assignment overrides the first, so the else branch runs only if that line
            // is removed.
            if (usbCable)
            {
                //Ascend Depth Table
                ascendTable[0].depth = 1.0;
                ascendTable[0].PV = 0.05;
                // With four arguments, TimeSpan takes days, hours, minutes and seconds, so this is
                // a 5-minute park.
                ascendTable[0].parkTime = new TimeSpan(0, 0, 5, 0);

                ascendTable[1].depth = 0.5;
                ascendTable[1].PV = 0.05;
                ascendTable[1].parkTime = new TimeSpan(0, 0, 0, 0);

                ascendTable[2].depth = 0.0;
                ascendTable[2].PV = 0.2;
                ascendTable[2].parkTime = new TimeSpan(0, 0, 0, 0);

                //Descent Depth Table
                descendTable[0].depth = 2.0;
                // Descent uses a negative PV, while every ascent entry uses a positive one.
                descendTable[0].PV = -0.05;
                descendTable[0].parkTime = new TimeSpan(0, 0, 5, 0);
            }
            else
            {
                //Ascend Depth Table
                ascendTable[0].depth = 40.0;
                ascendTable[0].PV = 0.1;
                ascendTable[0].parkTime = new TimeSpan(0, 0, 0, 0);

                ascendTable[1].depth = 30;
                ascendTable[1].PV = 0.1;
                ascendTable[1].parkTime = new TimeSpan(0, 0, 10, 0);

                ascendTable[2].depth = 0.0;
                ascendTable[2].PV = 0.3;
                ascendTable[2].parkTime = new TimeSpan(0, 0, 0, 0);

                //Descent Depth Table
                descendTable[0].depth = 150.0;
                descendTable[0].PV = -0.1;
                descendTable[0].parkTime = new TimeSpan(0, 0, 1, 0);
            }
            return;
        }

    }
}
