using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace miniCPF.Tests
{
    /// <summary>
    /// After Main has ended: the file receive, and the rules that the jobs rest on, called directly
    /// so that no pass of Main runs between the calls.
    /// </summary>
    public partial class FloatTests
    {
        [Fact]
        public void Step16_ReceiveTakesAFileSentByXModemWithoutPadding()
        {
            byte[] data = new byte[2500];
            new Random(7).NextBytes(data);
            data[data.Length - 1] = 65;
            File.WriteAllBytes("tosend", data);
            // As the upload does, the console's own reader is taken off the port meanwhile.
            SerialPort port = (SerialPort)typeof(BTConsole).GetField("consolePort", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            MethodInfo reader = typeof(BTConsole).GetMethod("consolePortDataReceived", BindingFlags.NonPublic | BindingFlags.Static);
            port.DataReceived -= (SerialDataReceivedEventHandler)Delegate.CreateDelegate(typeof(SerialDataReceivedEventHandler), reader);
            Process sx = run.StartOnConsole("sx -k -X tosend < console > console");
            BTConsole.ReceiveFileWhole();
            Assert.True(sx.WaitForExit(30000), "sx did not end");
            run.StartReader();
            Assert.Equal(data, BTConsole.DataArray);
        }

        [Fact]
        public void Step20_Sbe41ParseReadsThePressureFieldOfAReply()
        {
            byte[] message = new byte[256];
            Encoding.ASCII.GetBytes("CTD    12.345, 20.1000, 35.0000\r\n").CopyTo(message, 0);
            Assert.Equal(12.345, SBE41.parse(message));
            Array.Clear(message);
            Encoding.ASCII.GetBytes("CTD 7.5\r\n").CopyTo(message, 0);
            Assert.Equal(7.5, SBE41.parse(message));
        }

        [Fact]
        public void Step21_Sbe41FilterGivesVelocityAverageAndVariance()
        {
            SBE41.LPFResults result = new SBE41.LPFResults();
            for (int i = 1; i <= 7; i++)
            {
                result = SBE41.LPFPressure(i);
            }
            Assert.Equal(7.0, result.LPFPressure);
            Assert.Equal(-0.444665, result.LPFVel, 6);
            Assert.Equal(-0.333333, result.diffVel, 6);
            Assert.Equal(4.0, result.pressureAverage, 9);
            Assert.Equal(4.666667, result.pressureVariance, 6);
        }

        [Fact]
        public void Step22_PidOutputsBecomeElmoJogsOfTheRightSignWithinTheLimits()
        {
            BuoyancyControl.resetPVPID();
            Assert.Equal(50.0, BuoyancyControl.PIDPlatformVelocity(1.0, 0.0).u);
            Assert.False(Elmo.valveOpen);
            RunFolder.WaitForElmo("MO=1;", "JV=100000;", "BG;");
            BuoyancyControl.resetPVPID();
            Assert.Equal(-50.0, BuoyancyControl.PIDPlatformVelocity(-1.0, 0.0).u);
            Assert.True(Elmo.valveOpen);
            RunFolder.WaitForElmo("MO=1;", "JV=-100000;", "BG;");
            BuoyancyControl.resetDepthPID();
            BuoyancyControl.PIDLogValues deeper = BuoyancyControl.PIDDepth(10.0, 2.0);
            Assert.Equal(-5.322353, deeper.u, 6);
            RunFolder.WaitForElmo("MO=1;", "JV=-10644;", "BG;");
        }

        [Fact]
        public void Step23_ElmoCommandsForExtendRetractAndStopWithTheValve()
        {
            Elmo.extendBellows(-300);
            Assert.False(Elmo.valveOpen);
            RunFolder.WaitForElmo("MO=1;", "JV=300;", "BG;");
            Elmo.retractBellows(1500);
            Assert.True(Elmo.valveOpen);
            RunFolder.WaitForElmo("MO=1;", "JV=-1500;", "BG;");
            Elmo.stopMotor();
            Assert.False(Elmo.valveOpen);
            Assert.True(Elmo.motorStopped);
            RunFolder.WaitForElmo("MO=1;", "JV=0;", "BG;", "ST;", "MO=0;");
        }

        [Fact]
        public void Step24_OlderLoggerWritesAFileWithHeaderAndRecords()
        {
            Logger.init();
            Logger.write(Logger.ColumnNums.comment, Logger.getPrefix(new StringBuilder("Logger record")), Logger.ColumnNums.pressure, 1.5);
            Logger.write(new object[] { Logger.ColumnNums.comment, Logger.getPrefix(new StringBuilder("Full row")) }
                .Concat(Enumerable.Range(1, 20).SelectMany(c => new object[] { (Logger.ColumnNums)c, 1234.5 })).ToArray());
            string file = Logger.fileName.ToString();
            Logger.closeFile();
            string[] lines = File.ReadAllLines(file);
            Assert.StartsWith("Date\tTime\tState\tComment\tPressure Timestamp\tPressure\t", lines[0]);
            Assert.EndsWith("\tLat\tLon", lines[0]);
            Assert.EndsWith("\tFile Name = " + file + new string('\t', 21), lines[1]);
            Assert.EndsWith("\tLogger record\t\t1.500000" + new string('\t', 19), lines[lines.Length - 2]);
            Assert.EndsWith("\tFull row\t" + string.Concat(Enumerable.Repeat("1234.500000\t", 20)), lines.Last());
        }

        [Fact]
        public void Step25_ByteQueueSlotReusedByAShortMessageHoldsNoOlderTail()
        {
            ByteQueue queue = new ByteQueue();
            for (int n = 0; n < 512; n++)
            {
                queue.Enqueue(Encoding.UTF8.GetBytes("File Upload Successful"));
                queue.Dequeue();
            }
            queue.Enqueue(Encoding.UTF8.GetBytes("State Entry"));
            byte[] message = queue.Dequeue();
            Assert.Equal("State Entry", Encoding.UTF8.GetString(message).TrimEnd('\0'));
        }

        [Fact]
        public void Step26_ByteQueueKeepsEveryMessageEnqueuedFromTwoThreadsAtOnce()
        {
            for (int round = 0; round < 20; round++)
            {
                ByteQueue queue = new ByteQueue();
                Barrier start = new Barrier(2);
                Thread[] senders = "AB".Select(c => new Thread(() =>
                {
                    start.SignalAndWait();
                    for (int n = 0; n < 200; n++)
                    {
                        queue.Enqueue(new[] { (byte)c });
                    }
                })).ToArray();
                Array.ForEach(senders, t => t.Start());
                Array.ForEach(senders, t => t.Join());
                // A CTD reply may come in between: the SBE41 still wakes after Main has ended.
                string received = "";
                while (queue.Count > 0)
                {
                    received += (char)queue.Dequeue()[0];
                }
                Assert.Equal(200, received.Count(c => c == 'A'));
                Assert.Equal(200, received.Count(c => c == 'B'));
            }
        }
    }
}
