/*
 * Drives a serial optode sensor. init opens COM2, wakes the sensor and runs getAll, which polls
 * the port and logs each line of the get all reply until a line starts with '#'. Only then does
 * init attach optodeDataReceived, so during init the polled reply and the event handler do not
 * both use msgIndex. doSample sends a sample command; the handler gathers the reply up to '#' and
 * queues it on Program.sQ with qDelegate as its handler. qDelegate parses ten numbers from the
 * tab-separated reply and queues a formatted record for EngrLogger.qDelegate.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using GHI.Premium.IO;
using GHI.Premium.Hardware;

namespace miniCPF
{
    class Optode
    {
        /// <summary>
        /// Serial link to the sensor: COM2, 9600 baud, 8 data bits, no parity, one stop bit.
        /// </summary>
        public static SerialPort optodePort = new SerialPort("COM2", 9600, Parity.None, 8, StopBits.One);

        private const string wakeUpCmd = "\r";
        /// <summary>
        /// Each command method replaces this array with the encoded command, so its starting size
        /// does not limit command length.
        /// </summary>
        private static byte[] txBytes = new byte[64];

        /// <summary>
        /// Byte 10 is ASCII line feed; getAll treats it as the end of each reply line.
        /// </summary>
        private static byte ETX = 10;

        // polled port data
        private static int     msgIndex = 0;
        /// <summary>
        /// msgIndex above and numPortBytes are shared by getAll and optodeDataReceived;
        /// numPortBytes is the byte count requested by the last read, capped at the target buffer's
        /// size.
        /// </summary>
        private static int numPortBytes = 0;

        /// <summary>
        /// Held around every enqueue onto Program.sQ and every direct EngrLogger.write in this
        /// class.
        /// </summary>
        private static object optodeLock = new object();

        /// <summary>
        /// One record reused for every enqueue; init sizes its byteArray once, and it is cleared
        /// before each fill.
        /// </summary>
        private static StructQueue.qStruct qS = new StructQueue.qStruct();

        private static bool endGetAll = false;
        /// <summary>
        /// Incremented for each getAll line and not read in this class.
        /// </summary>
        private static int lineNum = 0;
        /// <summary>
        /// The 4 KB buffers serve the get all reply; the 512-byte ones serve the event-driven
        /// sample reply.
        /// </summary>
        private static StringBuilder sbTemp = new StringBuilder(4 * 1024);
        private static byte[] getAllPortBytes = new byte[4 * 1024];
        private static byte[] getAllMsgBytes = new byte[4 * 1024];
        private static byte[] portBytes = new byte[512];
        private static byte[] msgBytes = new byte[512];

        //parseOptodeSample local variables
        private static int startIndex = 0;
        private static int endIndex = 0;
        private static int measurementIndex = 0;
        private static byte[] valueBytes = new byte[64];
        private static byte[] inByteArray = new byte[512];

        /// <summary>
        /// Order matches where parseOptodeSample stores values: O2Conc comes from token 3 after the
        /// first tab, AirSat from token 5, and so on to RawTemp from token 21.
        /// </summary>
        public enum OptodeSampleFields
        {
            O2Conc,
            AirSat,
            TOpt,
            CalPhase,
            TCPhase,
            C1RPh,
            C2RPh,
            C1Amp,
            C2Amp,
            RawTemp,
        }

        /// <summary>
        /// parseOptodeSample clears all sixteen slots but fills only the first ten, one per
        /// OptodeSampleFields entry.
        /// </summary>
        private static double[] optodeMeasurements = new double[16];

        private static StringBuilder sbLogMsg = new StringBuilder(512);
        private static StringBuilder sbLogPrefix = new StringBuilder(512);

        /// <summary>
        /// Passed to EngrLogger.getPrefix to tag each sample record.
        /// </summary>
        private static readonly StringBuilder optodeComment = new StringBuilder("O2 Msg");

        /// <summary>
        /// Must run before doSample: it allocates qS.byteArray, opens the port with a 5 s read
        /// timeout and completes the blocking getAll exchange before subscribing to DataReceived.
        /// The buffers are then discarded again to drop leftover bytes.
        /// </summary>
        public static void init()
        {
            qS.byteArray = new byte[StructQueue.qRecordWidth];

            optodePort.ReadTimeout = 5000;
            optodePort.Open();
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();

            wakeUp();
            getAll();

            optodePort.DataReceived += optodeDataReceived;

            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();
        }

        private const string getAllCmd = "get all\r\n";

        public static void wakeUp()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            txBytes = System.Text.Encoding.UTF8.GetBytes(wakeUpCmd);
            optodePort.Write(txBytes, 0, wakeUpCmd.Length);
        }

        public static void getAll()
        {
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();

            Array.Clear(txBytes, 0, txBytes.Length);
            txBytes = System.Text.Encoding.UTF8.GetBytes(getAllCmd);
            optodePort.Write(txBytes, 0, getAllCmd.Length);

            // Gives the reply a second to start arriving before polling.
            Thread.Sleep(1000);

            sbTemp.Clear();
            Array.Clear(getAllMsgBytes, 0, msgBytes.Length);
            Array.Clear(getAllPortBytes, 0, portBytes.Length);

            msgIndex = 0;
            endGetAll = false;
            // Busy-polls BytesToRead; the loop ends only once '#' arrives as the first byte of a
            // line.
            while (!endGetAll)
            {
                numPortBytes = optodePort.BytesToRead;
                if (numPortBytes > getAllPortBytes.Length)
                {
                    numPortBytes = getAllPortBytes.Length;
                }

                try
                {
                    optodePort.Read(getAllPortBytes, 0, numPortBytes);
                }
                catch
                {
                    Debug.Print("Optode Port Get All Read Exception");
                }

                for (int i = 0; i < numPortBytes; i++)
                {
                    if (getAllPortBytes[i] != ETX)
                    {
                        if ((msgIndex == 0) && (getAllPortBytes[i] == '#'))
                        {
                            endGetAll = true;
                        }
                        else if (msgIndex < getAllMsgBytes.Length)
                        {
                            getAllMsgBytes[msgIndex] = getAllPortBytes[i];
                            msgIndex++;
                        }
                    }
                    else
                    {
                        if (msgIndex > 0)
                        {
                            // For a line received as "abc\r\n", msgIndex is 4 at the line feed, so
                            // three bytes are appended.
                            sbTemp.Append(Encoding.UTF8.GetChars(getAllMsgBytes, 0, (msgIndex - 1))); // ignore CR
                        }
                        lock (optodeLock)
                        {
                            // Each line becomes its own comment record in the engineering log.
                            EngrLogger.write(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(sbTemp));
                        }
                        sbTemp.Clear();
                        msgIndex = 0;
                        lineNum++;

                   }
                }
            }

            // Drops whatever arrived after the '#' line.
            optodePort.DiscardInBuffer();
            optodePort.DiscardOutBuffer();
        }

        private const string doSampleCmd = "Do Sample\r\n";
        private static DateTime timeStamp;
        private static Program.CPFStates cpfState;

        /// <summary>
        /// Only sends the command; optodeDataReceived later tags the reply with the timeStamp and
        /// cpfState saved here, so both reflect the most recent doSample.
        /// </summary>
        public static void doSample()
        {
            Array.Clear(txBytes, 0, txBytes.Length);
            txBytes = System.Text.Encoding.UTF8.GetBytes(doSampleCmd);
            optodePort.Write(txBytes, 0, doSampleCmd.Length);

            timeStamp = DateTime.Now;
            cpfState = Program.CPFState;
        }

        /// <summary>
        /// Handles the port's data-received event: bytes are appended until '#', which ends a
        /// message; a '#' with nothing gathered is ignored.
        /// </summary>
        private static void optodeDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            numPortBytes = optodePort.BytesToRead;
            if (numPortBytes > portBytes.Length)
            {
                numPortBytes = portBytes.Length;
            }

            try
            {
                optodePort.Read(portBytes, 0, numPortBytes);
            }
            catch
            {
                Debug.Print("Optode Port Read Exception");
                numPortBytes = 0;
            }

            for (int i = 0; i < numPortBytes; i++)
            {
                if (portBytes[i] != '#')
                {
                    if (msgIndex < msgBytes.Length)
                    {
                        msgBytes[msgIndex] = portBytes[i];
                        msgIndex++;
                    }
                }
                else if (msgIndex > 0)
                {
                    Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
                    // Copies msgIndex-1 bytes, leaving out the last byte before '#'; the rest of
                    // the cleared array stays zero, which parseOptodeSample uses to find the end
                    // of the data.
                    Array.Copy(msgBytes, qS.byteArray, msgIndex - 1);
                    qS.timeStamp = timeStamp;
                    qS.state = cpfState;
                    // Makes the queue consumer hand this record back to qDelegate.
                    qS.qDel = qDelegate;

                    lock (optodeLock)
                    {
                        Program.sQ.Enqueue(qS);
                    }

                    msgIndex = 0;
                }
            }
        }

        /// <summary>
        /// Walks tab-separated tokens after the first tab; token i spans startIndex+1 up to the
        /// next tab, and odd tokens 3 to 21 are parsed as doubles. Example: tabs at 10 and 16 give
        /// bytes 11 to 15, length 16-10-1 = 5.
        /// </summary>
        private static void parseOptodeSample(byte[] inByteArray)
        {
            measurementIndex = 0;
            startIndex = Array.IndexOf(inByteArray, (byte)'\t');
            Array.Clear(optodeMeasurements, 0, optodeMeasurements.Length);

            for (int i = 0; i < 22; i++)
            {
                if (i == 21)
                {
                    // The last token has no tab after it; it ends at the first zero byte.
                    endIndex = Array.IndexOf(inByteArray, (byte)0);
                }
                else
                {
                    endIndex = Array.IndexOf(inByteArray, (byte)'\t', startIndex + 1);
                }
                switch (i)
                {
                    case 3:
                    case 5:
                    case 7:
                    case 9:
                    case 11:
                    case 13:
                    case 15:
                    case 17:
                    case 19:
                    case 21:   // CR precedes EOL
                        Array.Clear(valueBytes, 0, valueBytes.Length);
                        if (i != 21)
                        {
                            Array.Copy(inByteArray, startIndex + 1, valueBytes, 0, endIndex - startIndex - 1);
                        }
                        else
                        {
                            // Subtracting 2 instead of 1 drops the CR before the zero byte.
                            Array.Copy(inByteArray, startIndex + 1, valueBytes, 0, endIndex - startIndex - 2); // exclude CR
                        }
                        sbTemp.Clear();
                        sbTemp.Append(Encoding.UTF8.GetChars(valueBytes));
                        optodeMeasurements[measurementIndex] = double.Parse(sbTemp.ToString());
                        measurementIndex++;
                        break;

                    default:
                        break;
                }
                // The next token starts after this token's closing tab.
                startIndex = endIndex;

            }


        }

        /// <summary>
        /// Called with a queued sample record: prints the raw reply, parses it and formats one log
        /// record from the parsed values.
        /// </summary>
        private static void qDelegate(StructQueue.qStruct inQStruct)
        {
            sbTemp.Clear();
            sbTemp.Append(Encoding.UTF8.GetChars(inQStruct.byteArray));
            Debug.Print(sbTemp.ToString());

            parseOptodeSample(inQStruct.byteArray);

            sbLogMsg.Clear(); sbLogPrefix.Clear();
            // Of the parsed values, only TOpt, TCPhase and C1RPh are written to the engineering
            // log.
            sbLogMsg = EngrLogger.formatRecord(EngrLogger.ColumnNums.comment, EngrLogger.getPrefix(inQStruct.timeStamp, inQStruct.state, optodeComment),
                EngrLogger.ColumnNums.TOpt, optodeMeasurements[(int)OptodeSampleFields.TOpt], EngrLogger.ColumnNums.TPhase, optodeMeasurements[(int)OptodeSampleFields.TCPhase], EngrLogger.ColumnNums.RPhase, optodeMeasurements[(int)OptodeSampleFields.C1RPh]);

            Array.Clear(qS.byteArray, 0, qS.byteArray.Length);
            // Copies sbLogMsg.Length bytes, which equals the encoded length when every character
            // encodes to one byte.
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbLogMsg.ToString()), qS.byteArray, sbLogMsg.Length);
            // Tagged with the latest doSample time and state, not the values carried by inQStruct.
            qS.timeStamp = timeStamp;
            qS.state = cpfState;
            // The record is queued again so EngrLogger.qDelegate writes it.
            qS.qDel = EngrLogger.qDelegate;

            lock(optodeLock)
            {
                Program.sQ.Enqueue(qS);
            }
        }


    }
}
