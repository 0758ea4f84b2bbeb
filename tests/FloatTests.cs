using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using Xunit;

namespace miniCPF.Tests
{
    /// <summary>
    /// One run of Program.Main in a run folder, steps in the order of their names; the readings
    /// come from the instruments' files, and waits are shortened only through the mission tables.
    /// </summary>
    [TestCaseOrderer("miniCPF.Tests.ByName", "miniCPF.Tests")]
    public partial class FloatTests : IClassFixture<RunFolder>
    {
        const string DefaultSpi = "F004 5050\nF204 3AB4\nF404 7A87\nF604 7EA2\nF804 7FDC\n";
        const string Bellows50Spi = "F004 51A9\nF204 3AB4\nF404 7A87\nF604 7EA2\nF804 7FDC\n";
        static string firstLogFile;
        readonly RunFolder run;

        public FloatTests(RunFolder run)
        {
            this.run = run;
        }

        [Fact]
        public void Step01_StartUpLogsHeaderSettingsAndOptodeListing()
        {
            run.WaitForLine(0, 30, "Run Engr Test", "State Entry");
            string text = run.ConsoleText;
            Assert.StartsWith("Date\tTime\tState\tComment\tPressure\t", text);
            foreach (string part in new[] { "Program Started", "File Name = " + EngrLogger.fileName, "Volume Total Size:",
                "Volume Free Space:", "PlatVel/Depth PID K = 0.6  80", "PlatVel/Depth PID Ti = 1000000  50000",
                "PlatVel/Depth PID uHigh = 50  50", "Target anchor depth = 2", "Product Name\t4330\t1234" })
            {
                Assert.Contains(part, text);
            }
            Assert.DoesNotContain("\0", text);
        }

        [Fact]
        public void Step02_CtdReadingsReachTheStateRecord()
        {
            run.WaitForLine(0, 20, "CPF State", "\t0.100000\t51.500366\t30.000484");
            int mark = run.Mark();
            run.SetFile("ctd", "3.25, 20.1000, 35.0000");
            run.WaitForLine(mark, 20, "CPF State", "\t3.250000\t");
            run.SetFile("ctd", "0.10, 20.0000, 35.0000");
        }

        [Fact]
        public void Step03_EngineeringTestSamplesTheOptodeUntilItTimesOut()
        {
            run.WaitForLine(0, 20, "Run Engr Test", "O2 Msg\t\t\t\t\t\t20.100000\t31.200000\t35.100000\t");
            int mark = run.Mark();
            run.SetFile("optode", File.ReadAllText("optode").Replace("\t20.1\t", "\t18.5\t").Replace("\t31.2\t", "\t29.75\t")
                .Replace("\t35.1\t", "\t40.25\t").Replace("\t4.2\t", "\t3.5\t"));
            run.WaitForLine(mark, 30, "O2 Msg\t\t\t\t\t\t18.500000\t29.750000\t40.250000\t");

            mark = run.Mark();
            RunFolder.InvokeStateTimer();
            run.WaitForLine(mark, 10, "Run Engr Test", "State timed out");
            run.WaitForLine(mark, 10, "Initialize", "State Entry");
            run.WaitForState(Program.CPFStates.PreMissionDelay, 20);
        }

        [Fact]
        public void Step04_ConsoleCommandsAreLoggedAndOnlyKnownOnesActed()
        {
            int mark = run.Mark();
            foreach (string command in new[] { "DIR", "DOWNENGR", "DOWNMIS", "UPDATAFILE", "FOO" })
            {
                run.Type("$" + command + "\r\n");
                run.WaitForLine(mark, 10, "PreMissionDelay", "Processing Console Command: " + command + "\t");
            }
            run.Type("GO\r\n");
            run.Type("$GOGOGOGOGOGOGOGOGO\r\n");
            run.Type("$dir\r\n$FOO2\r\n");
            run.WaitForLine(mark, 10, "Processing Console Command: dir\t");
            run.WaitForLine(mark, 10, "Processing Console Command: FOO2\t");
            Thread.Sleep(3500);
            Assert.DoesNotContain("Processing Console Command: GOGO", run.ConsoleText.Substring(mark));
            Assert.Equal(Program.CPFStates.PreMissionDelay, Program.CPFState);
        }

        [Fact]
        public void Step05_AdcScanTurnsWordsIntoReadings()
        {
            run.SetFile("SPI2", "F004 4E20\nF204 3C00\nF404 6000\nF604 7000\nF804 7800\n");
            RunFolder.WaitUntil(() => Math.Abs(Program.bellowsPosition - 53.932726) < 1e-5, 10, "bellows position");
            Assert.Equal(29.412352, Program.batteryBusVolts, 5);
            Assert.Equal(2.621528, Program.batteryBusAmps, 5);
            Assert.Equal(2.032564, Program.amps12V, 5);
            Assert.Equal(1.057716, Program.amps33V, 5);
            run.SetFile("SPI2", DefaultSpi);
            RunFolder.WaitUntil(() => Math.Abs(Program.bellowsPosition - 51.500366) < 1e-5, 10, "bellows position");
        }

        [Fact]
        public void Step06_GpsSentenceIsLoggedAndSynchronisesTime()
        {
            int mark = run.Mark();
            using (FileStream gps = RunFolder.OpenOwnPort("COM3", uBloxGPS.start))
            {
                byte[] sentence = Encoding.ASCII.GetBytes("noise$GPRMC,123519,A,4807.03800,N,01131.00000,E,022.4,084.4,230394,003.1,W*6A\r\n");
                gps.Write(sentence, 0, sentence.Length);
                string line = run.WaitForLine(mark, 10, "PreMissionDelay", "\t$GPRMC,123519,A,4807.03800,N,");
                Assert.Contains("W*6A\t", line);
                Assert.True(Program.timeSynched);
            }
        }

        [Fact]
        public void Step07_AducQueuesEveryFifteenthLineAndParsesItsVolts()
        {
            int mark = run.Mark();
            using (FileStream aduc = RunFolder.OpenOwnPort("COM2", ADuC.Init))
            {
                byte[] lines = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(1, 15).Select(i => "$ " + i + ".5 -0.25 3.125\r\n")));
                aduc.Write(lines, 0, lines.Length);
                run.WaitForLine(mark, 10, "$ 15.5 -0.25 3.125");
                Assert.DoesNotContain("$ 14.5", run.ConsoleText.Substring(mark));
            }
            double[] volts = ADuC.parseADuC(Encoding.ASCII.GetBytes("$ 12.75 -0.5 3.0\r\n"));
            Assert.Equal(new[] { 12.75, -0.5, 3.0 }, volts.Take(3));
            Assert.Equal(new[] { 12.0, 1.5 }, ADuC.parseADuC(Encoding.ASCII.GetBytes("$ 12 1.5\r\n")).Take(2));
        }

        [Fact]
        public void Step08_UploadSendsTheOldLogFileAndOpensANewOne()
        {
            string oldFile = firstLogFile = EngrLogger.fileName.ToString();
            File.Delete("uploaded");
            int mark = run.Mark();
            run.Type("$UPENGR\r\n");
            run.Type("$GO\r\n");
            run.WaitForLine(mark, 20, "Waiting 30 seconds. Setup your PC to receive a file using XModem-1K protocol");
            // rx reads the console through a pipe: its flush of the terminal as it ends would
            // otherwise drop its last ACK on the pseudo-terminal.
            Process rx = run.StartOnConsole("cat console | rx -c -X uploaded > console");
            Assert.True(rx.WaitForExit(120000), "rx did not end");
            run.StartReader();
            Assert.Equal(0, rx.ExitCode);
            byte[] sent = File.ReadAllBytes(oldFile);
            byte[] received = File.ReadAllBytes("uploaded");
            Assert.Equal(sent, received.Take(sent.Length));
            Assert.All(received.Skip(sent.Length), b => Assert.Equal(26, b));
            Assert.NotEqual(oldFile, EngrLogger.fileName.ToString());
            // rx drops what reaches the console while it ends, so the record is read from Debug.Print.
            RunFolder.WaitUntil(() => run.DebugText.Contains("SurfaceOps      \tFile Upload Successful\t"), 10, "upload success record");
            run.WaitForState(Program.CPFStates.AutoballastSetBellows, 10);
        }

        [Fact]
        public void Step09_ClosedLogFileHoldsHeaderLineAndWholeRecords()
        {
            string[] lines = File.ReadAllLines(firstLogFile);
            Assert.EndsWith("\t3.3V Cur\t", lines[0]);
            Assert.Contains("\tFile Name = SD\\", lines[1]);
            foreach (string setting in new[] { "Volume Total Size:", "Volume Free Space:", "PlatVel/Depth PID Td = 0.2  10", "Target anchor depth = 2  " })
            {
                Assert.Contains(lines, l => l.Contains("\t" + setting) && l.EndsWith(new string('\t', 33)));
            }
            Assert.Contains(lines, l => l.Contains("\tProduct Name\t4330\t1234"));
            foreach (string queued in new[] { "\tProgram Started", "\tState Entry", "\tState timed out, exiting state", "\tNormal state exit" })
            {
                Assert.Contains(lines, l => l.EndsWith(queued + new string('\t', 33)));
            }
            Assert.All(lines, l => Assert.DoesNotContain("\0", l));
        }

        [Fact]
        public void Step10_MissionProfileDescendsParksSamplesAndAscends()
        {
            RunFolder.WaitUntil(() => run.ElmoCommandsSince(run.ElmoCount() - 3).Contains("JV=-20000;"), 10, "ABSetBellows retract");
            Assert.True(Elmo.valveOpen);
            int mark = run.Mark();
            RunFolder.InvokeStateTimer();
            run.WaitForLine(mark, 10, "ABSetBellows", "State timed out");
            run.WaitForState(Program.CPFStates.AutoballastRetract, 10);

            MissionConfigFile.descendTable[0].depth = 11.0;
            MissionConfigFile.descendTable[0].parkTime = new TimeSpan(0, 0, 40);
            MissionConfigFile.ascendTable[0].parkTime = new TimeSpan(0, 0, 4);
            MissionConfigFile.parkSamplePeriod = new TimeSpan(0, 0, 3);
            int elmo = run.ElmoCount();
            run.SetFile("ctd", "0.50, 20.0000, 35.0000");
            run.WaitForState(Program.CPFStates.Descend, 20);
            RunFolder.WaitUntil(() => run.ElmoCommandsSince(elmo).Any(c => c.StartsWith("JV=-") && c != "JV=-5000;"), 10, "velocity PID retract");
            run.SetFile("ctd", "12.00, 20.0000, 35.0000");
            run.WaitForLine(mark, 20, "Descend", "Starting park period = 00:00:40");
            run.WaitForLine(mark, 10, "Descend", "Sampling Instruments");
            run.WaitForLine(mark, 60, "Descend", "Exiting Park Period");
            run.WaitForState(Program.CPFStates.Ascend, 10);
            Assert.DoesNotContain("Bottom detected", run.ConsoleText.Substring(mark));
            mark = run.Mark();
            run.SetFile("ctd", "0.80, 20.0000, 35.0000");
            run.WaitForLine(mark, 20, "Ascend", "Starting park period = 00:00:04");
            run.WaitForLine(mark, 20, "Ascend", "Exiting Park Period");
            run.SetFile("ctd", "0.40, 20.0000, 35.0000");
            RunFolder.WaitUntil(() => Program.depthTableNum == 2, 20, "last ascend entry");
            run.SetFile("ctd", "0.10, 20.0000, 35.0000");
            run.WaitForState(Program.CPFStates.SurfaceOps, 20);
            Assert.True(Regex.Matches(run.ConsoleText.Substring(mark), "Ascend +\tSampling Instruments").Count >= 2);
        }

        [Fact]
        public void Step11_UploadWithoutReceiverFailsAndTheProgramGoesOn()
        {
            int mark = run.Mark();
            run.Type("$UPENGR\r\n");
            run.WaitForLine(mark, 70, "SurfaceOps", "File Upload Failed");
            mark = run.Mark();
            run.WaitForLine(mark, 10, "SurfaceOps", "CPF State");
        }

        [Fact]
        public void Step12_BottomAnchorsThenDeAnchorsIntoAscend()
        {
            MissionConfigFile.descendTable[0].depth = 20.0;
            MissionConfigFile.descendTable[0].parkTime = new TimeSpan(0, 5, 0);
            run.SetFile("SPI2", Bellows50Spi);
            run.SetFile("ctd", "1.00, 20.0000, 35.0000");
            Thread.Sleep(15000);
            int mark = run.Mark();
            run.Type("$GO\r\n");
            run.WaitForLine(mark, 40, "Descend", "State Entry");
            run.SetFile("ctd", "12.00, 20.0000, 35.0000");
            run.WaitForState(Program.CPFStates.Anchor, 40);
            run.WaitForLine(mark, 10, "Descend", "Bottom detected based on pressure variance value");
            run.WaitForLine(mark, 10, "\tAnchor ", "State Entry");
            int elmo = run.ElmoCount();
            RunFolder.InvokeStateTimer();
            run.WaitForState(Program.CPFStates.DeAnchor, 10);
            RunFolder.WaitUntil(() => run.ElmoCommandsSince(elmo).Contains("JV=10000;"), 10, "DeAnchor extend");
            Thread.Sleep(4000);
            Assert.Equal(Program.CPFStates.DeAnchor, Program.CPFState);
            run.SetFile("ctd", "11.00, 20.0000, 35.0000");
            run.WaitForState(Program.CPFStates.Ascend, 30);
        }

        [Fact]
        public void Step13_LowBatteryStartsEmergencyAscendIntoTheBand()
        {
            int mark = run.Mark();
            int elmo = run.ElmoCount();
            run.SetFile("SPI2", Bellows50Spi.Replace("F204 3AB4", "F204 4000"));
            run.WaitForState(Program.CPFStates.EmergencyAscend, 10);
            run.WaitForLine(mark, 10, "Battery Bus Voltage below threshold");
            run.WaitForLine(mark, 10, "EmergencyAscend", "State Entry");
            RunFolder.WaitUntil(() => run.ElmoCommandsSince(elmo).SkipWhile(c => c != "ST;").Contains("JV=40000;"), 10, "extend into band");
            run.SetFile("SPI2", DefaultSpi.Replace("F004 5050", "F004 4000"));
            RunFolder.WaitUntil(() => Elmo.motorStopped, 10, "stop in band");
        }

        [Fact]
        public void Step14_OverPressureStartsEmergencyAscendIntoTheBand()
        {
            run.SetFile("SPI2", DefaultSpi.Replace("F004 5050", "F004 3B2E"));
            RunFolder.WaitUntil(() => Program.batteryBusVolts > 28.0 && Program.bellowsPosition > 70.0, 10, "battery and bellows readings");
            Program.CPFState = Program.CPFStates.SurfaceOps;
            int mark = run.Mark();
            int elmo = run.ElmoCount();
            run.SetFile("ctd", "600.00, 20.0000, 35.0000");
            run.WaitForLine(mark, 10, "Current depth exceeds max pressure");
            run.WaitForState(Program.CPFStates.EmergencyAscend, 10);
            run.WaitForLine(mark, 10, "EmergencyAscend", "State Entry");
            RunFolder.WaitUntil(() => run.ElmoCommandsSince(elmo).SkipWhile(c => c != "ST;").Contains("JV=-40000;"), 10, "retract into band");
            run.SetFile("SPI2", DefaultSpi.Replace("F004 5050", "F004 4000"));
            RunFolder.WaitUntil(() => Elmo.motorStopped, 10, "stop in band");
            Thread.Sleep(7000);
            Assert.Single(Regex.Matches(run.ConsoleText.Substring(mark), "Current depth exceeds max pressure"));
            run.SetFile("ctd", "0.10, 20.0000, 35.0000");
        }

        [Fact]
        public void Step15_ExitEndsMain()
        {
            int mark = run.Mark();
            run.Type("$EXIT\r\n");
            Assert.True(run.MainThread.Join(15000), "Main did not end");
            run.WaitForLine(mark, 5, "Processing Console Command: EXIT");
            run.WaitForLine(mark, 5, "Exit", "State Entry");
        }
    }
}
