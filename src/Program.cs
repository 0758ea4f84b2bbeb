/*
 * Runs the float's mission as a polled state machine on the main thread. Each pass of Main's loop
 * executes the current state, drains the byte message queue and the delegate queue, reads the
 * CN0254 ADC channels when due, then sleeps 3 s. Timer callbacks only raise flags (stateTimedout,
 * readADC), and the loop consumes them. CTD messages feed the pressure filter, the optional
 * velocity or depth PID, and the emergency-ascend and bottom checks, and those checks can change
 * CPFState from inside processMessageQueue. A state hands off by setting CPFState, setting
 * stateEntry so the next pass runs the new state's entry block, and usually re-arming
 * CPFStateTimer with the new state's timeout.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;

namespace miniCPF
{
    /// <summary>
    /// Holds all mission state in static fields, so every member shares one set of flags, set
    /// points and sensor values. Main's loop and the methods it calls are the only code that reads
    /// them.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Current mission state. Main's switch writes it on normal transitions,
        /// processMessageQueue writes it on the emergency and bottom checks, and
        /// processConsoleCommand writes it for EXIT.
        /// </summary>
        public static CPFStates CPFState;

        /// <summary>
        /// The due time and period are in milliseconds, so this timer does not fire before Main
        /// re-arms it with Change. After each state's timeout expires, the timer repeats every
        /// timeoutDefaultPeriod. A state that stays too long therefore keeps having stateTimedout
        /// raised until a transition re-arms the timer.
        /// </summary>
        private static Timer CPFStateTimer = new Timer(CPFStateTimerCallback, null, 1000000, 1000000);
        private static Timer ADCTimer;

        /// <summary>
        /// Chooses which engineering test the RunEngrTest state runs on each pass of the main loop.
        /// </summary>
        private static EngrTests engrTest = EngrTests.none;
        /// <summary>
        /// Thirty seconds. cycleBellows and stepBellows both use it to time each leg of their
        /// motion.
        /// </summary>
        private static TimeSpan engrTestCyclePeriod = new TimeSpan(0,0,30);
        /// <summary>
        /// Machine time when the current test leg started. Machine time is time since boot, so
        /// changing the local clock does not disturb the leg timing.
        /// </summary>
        private static TimeSpan engrTestStartTime;
        /// <summary>
        /// When true, the selected test runs its one-time setup on the next pass. Entering
        /// RunEngrTest sets it back to true, so re-entering the state repeats the setup.
        /// </summary>
        private static bool firstEngrTest = true;
        /// <summary>
        /// Direction of the current cycleBellows leg. It is flipped before being used, so after the
        /// first retract leg the next leg extends.
        /// </summary>
        private static bool engrTestExtend = true;
        /// <summary>
        /// Speed value passed to Elmo by the bellows tests. Each test sets it during its first-pass
        /// setup.
        /// </summary>
        private static int engrTestSpeed = 0;

        /// <summary>
        /// One half of the SurfaceOps exit condition, which needs both it and telemetryDone. It is
        /// public so other classes can set it, and it is cleared whenever SurfaceOps exits.
        /// </summary>
        public static bool timeSynched = false;
        private static bool telemetryDone = false;
        private static bool missionRun = true;
        /// <summary>
        /// Raised by CPFStateTimerCallback on another thread and polled by the current state. Every
        /// entry block or transition clears it, so a stale timeout does not carry into the next
        /// state.
        /// </summary>
        private static bool stateTimedout = false;
        /// <summary>
        /// True means the next pass runs the current state's entry block. Each entry block clears
        /// it, and each transition sets it again for the new state.
        /// </summary>
        private static bool stateEntry = true;
        public static bool hitBottom = false;
        /// <summary>
        /// Set by the GO console command. PreMissionDelay does not clear it, so a GO received there
        /// moves to SurfaceOps with the flag still set, and SurfaceOps then exits on its first
        /// pass. SurfaceOps is the only place that clears it.
        /// </summary>
        private static bool surfaceOpsGo = false;
        /// <summary>
        /// True while Descend or Ascend is holding at a table entry that has a park time. It also
        /// blocks bottom detection during a descent park.
        /// </summary>
        private static bool parked = false;
        /// <summary>
        /// In EmergencyAscend, false until pressure first reaches surfacePressure. After that,
        /// position messages repeat on a timer instead of waiting for the surface.
        /// </summary>
        private static bool EAOnSurface = false;
        /// <summary>
        /// Checked on every CTD message. When true, the platform velocity PID runs toward
        /// PVSetPoint.
        /// </summary>
        private static bool runPVPID = false;
        /// <summary>
        /// Checked on every CTD message. When true, the depth PID runs toward DepthSetPoint using
        /// the raw pressure.
        /// </summary>
        private static bool runDepthPID = false;
        /// <summary>
        /// Set in Ascend's entry block when the float starts shallower than the first ascend table
        /// depth. It makes the float sink to that depth before the upward table walk begins.
        /// </summary>
        private static bool descendToFirstAscend = false;
        /// <summary>
        /// Set by the UPENGR console command. SurfaceOps handles it and clears it once the upload
        /// call returns.
        /// </summary>
        private static bool uploadEngrFile = false;
        /// <summary>
        /// Set every 3 s by ADCTimerCallback. The main loop clears it after it scans the ADC
        /// channels.
        /// </summary>
        private static bool readADC = false;
        /// <summary>
        /// Byte messages for the main thread. A message is a CTD record starting with "CTD", a
        /// console command starting with "CON", or zero-terminated text that is logged as is.
        /// Enqueue and Dequeue in this file happen under programLock.
        /// </summary>
        public static ByteQueue MessageQueue = new ByteQueue();
        /// <summary>
        /// Queue of entries that each carry a delegate. processSQ passes each entry to its own
        /// delegate, and the main loop empties the queue on every pass.
        /// </summary>
        public static StructQueue sQ = new StructQueue();
        private static StructQueue.qStruct qS = new StructQueue.qStruct();
        /// <summary>
        /// Target platform velocity for the velocity PID. The states make it negative on descent
        /// legs and positive on ascent legs, and set it to 0 for an ascent park or when a descent
        /// park starts.
        /// </summary>
        private static double PVSetPoint = 0.0;
        /// <summary>
        /// Pressure that the depth PID holds. It is set to a descend-table depth while parked on
        /// descent, or to 2 by the holdDepth test.
        /// </summary>
        private static double DepthSetPoint = 0.0;
        /// <summary>
        /// Machine time when the current park began. Descend and Ascend compare it with the table's
        /// parkTime to decide when the park ends.
        /// </summary>
        private static TimeSpan mtParkStartTime;
        /// <summary>
        /// Machine time of the last sample taken during a park. A new sample is due once
        /// parkSamplePeriod has passed since this time.
        /// </summary>
        private static TimeSpan lastParkSampleTime;
        private static TimeSpan mtTimeNow;
        private static TimeSpan timeDiff;
        /// <summary>
        /// Bellows position recorded when Anchor is entered.
        /// </summary>
        private static double initialAnchorBP = 0.0;
        /// <summary>
        /// Index into descendTable in Descend, or into ascendTable in Ascend. It is -1 until
        /// Initialize first sets it to 0.
        /// </summary>
        public static int depthTableNum = -1;
        /// <summary>
        /// Counts passes through Initialize, so it is 1 on the first profile. A value of 1 routes
        /// to PreMissionDelay, and SurfaceOps honours its timeout only while the value is below 2.
        /// </summary>
        private static int profileNum = 0;
        /// <summary>
        /// Machine time of the last Iridium position message sent during EmergencyAscend.
        /// </summary>
        private static TimeSpan EALastSendTime;
        
		/// <summary>
		/// The detailed CN0254, CTD and PID log writes require a value above 2. At 2 they are all
		/// skipped, and only state, error and raw messages are logged.
		/// </summary>
		private static int verbosityLevel = 2;

        /// <summary>
        /// Guards Enqueue and Dequeue on MessageQueue and Dequeue on sQ.
        /// </summary>
        private static object programLock = new object();
        /// <summary>
        /// Holds the message currently being handled. Each Dequeue replaces the array reference.
        /// </summary>
        private static byte[] dequeueMessage = new byte[256];
        /// <summary>
        /// Scratch text shared by the park-start log lines and writeSystemStateMessage. All of
        /// those run on the main thread, and each use clears the builder first.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(256);
        /// <summary>
        /// Sized lastState + 1, which is 17, so any CPFStates value, lastState included, can index
        /// it.
        /// </summary>
        public static StringBuilder[] sbStateNames = new StringBuilder[(int)CPFStates.lastState + 1];
        /// <summary>
        /// Fixed log texts are kept as StringBuilder because EngrLogger.getPrefix takes a
        /// StringBuilder.
        /// </summary>
        private static readonly StringBuilder sbStateEntry = new StringBuilder("State Entry");
        private static readonly StringBuilder sbStateExit = new StringBuilder("Normal state exit");
        private static readonly StringBuilder sbStateTimedout = new StringBuilder("State timed out, exiting state");
        private static readonly StringBuilder emergencyAscendComment = new StringBuilder("Max Pressure Detected, Emergency Ascend");
        private static readonly StringBuilder surfaceOpsWaitLine = new StringBuilder("Waiting for Console Command\r\n");
        private static readonly StringBuilder lastFileName = new StringBuilder(128);
        public static readonly StringBuilder UDF = new StringBuilder("Uploading Data File");
        public static readonly StringBuilder WFCC = new StringBuilder("Waiting for Console Command");
        public static readonly StringBuilder BBVError = new StringBuilder("Battery Bus Voltage below threshold, beginning Emergency Ascend");
        public static readonly StringBuilder BPError = new StringBuilder("Bellows position exceeds limits, beginning Emergency Ascend");
        public static readonly StringBuilder EPP = new StringBuilder("Exiting Park Period");
        public static readonly StringBuilder DepthError = new StringBuilder("Current depth exceeds max pressure, beginning Emergency Ascend");
        public static readonly StringBuilder BottomDetect = new StringBuilder("Bottom detected based on pressure variance value");
        public static readonly StringBuilder TimerNull = new StringBuilder("Surface Ops set state timer null after first profile");

        //  Sensor variables per AB
        private static double pressure = Double.NaN;
        private static double[] ADuCVolts = new double[12];
        /// <summary>
        /// Scaled from CN0254 channel 0 on each ADC read. While it is still NaN, every &lt; and
        /// &gt; test on it is false, so the band checks in SurfaceOpsSetBellows and
        /// AutoballastSetBellows take their in-position branch, and EmergencyAscend stops the
        /// motor.
        /// </summary>
        public static double bellowsPosition = Double.NaN;
        /// <summary>
        /// Scaled from CN0254 channel 1. Each ADC read compares it with minBatteryBusVolts to
        /// trigger EmergencyAscend.
        /// </summary>
        public static double batteryBusVolts = Double.NaN;
        public static double batteryBusAmps = Double.NaN;
        public static double amps12V = Double.NaN;
        public static double amps33V = Double.NaN;
        /// <summary>
        /// Replaced by the array returned from each CN0254.scanAll call. Only indexes 0 to 4 are
        /// used.
        /// </summary>
        private static double[] CN0254Volts = new double[8];
        private static readonly StringBuilder SBE41Header = new StringBuilder("SBE41 Message");
        private static readonly StringBuilder ADuCHeader = new StringBuilder("ADuC Message");
        private static readonly StringBuilder velPIDHeader = new StringBuilder("Vel PID Values");
        private static readonly StringBuilder depthPIDHeader = new StringBuilder("Depth PID Values");
        private static BuoyancyControl.PIDLogValues pidLogValues;
        /// <summary>
        /// Latest filter output from SBE41.LPFPressure. The velocity PID, the max-pressure and
        /// bottom checks, and DeAnchor's exit test all read it.
        /// </summary>
        private static SBE41.LPFResults lpfResults;
        private static readonly StringBuilder sbPMQ = new StringBuilder(256);
        /// <summary>
        /// Holds the text of the command being processed. It goes back to "NONE" once the command
        /// is handled.
        /// </summary>
        private static readonly StringBuilder sbConsoleCommand = new StringBuilder(32);
        private static readonly StringBuilder consoleCommandNONE = new StringBuilder("NONE");
        private static readonly StringBuilder CN0254Header = new StringBuilder("CN0254 Message");

        private static StringBuilder consoleCommandComment = new StringBuilder();
        /// <summary>
        /// Initializes the clock, the console and the instruments, then runs the state loop until
        /// missionRun is cleared. It then closes and unmounts the engineering log. Each pass
        /// handles one state, then messages, delegate entries and the ADC, then sleeps 3 s.
        /// </summary>
        public static void Main()
        {
            //init local time
            Utility.SetLocalTime(GHI.Premium.Hardware.RealTimeClock.GetTime());
            
            // init stateNames and InstrumentID array
            CPFUtilities.setStateNames();

            // start console port
            BTConsole.OpenConsolePort();

            //  Already set to not running, just making sure
            CPFState = CPFStates.NotRunning;
            sbTemp.Clear();
            sbTemp.Append("Program Started");
            lock (programLock)
            {
                // This entry waits in the queue until the first processMessageQueue call, which
                // comes after EngrLogger.init. It also makes sure the queue is not empty for that
                // first call.
                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbTemp).ToString()));
            }
            
            for (int i = 0; i < 10; i++)
            {
                // Writes only to the debug output and has no effect on the mission.
                Debug.Print("Be sure to uncomment bellows position test");
            }

            //  Call Init routines on all hardware devices
            //   Instruments no longer sample in callbacks, only set up a flag.
            MissionConfigFile.init();
            // Must run before any processMessageQueue call, because that method writes to the
            // engineering log.
            EngrLogger.init();            
			SBQue.init(); //switch to Sensor Bucket 4 implementation
            SBE41.Init();
			// Sensor Bucket 4 not used for ADuC or Optode, using previous implementation for both
			
            Elmo.init();
            Optode.init();
            // The returned voltages are discarded here. The loop reads the channels again whenever
            // readADC is set.
            CN0254.scanAll();
            

            // create repeating timer that triggers ADC reads
            ADCTimer = new Timer(ADCTimerCallback, null, 1000, 3000);
            // The sleep lets the instruments queue their first messages before the initial drain
            // below.
            Thread.Sleep(3000);
            //  Sample all our instruments one time and process them for things like cached Platform Velocity.
            processMessageQueue();

            //run the engineering test first
            CPFState = CPFStates.RunEngrTest;
            // Arms the timeout for the engineering test. Its period is timeoutDefaultPeriod, like
            // every later re-arm.
            CPFStateTimer.Change(configFile.RunEngrTestTimeout, configFile.timeoutDefaultPeriod);
            // Runs until the Exit state clears missionRun. Each pass takes at least 3 s because of
            // the sleep at the end.
            while (missionRun)
            {
                switch (CPFState)
                {
                    case CPFStates.RunEngrTest:
                        // Entry blocks follow the same pattern in every state: they stop or reset
                        // outputs, log the entry, and clear stateEntry so they run once per visit.
                        if (stateEntry)
                        {
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            stateEntry = false;
                            firstEngrTest = true;
                            stateTimedout = false;
                        }

                        // Each assignment replaces the one before it, so readOptode is the test
                        // that runs. Optode.doSample is called on every pass, and the state ends
                        // through the timeout check below.
                        engrTest = EngrTests.stepBellows;
                        engrTest = EngrTests.runBellows;
						engrTest = EngrTests.readOptode; //hardcode Optode test
						
                        // if any test criteria met, exit state
                        switch (engrTest)
                        {
                            // Leaves immediately for Initialize after stopping the motor.
                            case EngrTests.none:
                                //stop the bellows
                                Elmo.stopMotor();
                                stateEntry = true;
                                stateTimedout = false;
                                CPFState = CPFStates.Initialize;
                                lock (programLock)
                                {
                                    MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                                }
                                break;
                            // Keeps the state but stops the motor and both PID loops. The state
                            // then ends only by timeout.
                            case EngrTests.noOps:
                                // cleanup any test parameters, like stop bellows and pid loops.
                                Elmo.stopMotor();
                                runPVPID = false;
                                runDepthPID = false;
                                // keep state, continue doing what we're doing
                                break; //do nothing
                            case EngrTests.readOptode:
                                Optode.doSample();
                                break;
                            // Starts one full-speed retract on the first pass and lets it run. The
                            // motor is stopped when the state times out.
                            case EngrTests.runBellows:
                                //set the engineering test to run the bellows full range
                                if (firstEngrTest)
                                {
                                    engrTestSpeed = 10000; //100%
                                    //start the test by retracting the bellows.
                                    Elmo.retractBellows(engrTestSpeed);
                                    firstEngrTest = false;
                                }
                                break;
                            // Alternates retract and extend at 5000. For example, a retract starts
                            // at t=0, an extend starts once t is at least 30 s, and a retract
                            // starts again once t is at least 60 s. Leg changes are only seen once
                            // per loop pass, so each leg can run up to about 3 s longer than the
                            // period.
                            case EngrTests.cycleBellows:
                                if (firstEngrTest)
                                {
                                    engrTestSpeed = 5000; //50%
                                    engrTestStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                    engrTestExtend = false;
                                    Elmo.retractBellows(engrTestSpeed);
                                    Debug.Print("Cycle Bellows: Retract");
                                    firstEngrTest = false;

                                }
                                // The leg start time is reset on each toggle, so every leg is
                                // timed from its own start.
                                if (Microsoft.SPOT.Hardware.Utility.GetMachineTime() - engrTestStartTime >= engrTestCyclePeriod)
                                {
                                    engrTestExtend = !engrTestExtend;
                                    if (engrTestExtend)
                                    {
                                        engrTestStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                        Elmo.extendBellows(engrTestSpeed);
                                        Debug.Print("Cycle Bellows: Extend");
                                    }
                                    else
                                    {
                                        engrTestStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                        Elmo.retractBellows(engrTestSpeed);
                                        Debug.Print("Cycle Bellows: Retract");
                                    }
                                }
                                    break;
                                // Alternates a 30-s extend at 20000 with a 30-s stop. When the
                                // period ends while Elmo reports extending, the motor stops. When
                                // it ends while stopped, the extend restarts. Both cases restart
                                // the leg timer.
                                case EngrTests.stepBellows:
                                    if (firstEngrTest)
                                       {
                                        engrTestSpeed = 20000;
                                        engrTestStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                        engrTestExtend = true;
                                        Elmo.extendBellows(engrTestSpeed);
                                        firstEngrTest = false;
                                    }
                                    if (Microsoft.SPOT.Hardware.Utility.GetMachineTime() - engrTestStartTime >= engrTestCyclePeriod)
                                        {
                                        
                                        if(Elmo.extending)
                                        {
                                       
                                            Elmo.stopMotor();
                                            engrTestStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                                    // delay
												}
                                       

                                                 else
                                                 {
                                               
                                            Elmo.extendBellows(engrTestSpeed);
                                            engrTestStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();;
                                            // extend
                                                 }
                                        
                                        }
                                        break;
                            // Sets the depth PID to hold a pressure of 2 on every CTD message
                            // until the state times out.
                            case EngrTests.holdDepth:
                                DepthSetPoint = 2;
                                runPVPID = false;
                                runDepthPID = true;
                                break;
                            // Clears stateTimedout and moves to Exit, which stops the mission
                            // loop.
                            case EngrTests.exitProgram:
                                Elmo.stopMotor();
                                stateEntry = true;
                                stateTimedout = false;
                                CPFState = CPFStates.Exit;
                                break;
                        }

                        // if state timed out, exit state to Initialize
                        if (stateTimedout)
                        {
                        Elmo.stopMotor();
                        stateEntry = true;
                        stateTimedout = false;
                        lock (programLock)
                        {
                            MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                        }
                        CPFState = CPFStates.Initialize;
                        }
                        break;

                    // Runs in a single pass with no entry block. It starts a new profile, resets
                    // the table index and the console command, and arms the SurfaceOpsSetBellows
                    // timeout.
                    case CPFStates.Initialize:
                        lock (programLock)
                        {
                            MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                        }
                        runPVPID = false;
                        runDepthPID = false;
                        // The first visit takes profileNum from 0 to 1, which later selects
                        // PreMissionDelay. Later visits give 2, 3 and so on, which go straight to
                        // SurfaceOps.
                        profileNum++;
                        depthTableNum = 0;
                        // clear console command
                        sbConsoleCommand.Clear();
                        sbConsoleCommand.Append(consoleCommandNONE);
                        // set exit condition flags
                        stateEntry = true;
                        stateTimedout = false;
                        lock (programLock)
                        {
                            MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                        }
                        // Initialize re-arms the timer itself. That is why Ascend and Surface can
                        // switch here without calling Change.
                        CPFStateTimer.Change(configFile.SOSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                        CPFState = CPFStates.SurfaceOpsSetBellows;
                        break;
                        //in this state, the bellows are moved into the surface position band before
                        //advancing to pre-mission delay (first profile) or surface ops.

                    case CPFStates.SurfaceOpsSetBellows:
                        if (stateEntry)
                        {
                            // stop PID loops
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            stateEntry = false;
                            stateTimedout = false;
                        }

                        // Keeps the bellows inside a band from 51 to 52. For example, 53 starts a
                        // retract, 50.7 starts an extend, and 51.5 stops the motor and leaves the
                        // state. The retracting and extending checks stop the same command from
                        // being re-sent on every pass.
                        if (bellowsPosition > 52.0)
                        {
                            if (!Elmo.retracting)
                            {
                                //retract the bellows
                                Elmo.retractBellows(configFile.SOSetBellowsJV);
                            }
                        }
                        else if (bellowsPosition < 51.0)
                        {
                            if (!Elmo.extending)
                            {
                                //extend the bellows
                                Elmo.extendBellows(configFile.SOSetBellowsJV);
                            }
                        }
                        else
                        {
                            //bellows are in position
                            Elmo.stopMotor();
                            stateEntry = true;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            }
                            // Only the first profile goes through PreMissionDelay.
                            if (profileNum == 1)
                            {
                                CPFStateTimer.Change(configFile.preMissionDelayTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.PreMissionDelay;
                            }
                            else
                            {
                                CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                                CPFState = CPFStates.SurfaceOps;
                            }
                            // Clearing the flag here means a timeout that arrives on the same pass
                            // as the in-position exit is skipped by the block below, so no second
                            // exit is logged.
                            stateTimedout = false;
                        }
                        // On timeout the bellows are left wherever they stopped, and the mission
                        // continues to SurfaceOps.
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;

                        }
                        break;

                    // Holds on the surface with the motor stopped. It waits for a GO command or
                    // the pre-mission delay timeout, and both lead to SurfaceOps.
                    case CPFStates.PreMissionDelay:
                        if (stateEntry)
                        {
                            // stop the bellows and PID loops (still on surface)
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            stateEntry = false;
                            stateTimedout = false;
                        }
                        if (surfaceOpsGo)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            }
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFStateTimer.Change(configFile.surfaceOpsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.SurfaceOps;

                        }
                        break;
                        //in the surface ops state, the bellows are stopped and we wait for a console command
                        // (upload engineering file, go) or for the state timeout.


                    case CPFStates.SurfaceOps:
                        if (stateEntry)
                        {
                            // stop the bellows and PID loops (still on surface)
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            stateEntry = false;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(WFCC).ToString()));
                            }
                        }

                        // The current file name is copied before closeFile and openFile, so the
                        // upload names the file that was just closed while logging goes on through
                        // the reopened logger.
                        if (uploadEngrFile)
                        {
                            lastFileName.Clear();
                            lastFileName.Append(EngrLogger.fileName);
                            EngrLogger.closeFile();
                            EngrLogger.openFile();
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(UDF).ToString()));
                            }
                            BTConsole.uploadDataFileWhole(lastFileName);
                            uploadEngrFile = false;
                        }

                        // Either both timeSynched and telemetryDone are set, or GO has arrived.
                        // All three flags are cleared so the next profile starts without them.
                        if ((timeSynched && telemetryDone) || surfaceOpsGo)
                        {
                            timeSynched = false;
                            telemetryDone = false;
                            surfaceOpsGo = false;
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            }
                            CPFStateTimer.Change(configFile.ABSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastSetBellows;
                        }
                        // Only the first profile, where profileNum is 1, leaves on timeout. From
                        // profile 2 on, the state waits for the flags or GO, and the timer keeps
                        // raising stateTimedout every default period without effect.
                        if (stateTimedout && profileNum<2)
                        {
                            timeSynched = false;
                            telemetryDone = false;
                            surfaceOpsGo = false;
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFStateTimer.Change(configFile.ABSetBellowsTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastSetBellows;
                        }

                        break;

                    // Moves the bellows into a band from 49.5 to 50.5 before the autoballast
                    // retract. For example, 51 retracts, 49 extends, and 50 stops the motor and
                    // moves on.
                    case CPFStates.AutoballastSetBellows:
                        if (stateEntry)
                        {
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            stateEntry = false;
                            stateTimedout = false;
                        }
                        if (bellowsPosition > 50.5)
                        {
                            if (!Elmo.retracting)
                            {
                                //retract the bellows
                                Elmo.retractBellows(configFile.ABSetBellowsJV); //retract half speed
                            }
                        }
                        else if (bellowsPosition < 49.5)
                        {
                            if (!Elmo.extending)
                            {
                                // extend the bellows
                                Elmo.extendBellows(configFile.ABSetBellowsJV); //half speed
                            }
                        }
                        else
                        {
                            //we're half way extended
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            }
                            CPFStateTimer.Change(configFile.ABRetractTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastRetract;
                        }
                        if (stateTimedout)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFStateTimer.Change(configFile.ABRetractTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.AutoballastRetract;
                        }
                        break;

                    // Retracts once on entry, then waits for the pressure to reach
                    // ABDepthThreshold or for the timeout. Both lead to Descend with the motor
                    // stopped.
                    case CPFStates.AutoballastRetract:
                        if (stateEntry)
                        {
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            //retract the bellows at 50%
                            Elmo.retractBellows(configFile.ABRetractJV);
                            stateEntry = false;
                        }
                        // Before the first CTD message pressure is NaN, so this test is false and
                        // the retract continues.
                        if (pressure >= configFile.ABDepthThreshold) //retract until this pressure is achieved
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            }
                            CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Descend;
                            stateTimedout = false;
                        }
                        if (stateTimedout) //if timed out, stop bellows and start descending
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFStateTimer.Change(configFile.descendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Descend;
                        }
                        break;

                    // Walks descendTable in order. It sinks at each entry's velocity until that
                    // entry's depth, then either parks there under the depth PID or samples and
                    // moves on. It switches to Ascend once the table is exhausted or the state
                    // times out.
                    case CPFStates.Descend:
                        if (stateEntry)
                        {
                            //start descending
                            parked = false;
                            depthTableNum = 0;
                            // Math.Abs with the -1 factor makes the set point negative whatever
                            // sign the table holds. For example, a PV of 0.1 or -0.1 both give
                            // -0.1.
                            PVSetPoint = -1.0 * Math.Abs(MissionConfigFile.descendTable[depthTableNum].PV);
                            BuoyancyControl.resetPVPID(); //resetPIDS
                            BuoyancyControl.resetDepthPID(); //resetPIDS                            
                            runDepthPID = false;
                            runPVPID = true;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }

                            stateEntry = false;
                        }
                        if (!parked)
                        {
                            // An entry is reached when the pressure is at or beyond its depth.
                            // Only one entry can be handled per pass, so entries that are close
                            // together are consumed on successive passes.
                            if (pressure >= MissionConfigFile.descendTable[depthTableNum].depth)
                            {
                                // A positive parkTime switches from velocity control to holding
                                // the entry's depth. The depth PID is reset first so it starts
                                // fresh.
                                if (MissionConfigFile.descendTable[depthTableNum].parkTime > TimeSpan.Zero)
                                {
                                    PVSetPoint = 0.0;
                                    DepthSetPoint = MissionConfigFile.descendTable[depthTableNum].depth;
                                    runPVPID = false;
                                    BuoyancyControl.resetDepthPID();
                                    runDepthPID = true; //don't let pv PID run while depth PID is running                   
                                    mtParkStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                    lastParkSampleTime = mtParkStartTime;
                                    sbTemp.Clear();
                                    sbTemp.Append("Starting park period = ");
                                    sbTemp.Append(MissionConfigFile.descendTable[depthTableNum].parkTime.ToString());

                                    lock (programLock)
                                    {
                                        MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbTemp).ToString()));
                                    }
                                    // Takes a sample at the start of the park. More samples follow
                                    // every parkSamplePeriod.
                                    InstrumentHandler.sampleInstruments(depthTableNum);
                                    parked = true;
                                }
                                else //not parking, sample instruments and advance to the next descend depth
                                {
                                    // Samples at the crossing before advancing. When the index
                                    // runs past the table, the set point is left as it is and the
                                    // end-of-table check below moves to Ascend on this same pass.
                                    InstrumentHandler.sampleInstruments(depthTableNum);
                                    depthTableNum++;
                                    if (depthTableNum < MissionConfigFile.descendTable.Length)
                                    {
                                        PVSetPoint = -1.0 * Math.Abs(MissionConfigFile.descendTable[depthTableNum].PV);
                                    }
                                }
                            }


                        }
                        else//parked
                        {
                            // For example, with parkSamplePeriod of 10 min and parkTime of 60 min,
                            // samples are taken at the start and then about every 10 min, and the
                            // descent resumes on the first pass at or after 60 min.
                            mtTimeNow = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                            timeDiff = mtTimeNow - mtParkStartTime;
                            // check if it's time to put another sample in buffer
                            if ((mtTimeNow - lastParkSampleTime) >= MissionConfigFile.parkSamplePeriod)
                            {
                                lastParkSampleTime = mtTimeNow;
                                InstrumentHandler.sampleInstruments(depthTableNum);
                            }
                            // Check if it's time to end park period and resume descent
                            if (timeDiff >= MissionConfigFile.descendTable[depthTableNum].parkTime)
                            {
                                depthTableNum++;
                                if (depthTableNum < MissionConfigFile.descendTable.Length)
                                {
                                    PVSetPoint = -1.0 * Math.Abs(MissionConfigFile.descendTable[depthTableNum].PV);
                                }
                                // Velocity control resumes toward the next entry's set point.
                                // runDepthPID is not cleared here.
                                runPVPID = true;
                                parked = false;
                                lock (programLock)
                                {
                                    MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(EPP).ToString()));
                                }
                            }

                        }

                        // Reached on the pass that advances past the last entry, whether or not
                        // that entry had a park.
                        if (depthTableNum >= MissionConfigFile.descendTable.Length)
                        {
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            stateEntry = true;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            }
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                            stateTimedout = false;
                        }


                        // A timeout cuts the descent short and starts the ascent from wherever the
                        // float is.
                        if (stateTimedout)
                        {
                            //stop the PID loops and switch to ascend
                            PVSetPoint = 0.0;
                            runPVPID = false;
                            runDepthPID = false;
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                        }
                        break;

                    // Walks ascendTable from index 0. When the float starts shallower than the
                    // first entry, it first sinks to that entry's depth. When the walk reaches the
                    // last index, the state waits for surface pressure and then returns to
                    // Initialize for the next profile.
                    case CPFStates.Ascend:
                        if (stateEntry)
                        {
                            //start ascending
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            //switch to ascending
                            parked = false;
                            // depthTableNum now indexes ascendTable. Descend's index is not needed
                            // after this point.
                            depthTableNum = 0;
                            BuoyancyControl.resetPVPID(); //resetPIDS
                            BuoyancyControl.resetDepthPID();
                            runDepthPID = false;
                            runPVPID = true;
                            
                            stateEntry = false;
                            // if pressure at start of ascend is deeper than first ascend table pressure, ascend right away
                            // else, descend until the first ascend table pressure is crossed, then switch
                            // to positive PV
                            if (pressure > MissionConfigFile.ascendTable[depthTableNum].depth)
                            {
                                PVSetPoint = Math.Abs(MissionConfigFile.ascendTable[depthTableNum].PV);
                                descendToFirstAscend = false;
                            }
                            else
                            {
                                PVSetPoint = -1.0 * Math.Abs(MissionConfigFile.ascendTable[depthTableNum].PV);
                                descendToFirstAscend = true;
                            }
                        }
                        // The table walk covers indexes 0 to Length-2 only. With 3 entries,
                        // indexes 0 and 1 are handled here, and once the index reaches 2 the
                        // surface pressure check below takes over.
                        if (depthTableNum < MissionConfigFile.ascendTable.Length - 1)
                        {
                            if (descendToFirstAscend)
                            {
                                // Crossing the first ascend depth from above counts as reaching
                                // entry 0. It is sampled, and the next entry's positive velocity
                                // takes over.
                                if (pressure >= MissionConfigFile.ascendTable[depthTableNum].depth)
                                {
                                    //short-cut to first ascend table
                                    InstrumentHandler.sampleInstruments(depthTableNum);
                                    depthTableNum++;
                                    if (depthTableNum < MissionConfigFile.ascendTable.Length)
                                    {
                                        PVSetPoint = Math.Abs(MissionConfigFile.ascendTable[depthTableNum].PV);
                                    }
                                    descendToFirstAscend = false;
                                }

                            }
                            else //normal cycle-based Ascend
                            {
                                if (!parked)
                                {
                                    // Going up, an entry is reached when the pressure is at or
                                    // shallower than its depth.
                                    if (pressure <= MissionConfigFile.ascendTable[depthTableNum].depth)
                                    {
                                        // An ascent park holds a zero velocity set point with the
                                        // velocity PID still running. The depth PID is not used
                                        // here.
                                        if (MissionConfigFile.ascendTable[depthTableNum].parkTime > TimeSpan.Zero)
                                        {
                                            PVSetPoint = 0.0;
                                            mtParkStartTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                            lastParkSampleTime = mtParkStartTime;
                                            sbTemp.Clear();
                                            sbTemp.Append("Starting park period = ");
                                            sbTemp.Append(MissionConfigFile.ascendTable[depthTableNum].parkTime.ToString());
                                            lock (programLock)
                                            {
                                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbTemp).ToString()));
                                            }
                                            parked = true;
                                            
											InstrumentHandler.sampleInstruments(depthTableNum);
											

                                        }
                                        else//not parking, sample instruments and advance to the next ascend depth
                                        {
                                            InstrumentHandler.sampleInstruments(depthTableNum);
                                            depthTableNum++;
                                            if (depthTableNum < MissionConfigFile.ascendTable.Length)
                                            {
                                                PVSetPoint = Math.Abs(MissionConfigFile.ascendTable[depthTableNum].PV);
                                            }
                                        }
                                    }
                                }
                                else //parked
                                {
                                    mtTimeNow = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                    timeDiff = mtTimeNow - mtParkStartTime;
                                    // check if it's time to put another sample in buffer
                                    if ((mtTimeNow - lastParkSampleTime) >= MissionConfigFile.parkSamplePeriod)
                                    {
                                        lastParkSampleTime = mtTimeNow;
                                        InstrumentHandler.sampleInstruments(depthTableNum);
                                    }
                                    // Check if it's time to end park period and resume ascent
                                    if (timeDiff >= MissionConfigFile.ascendTable[depthTableNum].parkTime)
                                    {
                                        depthTableNum++;
                                        runPVPID = true;
                                        if (depthTableNum < MissionConfigFile.ascendTable.Length)
                                        {
                                            PVSetPoint = Math.Abs(MissionConfigFile.ascendTable[depthTableNum].PV);
                                        }
                                        parked = false;
                                        lock (programLock)
                                        {
                                            MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(EPP).ToString()));
                                        }

                                    }

                                }
                            }
                        }
                        else if (pressure < configFile.surfacePressure)
                        {
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            stateEntry = true;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            }
                            CPFState = CPFStates.Initialize;
                            stateTimedout = false;
                        }
                        // The timeout also returns to Initialize. Initialize arms its own timer,
                        // so none is set here.
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFState = CPFStates.Initialize;
                        }




                        break;

                    // Entered from bottom detection, which has already stopped the motor and armed
                    // anchorTimeout. The state stays on the bottom until that timeout, then moves
                    // to DeAnchor.
                    case CPFStates.Anchor:
                        if (stateEntry)
                        {
                            //anchor
                            //stop ascending
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            stateEntry = false;
                            initialAnchorBP = bellowsPosition;
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFStateTimer.Change(configFile.deAnchorTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.DeAnchor;
                        }
                        break;

                    // Extends the bellows once on entry to gain buoyancy. It leaves for Ascend
                    // when the filtered velocity reaches deanchorVelocityThreshold, or when the
                    // state times out.
                    case CPFStates.DeAnchor:
                        if (stateEntry)
                        {
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            //start extending the bellows until VEL grows positive
                            Elmo.extendBellows(configFile.deanchorJV);
                            stateEntry = false;
                        }
                        // lpfResults is refreshed by each CTD message, so the test changes only as
                        // new CTD data arrives.
                        if (lpfResults.LPFVel >= configFile.deanchorVelocityThreshold)
                        {
                            Elmo.stopMotor();
                            stateEntry = true;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateExit).ToString()));
                            }
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                            stateTimedout = false;
                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFStateTimer.Change(configFile.ascendTimeout, configFile.timeoutDefaultPeriod);
                            CPFState = CPFStates.Ascend;
                        }
                        break;


                    // Leaves only on timeout, and returns to Initialize.
                    case CPFStates.Surface:
                        if (stateEntry)
                        {
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            stateEntry = false;


                        }
                        if (stateTimedout)
                        {
                            stateEntry = true;
                            stateTimedout = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateTimedout).ToString()));
                            }
                            CPFState = CPFStates.Initialize;
                        }
                        break;

                    // Keeps the bellows between 68 and 70 and sends Iridium position messages once
                    // on the surface. The case never checks stateTimedout or changes CPFState, so
                    // the state lasts until something else, such as the EXIT console command,
                    // changes the state.
                    case CPFStates.EmergencyAscend:
                        if (stateEntry)
                        {
                            CPFStateTimer = null; //drop the state timer
                            Elmo.stopMotor();
                            runPVPID = false;
                            runDepthPID = false;
                            lock (programLock)
                            {
                                MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                            }
                            stateEntry = false;
                            EAOnSurface = false;
                        }
                        // For example, 60 extends, 72 retracts, and 69 stops the motor. The
                        // extending and retracting checks stop the same command from being re-sent
                        // on every pass.
                        if (bellowsPosition < 68.0)
                        {
                            if (!Elmo.extending)
                            {
                                //extend the bellows
                                Elmo.extendBellows(configFile.EAJV);
                            }
                        }
                        else if (bellowsPosition > 70.0)
                        {
                            if (!Elmo.retracting)
                            {
                                //retract the bellows
                                Elmo.retractBellows(configFile.EAJV);
                            }
                        }
                        else
                        {
                            Elmo.stopMotor();
                        }
                        // The first message goes out on the pass that sees surface pressure. After
                        // that, one goes out when more than EASendPeriod has passed since the
                        // last. For example, with a 15-min period, messages are sent at about 0,
                        // 15 and 30 min, each up to one loop pass late.
                        if (!EAOnSurface)
                        {
                            if (pressure <= configFile.surfacePressure) //if we're considered on the surface, start looping sbds forever
                            {
                                Iridium.sendPositionSBD();
                                EALastSendTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                                EAOnSurface = true;
                            }

                        }
                        else
                        {
                            if ((Microsoft.SPOT.Hardware.Utility.GetMachineTime() - EALastSendTime) > configFile.EASendPeriod)
                            {
                                Iridium.sendPositionSBD();
                                EALastSendTime = Microsoft.SPOT.Hardware.Utility.GetMachineTime();
                            }
                        }
                        break;

                    // Has no transition, so it logs a state entry on every pass while it is
                    // current.
                    case CPFStates.ProcessErrors:
                        runPVPID = false;
                        runDepthPID = false;
                        lock (programLock)
                        {
                            MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                        }
                        // break out of this major state
                        break;

                    // Clears missionRun so the loop ends after this pass. The entry message queued
                    // here is still written by processMessageQueue on this same pass, before the
                    // log file is closed.
                    case CPFStates.Exit:
                        Elmo.stopMotor();
                        runPVPID = false;
                        runDepthPID = false;
                        lock (programLock)
                        {
                            MessageQueue.Enqueue(Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbStateEntry).ToString()));
                        }
                        missionRun = false;
                        Thread.Sleep(1000);
                        break;
                }

                // process a message
                if (MessageQueue.Count > 0)
                {
                    // Messages are handled after the state step, so a state change made by the
                    // emergency or bottom checks takes effect on the next pass.
                    processMessageQueue();

                }
                //process sQ
                while (sQ.Count > 0)
                {
                    // Empties sQ on every pass, so no delegate entry waits more than one loop
                    // pass.
                    processSQ();
                }
    
                //check if it's time to read an ADC
                if (readADC)
                {
                    // Each channel is scaled as volts times scale plus offset from configFile. For
                    // example, 2.0 V with a scale of 10 and an offset of 0.5 gives 20.5.
                    CN0254Volts = CN0254.scanAll();
                    bellowsPosition = CN0254Volts[0] * configFile.cn0254CH0Scale + configFile.cn0254CH0Offset; // linear scale 0.5" - 10.5".  .09375V = 0.5"
                    batteryBusVolts = CN0254Volts[1] * configFile.cn0254CH1Scale + configFile.cn0254CH1Offset;
                    batteryBusAmps = CN0254Volts[2] * configFile.cn0254CH2Scale + configFile.cn0254CH2Offset;
                    amps12V = CN0254Volts[3] * configFile.cn0254CH3Scale + configFile.cn0254CH3Offset;
                    amps33V = CN0254Volts[4] * configFile.cn0254CH4Scale + configFile.cn0254CH4Offset;
                    if (verbosityLevel > 2)
                    {
                        EngrLogger.write(
                                EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(CN0254Header),
                                EngrLogger.ColumnNums.bellowsPosition, bellowsPosition,
                                EngrLogger.ColumnNums.batteryBusVolts, batteryBusVolts,
                                EngrLogger.ColumnNums.batteryBusAmps, batteryBusAmps,
                                EngrLogger.ColumnNums.Amps12V, amps12V,
                                EngrLogger.ColumnNums.Amps33V, amps33V);
                    }

                    // The state check makes this trigger once. After the switch to
                    // EmergencyAscend, low voltage is only logged through the sensor values.
                    if ((CPFState != CPFStates.EmergencyAscend) && (batteryBusVolts < configFile.minBatteryBusVolts))
                    {
                        Elmo.stopMotor();
                        CPFStateTimer = null;
                        runPVPID = false;
                        runDepthPID = false;
                        EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(BBVError));
                        stateEntry = true;
                        CPFState = CPFStates.EmergencyAscend;
                    }
                    readADC = false;

                }
                // Sets the pace of the whole loop. States, PID updates and ADC reads are handled
                // at most about once every 3 s.
                Thread.Sleep(3000);
            }
            // turn off message logging 
            EngrLogger.closeFile();

            // unmount the engineering logging file
            EngrLogger.unMount();

            return;
        }

        /// <summary>
        /// Dequeues and handles messages until the queue is empty. CTD records update pressure and
        /// filters, run any enabled PID, and may switch to EmergencyAscend or Anchor. "CON"
        /// messages are console commands, and anything else is logged as text. The do-while
        /// dequeues before checking Count, so the queue must hold at least one message when this is
        /// called.
        /// </summary>
        private static void processMessageQueue()
        {
            do
            {
                Array.Clear(dequeueMessage, 0, dequeueMessage.Length);
                lock (programLock)
                {
                    dequeueMessage = MessageQueue.Dequeue();
                }
                // process SBE41 messages
                if ((dequeueMessage[0] == 'C') && (dequeueMessage[1] == 'T') && (dequeueMessage[2] == 'D'))
                {
                    pressure = SBE41.parse(dequeueMessage);

                    // process LPF Platform Velocity values, set indicators if vel is the desired value
                    lpfResults = SBE41.LPFPressure(pressure);
                    //run BuoyancyControl PID loops
                    if (runPVPID || runDepthPID)
                    {
                        if (runPVPID)
                        {
                            // The velocity PID uses the filter's diffVel as its measured value,
                            // while the depth PID below uses the raw parsed pressure. The results
                            // are only logged here.
                            pidLogValues = BuoyancyControl.PIDPlatformVelocity(PVSetPoint, lpfResults.diffVel);
                            if (verbosityLevel > 2)
                            {
                                EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(velPIDHeader),
                                    EngrLogger.ColumnNums.PID_setPoint, pidLogValues.setPoint,
                                    EngrLogger.ColumnNums.PID_PV, pidLogValues.PV,
                                    EngrLogger.ColumnNums.PID_y1, pidLogValues.y1,
                                    EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                    EngrLogger.ColumnNums.PID_I, pidLogValues.I,
                                    EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                    EngrLogger.ColumnNums.PID_u, pidLogValues.u,
                                    EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS);
                            }
                        }
                        if (runDepthPID)
                        {
                            pidLogValues = BuoyancyControl.PIDDepth(DepthSetPoint, pressure);
                            if (verbosityLevel > 2)
                            {
                                EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(depthPIDHeader),
                                    EngrLogger.ColumnNums.PID_setPoint, pidLogValues.setPoint,
                                    EngrLogger.ColumnNums.PID_PV, pidLogValues.PV,
                                    EngrLogger.ColumnNums.PID_y1, pidLogValues.y1,
                                    EngrLogger.ColumnNums.PID_y2, pidLogValues.y2,
                                    EngrLogger.ColumnNums.PID_I, pidLogValues.I,
                                    EngrLogger.ColumnNums.PID_v, pidLogValues.v,
                                    EngrLogger.ColumnNums.PID_u, pidLogValues.u,
                                    EngrLogger.ColumnNums.PID_uCPS, pidLogValues.uCPS);
                            }
                        }
                    }

                    // log CTD
                    if (verbosityLevel > 2)
                    {
                        EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(SBE41Header),
                        EngrLogger.ColumnNums.pressureTimestamp, SBE41.pressureTimestamp,
                        EngrLogger.ColumnNums.pressure, pressure,
                        EngrLogger.ColumnNums.platformLPFVel, lpfResults.LPFVel,
                        EngrLogger.ColumnNums.platformDiffVel, lpfResults.diffVel,
                        EngrLogger.ColumnNums.platformLPFAcc, lpfResults.LPFAcc,
                        EngrLogger.ColumnNums.pressureAverage, lpfResults.pressureAverage,
                        EngrLogger.ColumnNums.pressureVariance, lpfResults.pressureVariance);
                    }


                    // max pressure check, begin emergency ascend
                    if ((CPFState != CPFStates.EmergencyAscend) && (lpfResults.LPFPressure > configFile.maxPressure))
                    {
                        Elmo.stopMotor();
                        runPVPID = false;
                        runDepthPID = false;
                        EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(DepthError));
                        CPFStateTimer = null;
                        stateEntry = true;
                        CPFState = CPFStates.EmergencyAscend;
                    }




                    //determine bottom
                    if (((lpfResults.pressureVariance > -0.01) && (lpfResults.pressureVariance < 0.01) && (pressure > configFile.anchorPressureMinimum)) &&
                        (CPFState == CPFStates.Descend) && !parked)
                    {
                        EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(BottomDetect));
                        Elmo.stopMotor();
                        runPVPID = false;
                        runDepthPID = false;
                        // Anchor has no timer setup of its own, so its timeout is armed here
                        // before the switch.
                        CPFStateTimer.Change(configFile.anchorTimeout, configFile.timeoutDefaultPeriod);
                        stateEntry = true;
                        CPFState = CPFStates.Anchor;
                    }

                    // Logs a state summary after every CTD message, including after an emergency
                    // or bottom switch.
                    writeSystemStateMessage();

                }
                else if ((dequeueMessage[0] == 'C') && (dequeueMessage[1] == 'O') && (dequeueMessage[2] == 'N')) //process console commands
                {
                    // The command text sits between the "CON" prefix and the first carriage
                    // return.
                    processConsoleCommand(dequeueMessage);
                }
                else
                {
                    // write the raw message to the engineering log
                    sbPMQ.Clear();
                    // The text runs up to the first zero byte. The message must contain one,
                    // because Array.IndexOf returns -1 otherwise and the count would be negative.
                    sbPMQ.Append(Encoding.UTF8.GetChars(dequeueMessage, 0, Array.IndexOf(dequeueMessage, (byte)0)));
                    EngrLogger.write(EngrLogger.ColumnNums.comment,
                        sbPMQ);
                }

            }
            while (MessageQueue.Count > 0);
        }

        /// <summary>
        /// Runs one queued entry. Only the dequeue is done under programLock, so the delegate runs
        /// outside the lock on the main thread.
        /// </summary>
        private static void processSQ()
        {
            lock (programLock)
            {
                qS = sQ.Dequeue();
            }
            qS.qDel(qS);
        }

        /// <summary>
        /// Runs on a timer thread and only sets the flag. The current state decides what a timeout
        /// means on its next pass.
        /// </summary>
        private static void CPFStateTimerCallback(Object o)
        {
            stateTimedout = true;
        }

        /// <summary>
        /// Runs on a timer thread. The main loop does the ADC scan so the timer thread never
        /// touches the CN0254.
        /// </summary>
        private static void ADCTimerCallback(Object o)
        {
            readADC = true;
        }


        /// <summary>
        /// Takes the text after the three-byte "CON" prefix up to the first '\r'. For example, a
        /// message starting "CONgo\r" puts '\r' at index 5, giving a count of 2, the text "go", and
        /// the case "GO". The message must contain a '\r', because IndexOf returns -1 otherwise and
        /// the count would be negative.
        /// </summary>
        private static void processConsoleCommand(byte[] consoleCommandMessage)
        {
            sbConsoleCommand.Clear();
            sbConsoleCommand.Append(Encoding.UTF8.GetChars(consoleCommandMessage, 3, Array.IndexOf(consoleCommandMessage, (byte)'\r') - 3));
            consoleCommandComment.Clear();
            consoleCommandComment.Append("Processing Console Command: ");
            consoleCommandComment.Append(sbConsoleCommand);
            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(consoleCommandComment));
            // Matching ignores case because of ToUpper. A command not listed here is only logged,
            // and DIR and the commands marked not implemented do nothing beyond the log line.
            switch (sbConsoleCommand.ToString().ToUpper())
            {
                case "DIR":
                    break;
                 
                case "DOWNENGR":
                    // not implemented
                    break;
                case "DOWNMIS":
                    // not implemented
                    break;

                case "UPDATAFILE":
                    // not implemented
                    break;

                case "UPENGR":
                    // Only SurfaceOps acts on this flag, so a request made in another state waits
                    // until SurfaceOps runs.
                    uploadEngrFile = true;
                    break;

                case "GO":
                    surfaceOpsGo = true;
                    break;
                case "EXIT":
                    // Switches directly without setting stateEntry. This works because the Exit
                    // case has no entry block.
                    CPFState = CPFStates.Exit;
                    break;
            }
            sbConsoleCommand.Clear();
            sbConsoleCommand.Append(consoleCommandNONE);
        }

        /// <summary>
        /// Logs a comma-separated summary with one field per flag, left empty when the flag is
        /// false, so the field count never changes. For example: "CPF State,depthNum = 2,PVPID
        /// Running,,,Extending,,," followed by pressure, bellows position and battery bus volts.
        /// </summary>
        private static void writeSystemStateMessage()
        {
            sbTemp.Clear();
            sbTemp.Append("CPF State,");
            sbTemp.Append("depthNum = ");
            sbTemp.Append(depthTableNum.ToString());
            sbTemp.Append(",");
            if (runPVPID)
                sbTemp.Append("PVPID Running");
            sbTemp.Append(",");
            if (runDepthPID)
                sbTemp.Append("DepthPID Running");
            sbTemp.Append(",");
            if (parked)
                sbTemp.Append("Parked");
            sbTemp.Append(",");
            if (Elmo.extending)
                sbTemp.Append("Extending");
            sbTemp.Append(",");
            if (Elmo.retracting)
                sbTemp.Append("Retracting");
            sbTemp.Append(",");
            if (Elmo.motorStopped)
                sbTemp.Append("MotorStopped");
            sbTemp.Append(",");
            EngrLogger.write(
                EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(sbTemp),
                    EngrLogger.ColumnNums.pressure, pressure,
                    EngrLogger.ColumnNums.bellowsPosition, bellowsPosition,
                    EngrLogger.ColumnNums.batteryBusVolts, batteryBusVolts);
            return;
        }

        /// <summary>
        /// The numbers in the comments are the default enum values. lastState is not a real state;
        /// it only sizes arrays indexed by state, such as sbStateNames.
        /// </summary>
        public enum CPFStates
        {
            NotRunning, //0
            RunEngrTest, //1
            Initialize, //2
            SurfaceOpsSetBellows, //3
            PreMissionDelay, //4
            SurfaceOps, //5
            AutoballastSetBellows, //6
            AutoballastRetract, //7
            Descend, //8
            Anchor, //9
            DeAnchor, //10
            Ascend, //11
            Surface, //12
            EmergencyAscend, //13
            ProcessErrors, //14
            Exit, //15
            lastState //16
        }
		
		    /// <summary>
		    /// Tests that RunEngrTest can run. none and exitProgram leave the state at once, and
		    /// the others keep running until the state times out.
		    /// </summary>
		    private enum EngrTests
    {
        none,
        noOps,
        runBellows,
        cycleBellows,
        stepBellows,
        holdDepth,
        readOptode,
        exitProgram
    }

		
    }

}
