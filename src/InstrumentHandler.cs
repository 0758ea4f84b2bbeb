/*
 * Builds a "Sampling Instruments" record tagged with the current time and state, and queues its
 * bytes on the program's message queue under a lock.
 */
using System;
using System.Text;
using Microsoft.SPOT;

namespace miniCPF
{
    class InstrumentHandler
    {
        static object IHLock = new Object();
        static StringBuilder SI = new StringBuilder("Sampling Instruments");
        public static void sampleInstruments(int stationNum)
            {
            lock (IHLock)
            {
                // getPrefix fills one shared builder, so ToString is taken here at once.
                Program.MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(SI).ToString()));
            }
            return;
            }
    }
}
