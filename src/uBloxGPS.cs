/*
 * Reads NMEA text from the GPS serial port and rebuilds it into lines that start with '$' and end
 * with a line feed. Each finished line is put on the program's message queue. While the program
 * clock is not yet synchronized, RMC sentences are parsed for time, date and position, and the
 * time and date are handed to CPFUtilities.synchTime. start opens the port and attaches the
 * handler. stop only sets a flag, which the handler acts on after its next batch of bytes. All
 * buffers and parsed values are static state shared by the handler and the parsers.
 */
using System;
using System.IO.Ports;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    class uBloxGPS
    {

        /// <summary>
        /// Checked only at the end of GPSPortDataReceived, so stopping waits until more data
        /// arrives.
        /// </summary>
        static bool stopGPS = false;
        static byte[] portReadBytes = new byte[10240];
        static byte[] portInByteArray = new byte[256];
        /// <summary>
        /// Slot where the next byte is stored. A value of 0 means no '$' has been seen yet for the
        /// current line.
        /// </summary>
        static int portInByteArrayIndex = 0;
        static int portBytesToRead = 0;
        static byte[] RMCByteArray = new byte[128];
        static byte[] NMEAMessage = new byte[128];
        static byte[] RMCQueueArray = new byte[256];
        static char[] tempCharArray = new char[2048];
        static byte[] floatByteArray = new byte[4];
        static int tokenCounter = 0;
        static int hour = 1;
        static int minute = 0;
        static int second = 0;
        static int year=0;
        static int month=0;
        static int day=0;
        static double lat = 0;
        static double lon = 0;


        static SerialPort GPSPort = new SerialPort("COM3", 9600, Parity.None);

        public static void start()
        {
            GPSPort.Open();
            GPSPort.DiscardInBuffer();
            GPSPort.DiscardOutBuffer();
            // The handler is attached after both discards, so bytes buffered before start are not
            // parsed.
            GPSPort.DataReceived += new SerialDataReceivedEventHandler(GPSPortDataReceived);

        }
        public static void stop()
        {
            stopGPS = true;
        }
        public static void close()
        {
            GPSPort.Close();
        }

        //Receive bytes from the GPS module
        //The incoming bytes are interpreted as NMEA sentences. The code
        //currently uses only RMC sentences for Time Synchronization.
        private static void GPSPortDataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // The read is capped at the 10240-byte buffer. Any bytes beyond that stay in the port
            // for the next event.
            portBytesToRead = GPSPort.BytesToRead;
            if (portBytesToRead > portReadBytes.Length)
            {
                portBytesToRead = portReadBytes.Length;
            }
            try
            {
                GPSPort.Read(portReadBytes, 0, portBytesToRead);
            }
            catch
            {
                Debug.Print("GPS Read Exception");
            }

            for (int i = 0; i < portBytesToRead; i++)
            {
                portInByteArray[portInByteArrayIndex] = portReadBytes[i];
                // At index 0 every byte overwrites slot 0, and the index only advances once that
                // byte is '$' (36). Noise between sentences is dropped this way.
                if (portInByteArrayIndex != 0)
                {
                    // A line feed (10) ends the sentence, and it is stored as the last byte of the
                    // line.
                    if (portInByteArray[portInByteArrayIndex] == 10)
                    {
                        Array.Clear(NMEAMessage, 0, NMEAMessage.Length);
                        // Only the first 128 bytes are copied, so longer lines are truncated for
                        // RMC parsing.
                        Array.Copy(portInByteArray, NMEAMessage, NMEAMessage.Length);
                        parseNMEA();
                        portInByteArrayIndex = 0;
                        // This clear must come after parseNMEA, because parseNMEA reads the full
                        // line from portInByteArray.
                        Array.Clear(portInByteArray, 0, portInByteArray.Length);
                        
                    }
                    else
                    {
                        portInByteArrayIndex++;
                        if (portInByteArrayIndex >= portInByteArray.Length)
                        {
                            //Line too long for the buffer: drop it and wait for the next '$'
                            portInByteArrayIndex = 0;
                            Array.Clear(portInByteArray, 0, portInByteArray.Length);
                        }
                    }
                }
                else
                {
                    if (portInByteArray[0] == 36)
                    {
                        portInByteArrayIndex++;
                    }
                }
                
            }
            
            if (stopGPS == true)
            {
                GPSPort.DiscardInBuffer();
                GPSPort.Close();
            }

        }

        private static void parseNMEA()
        {
            // The queued line comes from portInByteArray, so it can be up to 256 bytes rather than
            // the 128 kept in NMEAMessage.
            Program.MessageQueue.Enqueue(Logger.getNewLogArray(portInByteArray));

            if (Program.timeSynched == false)
            {
                // Bytes 1 to 5 follow the '$', so "$GPRMC" matches.
                if (NMEAMessage[1] == 'G' && NMEAMessage[2] == 'P' && NMEAMessage[3] == 'R' && NMEAMessage[4] == 'M' && NMEAMessage[5] == 'C')
                {
                    Array.Clear(RMCByteArray, 0, RMCByteArray.Length);
                    Array.Copy(NMEAMessage, 0, RMCByteArray, 0, RMCByteArray.Length);
                    parseRMC();
                }
            }
        }
        private static void parseRMC()
        {
            tokenCounter = 0;
            // Only the first 80 bytes are searched for commas. Reads up to j+13 still fall inside
            // the 128-byte array.
            for (int j = 0; j < 80; j++)
            {
                if (RMCByteArray[j] == 44)
                {
                    tokenCounter++;

                    if (tokenCounter == 1)
                    {
                        // Digits are converted by subtracting 48 ('0'). For example, "123519"
                        // after the first comma gives hour 12, minute 35 and second 19.
                        hour = (RMCByteArray[j + 1] - 48) * 10 + (RMCByteArray[j + 2] - 48);
                        minute = (RMCByteArray[j + 3] - 48) * 10 + (RMCByteArray[j + 4] - 48);
                        second = (RMCByteArray[j + 5] - 48) * 10 + (RMCByteArray[j + 6] - 48);
                    }
                    if (tokenCounter == 3)
                    {
                        // The latitude field is ddmm.mmmmm, and j+5 is the skipped decimal point.
                        // For example, "4807.03800" gives 48 + 7.038/60 = 48.1173.
                        lat = (((RMCByteArray[j + 1] - 48) * 10.0 + (RMCByteArray[j + 2] - 48) + ((RMCByteArray[j + 3] - 48) * 10.0 + (RMCByteArray[j + 4] - 48) + (RMCByteArray[j + 6] - 48) * 0.1 + (RMCByteArray[j + 7] - 48) * 0.01 + (RMCByteArray[j + 8] - 48) * 0.001 + (RMCByteArray[j + 9] - 48) * 0.0001 + (RMCByteArray[j + 10] - 48) * 0.00001) / 60.0));
                        // The hemisphere letter sits just after the next comma, at j+12. 'S' (83)
                        // makes the value negative.
                        if (RMCByteArray[j + 12] == 83) //N or S
                        {
                            lat = (-1.0 * lat);
                        }
                    }

                    if (tokenCounter == 5)
                    {
                        // The longitude field is dddmm.mmmmm, so every offset is one higher than
                        // for latitude. The decimal point is at j+6, and 'W' (87) at j+13 negates
                        // the value.
                        lon = (((RMCByteArray[j + 1] - 48) * 100.0 + (RMCByteArray[j + 2] - 48) * 10.0 + (RMCByteArray[j + 3] - 48) + ((RMCByteArray[j + 4] - 48) * 10.0 + (RMCByteArray[j + 5] - 48) + (RMCByteArray[j + 7] - 48) * 0.1 + (RMCByteArray[j + 8] - 48) * 0.01 + (RMCByteArray[j + 9] - 48) * 0.001 + (RMCByteArray[j + 10] - 48) * 0.0001 + (RMCByteArray[j + 11] - 48) * 0.00001) / 60.0));
                        if (RMCByteArray[j + 13] == 87) //E or W
                        {
                            lon = (-1.0 * lon);
                        }
                    }


                    if (tokenCounter == 9)
                    {
                        // The field after the ninth comma is ddmmyy, and 2000 is added to the
                        // two-digit year.
                        day = (RMCByteArray[j + 1] - 48) * 10 + (RMCByteArray[j + 2] - 48);
                        month = (RMCByteArray[j + 3] - 48) * 10 + (RMCByteArray[j + 4] - 48);
                        year = 2000 + (RMCByteArray[j + 5] - 48) * 10 + (RMCByteArray[j + 6] - 48);

                        // The hour, minute and second used here were set from the first comma of
                        // this same sentence. The call repeats for each RMC sentence while
                        // Program.timeSynched stays false.
                        CPFUtilities.synchTime(year, month, day, hour, minute, second);

                    }



                }

            }
        }
    }
}
