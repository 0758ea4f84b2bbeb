/*
 * Collects lines sent by the SBE41 on COM4, puts a "CTD " prefix on each complete line and queues
 * it for Program, and offers helpers that pull the pressure out of such a line and filter a stream
 * of pressure samples. A timer state machine releases the port, toggles the DR and SPM pins and
 * drives GPIO_Pin6 low and high while the port is closed, then reopens the port. The DataReceived
 * handler gathers the reply bytes until a chunk ends in a line feed. parse and LPFPressure are
 * called from elsewhere and keep their own static state.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    class SBE41
    {
        /// <summary>
        /// 9600 baud, 8 data bits, no parity, one stop bit; the timer closes and reopens the port
        /// every cycle, so the handler only sees data during the 2600 ms between timer states 4 and
        /// 0.
        /// </summary>
        static SerialPort SBE41Port = new SerialPort("COM4", 9600, Parity.None, 8, StopBits.One);
        static Timer SBE41Timer = null;
        static OutputPort DR = new OutputPort(Cpu.Pin.GPIO_Pin15, false);
        static OutputPort SPM = new OutputPort((Cpu.Pin)46, true);
        /// <summary>
        /// Exists only while the port is closed: created in timer state 0 and disposed in state 4
        /// before the port is reopened.
        /// </summary>
        static OutputPort serialTX;

        static byte[] pressureBytes = new byte[16];
        static byte[] portReadBytes = new byte[1024];
        static byte[] messageBytes = new byte[240]; // Restricts SBE41 message to less than 240 characters.
        static byte[] header = System.Text.UTF8Encoding.UTF8.GetBytes("CTD ");
        /// <summary>
        /// Outgoing record: the 4-byte header plus at most 240 received bytes, so it always fits in
        /// 256 bytes with the rest left zero; the same array is enqueued for every message.
        /// </summary>
        static byte[] message = new byte[256];

        static byte space = 0x20;
        static byte CR = 0x0d;
        /// <summary>
        /// ETX has the line-feed value, so a chunk ending in 0x0a is what completes a message.
        /// </summary>
        static byte LF = 0x0a, STX = 0x0a, ETX = 0x0a;
        static byte comma = 0x2c;
        /// <summary>
        /// parse starts copying at the first byte equal to token, a space.
        /// </summary>
        static byte token = 0x20;
        static int pressureBytesIndex = 0;
        static int timerState = 0;

        static int parserI = 0;
        static int inArrayLength = 0;

        static Object SBE41Lock = new object();
        static StringBuilder sbTemp = new StringBuilder(256);

        static int readCounter = 0;
        static int messageBytesLength = 0;
        static int portBytesToRead;
        static int messageNum;
        /// <summary>
        /// Machine time in seconds when the last complete message was queued.
        /// </summary>
        public static double pressureTimestamp;

        static double parsedPressure = double.NaN;
        public static double temperature = double.NaN; // Reserved for future use
        public static double salinity = double.NaN; // Reserved for future use

        static StringBuilder sbInArray = new StringBuilder(64);

        // SBE41 LPF pressure, raw pressure S-G filter with station keeping velocity and acceleration
        static Boolean initializeFilter = true;

        /// <summary>
        /// Seven antisymmetric taps that sum to zero, used by both the velocity and acceleration
        /// FIR, so a constant input gives exactly zero; index 0 weights the newest value.
        /// </summary>
        static double[] filterCoef = { 9.0171043318574E-02, 1.51330004225777E-01, 9.3823854938812E-02, 0.0, -9.3823854938812E-02, -1.51330004225777E-01, -9.0171043318574E-02 };
        static int numCoef = filterCoef.Length;
        static int filterI;

        static double accum = 0.0;
        
        static double x1 = 0.0;
        static double x2 = 0.0;
        /// <summary>
        /// y1 and y2 hold the value and its square that leave the seven-sample window on the next
        /// call.
        /// </summary>
        static double y1 = 0.0;
        static double y2 = 0.0;
        /// <summary>
        /// Running sums of the last seven samples and of their squares.
        /// </summary>
        static double sx1 = 0.0;
        static double sx2 = 0.0;

        static double pressureAverage = 0.0;
        static double pressureVariance = 0.0;

        /// <summary>
        /// Each delay line keeps the newest value at index 0 and the oldest at numCoef - 1, and all
        /// are shifted one place at the end of every LPFPressure call.
        /// </summary>
        static double[] velFilterDelayLine = new double[numCoef];
        static double[] accFilterDelayLine = new double[numCoef];
        static double[] x1DelayLine = new double[numCoef];
        static double[] x2DelayLine = new double[numCoef];

        public struct LPFResults
        {
            public double LPFPressure;
            public double LPFVel;
            public double LPFAcc;
            public double diffVel;
            public double pressureAverage;
            public double pressureVariance;
        }

        static LPFResults SBE41LPFResults;

        /// <summary>
        /// Sample interval in seconds; 3.0 matches the 50 + 150 + 150 + 50 + 2600 ms timer cycle.
        /// </summary>
        static double dt;

        /// <summary>
        /// Must run once: it hooks the handler before opening the port and starts the timer after
        /// 500 ms; the configured period only applies until the first tick, after which every state
        /// sets its own interval.
        /// </summary>
        public static void Init()
        {
            SBE41Port.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);            
            dt = 3.0;
            SBE41Port.ReadTimeout = 5000;
            SBE41Port.WriteTimeout = 20;
            SBE41Port.Open();
            DR.Write(false);
            SPM.Write(true);
            SBE41Timer = new Timer(SBE41TimerCallback, null, 500, configFile.SBE41SamplePeriod);
        }
        /// <summary>
        /// Runs one step per tick, advancing timerState and rescheduling itself, so five ticks make
        /// one 3000 ms cycle. The port must be closed before GPIO_Pin6 is claimed as an output, and
        /// that output disposed before the port reopens.
        /// </summary>
        static void SBE41TimerCallback(Object state)
        {
            switch(timerState)
            {
                case 0:
                        SBE41Port.Close();
                        serialTX = new OutputPort(Cpu.Pin.GPIO_Pin6, true);
                        DR.Write(true);
                        SPM.Write(false);
                        timerState = 1;
                        SBE41Timer.Change(50, 50);
                        break;
                case 1: 
                        DR.Write(false);
                        timerState = 2;
                        SBE41Timer.Change(150, 150);
                        break;                
                case 2: 
                        serialTX.Write(false);
                        timerState = 3;
                        SBE41Timer.Change(150, 150);
                        break;
                case 3:
                        SPM.Write(true);
                        serialTX.Write(true);
                        timerState = 4;
                        SBE41Timer.Change(50, 50);
                        break;
                case 4:
                        serialTX.Dispose();
                        SBE41Port.Open();
                        timerState = 0;
                        SBE41Timer.Change(2600, 2600);
                        break;
                default:
                        break;
            }
        }
        /// <summary>
        /// Data can arrive in several chunks, so bytes accumulate in messageBytes until a chunk's
        /// last byte is ETX.
        /// </summary>
        static void portDataReceivedHandler(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            portBytesToRead = SBE41Port.BytesToRead;
            // Caps one read at the 1024-byte scratch buffer; any remainder stays in the port for
            // the next event.
            if (portBytesToRead > portReadBytes.Length)
                portBytesToRead = portReadBytes.Length;
            try
            {
                portBytesToRead = SBE41Port.Read(portReadBytes, 0x0, portBytesToRead);
                // Overflow drops what was gathered and keeps only the new chunk, e.g. 230 held
                // plus 20 read exceeds 240, so the buffer restarts with those 20.
                if (messageBytesLength + portBytesToRead > messageBytes.Length)
                {
                    Debug.Print("SBE41 message too long");
                    messageBytesLength = 0;
                    System.Array.Clear(messageBytes, 0, messageBytes.Length);
                }
                if (portBytesToRead <= messageBytes.Length)
                {
                    System.Array.Copy(portReadBytes, 0x0, messageBytes, messageBytesLength, portBytesToRead);
                    messageBytesLength += portBytesToRead;
                }
                readCounter++;
            }
            catch
            {
                Debug.Print("SBE41 Read Exception");
            }

            // Only a chunk that itself ends in ETX completes a message; a line feed inside a chunk
            // does not split it.
            if(messageBytesLength > 0 && messageBytes[messageBytesLength-1] == ETX)
            {
                // Complete messages shorter than 8 bytes are discarded.
                if(messageBytesLength >= 8)
                {
                    TimeSpan sbTimeStamp = Utility.GetMachineTime(); //CPF time base
                    // Ticks become seconds as a double, e.g. 25,000,000 ticks gives 2.5.
                    pressureTimestamp = (double) sbTimeStamp.Ticks / TimeSpan.TicksPerSecond;
                    messageNum++;
                    System.Array.Clear(message, 0, message.Length);
                    System.Array.Copy(header, message, header.Length);
                    System.Array.Copy(messageBytes, 0, message, header.Length, messageBytesLength);
                    // DataReceived is raised on a thread of its own, so the enqueue takes
                    // SBE41Lock.
                    lock (SBE41Lock)
                    {
                        Program.MessageQueue.Enqueue(message); 
                    }
                    System.Array.Clear(portReadBytes, 0, portReadBytes.Length);
                    System.Array.Clear(messageBytes, 0, messageBytes.Length);
                    messageBytesLength = 0;
                }
                else
                {
                    messageBytesLength = 0;
                    System.Array.Clear(messageBytes, 0, messageBytes.Length);
                }
            }
        }
        /// <summary>
        /// Returns the first number after the first space of a zero-terminated message: "CTD
        /// 123.45,8.1" yields " 123.45", as copying starts at the space and stops at CR, comma, the
        /// terminator or 16 bytes. Exceptions from double.Parse reach the caller.
        /// </summary>
        public static double parse(byte[] inArray)
        {

            pressureBytesIndex = 0;
            System.Array.Clear(pressureBytes, 0x00, pressureBytes.Length);
            // Length runs up to the first zero byte, or the whole array when there is none.
            inArrayLength = System.Array.IndexOf(inArray, 0x00);
            if (inArrayLength < 0)
                inArrayLength = inArray.Length;
            parserI = System.Array.IndexOf(inArray, token);
            while (parserI >= 0 && parserI < inArrayLength && pressureBytesIndex < pressureBytes.Length && inArray[parserI] != CR && inArray[parserI] != comma)
            {
                pressureBytes[pressureBytesIndex] = inArray[parserI];
                pressureBytesIndex++;
                parserI++;
            }

            sbTemp.Clear();
            sbTemp.Append(System.Text.UTF8Encoding.UTF8.GetChars(pressureBytes));
            parsedPressure = double.Parse(sbTemp.ToString());
            System.Array.Clear(pressureBytes, 0x00, pressureBytes.Length);
            pressureBytesIndex = 0;
            
            return parsedPressure;
        }
        /// <summary>
        /// Call once per sample at dt spacing. Returns the unfiltered sample as LPFPressure, FIR
        /// velocity and acceleration, a one-step velocity, and the mean and sample variance of the
        /// last seven samples.
        /// </summary>
        public static LPFResults LPFPressure(double pressureSample)
        {
            // The first call fills every delay line with the sample, so the sums start at seven
            // times it and velocity, acceleration and variance all start at zero.
            if(initializeFilter)
            {
                sx1 = 0.0;
                sx2 = 0.0;
                filterI = 0;
                while(filterI < numCoef)
                {
                    velFilterDelayLine[filterI] = pressureSample;
                    x1DelayLine[filterI] = pressureSample;
                    x2DelayLine[filterI] = pressureSample * pressureSample;
                    sx1 += x1DelayLine[filterI];
                    sx2 += x2DelayLine[filterI];
                    filterI++;
                }
                y1 = x1DelayLine[numCoef-1];
                y2 = x2DelayLine[numCoef-1];
            }
            SBE41LPFResults.LPFPressure = pressureSample;
            
            // Velocity filter
            accum = 0.0;
            velFilterDelayLine[0] = pressureSample;
            filterI = 0;
            while(filterI < numCoef)
            {
                accum += filterCoef[filterI] * velFilterDelayLine[filterI];
                filterI++;
            }
            // Sign is inverted, so rising pressure gives negative velocity: a ramp rising 1 per
            // sample makes accum about 1.33 and LPFVel about -0.44 with dt 3.
            SBE41LPFResults.LPFVel = -1.0 * accum / dt;
            
            // Index 1 still holds the previous sample because the shift comes last, so this is
            // (previous - current) / dt, e.g. 100 then 103 gives -1.0.
            SBE41LPFResults.diffVel = (velFilterDelayLine[1] - velFilterDelayLine[0]) / dt;
            
            // Seeds the acceleration line with the first velocity, zero because the velocity line
            // is constant.
            if(initializeFilter)
            {
                filterI = 0;
                while (filterI < numCoef)
                {
                    accFilterDelayLine[filterI] = SBE41LPFResults.LPFVel;
                    initializeFilter = false; // Safe from premature termination of init because the acceleration delay line is the last to be filled.
                    filterI++;
                }
            }
            accum = 0.0;
            accFilterDelayLine[0] = SBE41LPFResults.LPFVel;
            filterI = 0;
            while (filterI < numCoef)
            {
                accum += filterCoef[filterI] * accFilterDelayLine[filterI];
                filterI++;
            }
            // No sign inversion here: LPFAcc is positive while LPFVel increases.
            SBE41LPFResults.LPFAcc = accum / dt;

            x1 = pressureSample;
            x2 = x1 * x1;
            // Adds the new sample and drops y1, the one leaving the window.
            sx1 = sx1 + x1 - y1;
            sx2 = sx2 + x2 - y2;
            pressureAverage = sx1 / numCoef;
            // Sample variance with n - 1: (7 * sx2 - sx1^2) / 42, which is 0 when all seven
            // samples are equal.
            pressureVariance = (numCoef * sx2 - sx1 * sx1) / ((numCoef) * (numCoef - 1));
            SBE41LPFResults.pressureAverage = pressureAverage;
            SBE41LPFResults.pressureVariance = pressureVariance;
            x1DelayLine[0] = x1;
            x2DelayLine[0] = x2;
            // Read before the shift, so y1 is the index-6 value the shift discards and the next
            // call subtracts.
            y1 = x1DelayLine[numCoef - 1];
            y2 = x2DelayLine[numCoef - 1];

            // Runs from the end toward the start so no value is overwritten before it is copied;
            // index 0 keeps a duplicate until the next sample replaces it.
            filterI = numCoef - 2;
            while (filterI >= 0)
            {
                velFilterDelayLine[filterI+1] = velFilterDelayLine[filterI];
                accFilterDelayLine[filterI+1] = accFilterDelayLine[filterI];
                x1DelayLine[filterI+1] = x1DelayLine[filterI];
                x2DelayLine[filterI+1] = x2DelayLine[filterI];
                filterI--;
            }

            return SBE41LPFResults;
        }        
    }
}
