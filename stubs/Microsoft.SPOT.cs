// Stand-in for the board's runtime (.NET Micro Framework 4.2, Microsoft.SPOT): only the members
// that src/ calls. The board itself is not rebuilt; pins only keep their level, the SPI bus
// answers from the run folder's file named after its module (SPI2), and the clock is never set.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        public static void Print(string text)
        {
            Console.WriteLine(text);
        }//end Print
    }

    public static class ResourceUtility
    {
        public static object GetObject(ResourceManager rm, Enum id)
        {
            return rm.GetObject(id.ToString());
        }//end GetObject
    }
}

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        static readonly Stopwatch sinceStart = Stopwatch.StartNew();

        /// <summary>
        /// The machine's clock is never set here; the program keeps using the machine's time.
        /// </summary>
        public static void SetLocalTime(DateTime dt)
        {
        }//end SetLocalTime

        public static TimeSpan GetMachineTime()
        {
            return sinceStart.Elapsed;
        }//end GetMachineTime
    }

    public static class Cpu
    {
        public enum Pin
        {
            GPIO_Pin6 = 6,
            GPIO_Pin15 = 15
        }
    }

    public class OutputPort : IDisposable
    {
        bool level;

        public OutputPort(Cpu.Pin portId, bool initialState)
        {
            level = initialState;
        }

        public void Write(bool state)
        {
            level = state;
        }//end Write

        public void Dispose()
        {
        }//end Dispose
    }

    /// <summary>
    /// Each word written is answered with the word that the run folder's file for this module
    /// lists for it ("F004 5050", hex, one pair a line, read afresh each call); other words get 0.
    /// </summary>
    public class SPI
    {
        public enum SPI_module
        {
            SPI2
        }

        public class Configuration
        {
            public readonly SPI_module SPI_mod;

            public Configuration(Cpu.Pin ChipSelect_Port, bool ChipSelect_ActiveState, uint ChipSelect_SetupTime,
                uint ChipSelect_HoldTime, bool Clock_IdleState, bool Clock_Edge, uint Clock_RateKHz, SPI_module SPI_mod)
            {
                this.SPI_mod = SPI_mod;
            }
        }

        readonly Configuration config;

        public SPI(Configuration config)
        {
            this.config = config;
        }

        public void WriteRead(ushort[] writeBuffer, ushort[] readBuffer)
        {
            string[] lines = File.Exists(config.SPI_mod.ToString()) ? File.ReadAllLines(config.SPI_mod.ToString()) : new string[0];
            for (int i = 0; i < readBuffer.Length; i++)
            {
                readBuffer[i] = 0;
                foreach (string line in lines)
                {
                    string[] pair = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (pair.Length == 2 && ushort.Parse(pair[0], NumberStyles.HexNumber) == writeBuffer[i])
                    {
                        readBuffer[i] = ushort.Parse(pair[1], NumberStyles.HexNumber);
                    }
                }
            }
        }//end WriteRead
    }
}

namespace Microsoft.SPOT.IO
{
    /// <summary>
    /// The volume is the run folder: its root is the volume's name, its sizes those of the
    /// folder's disk.
    /// </summary>
    public class VolumeInfo
    {
        public readonly string RootDirectory;

        public VolumeInfo(string volumeName)
        {
            RootDirectory = volumeName;
        }

        public long TotalSize
        {
            get { return new DriveInfo(Directory.GetCurrentDirectory()).TotalSize; }
        }

        public long TotalFreeSpace
        {
            get { return new DriveInfo(Directory.GetCurrentDirectory()).TotalFreeSpace; }
        }
    }
}
