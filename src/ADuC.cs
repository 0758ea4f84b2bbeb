/*
 * Receives serial text on COM2 at 9600 baud and cuts it into frames that start with '$' and end
 * with LF. Every fifteenth complete frame goes to Program.MessageQueue. parseADuC does the other
 * half: from such a frame it turns the space-separated decimal fields after the first space into
 * doubles in aducVolts. The receive handler keeps its partial frame in static fields between
 * DataReceived events, so a frame split across several events is still assembled. The parser also
 * works only through static fields, so calls to it must not overlap.
 */
using System;
using System.IO.Ports;
using System.Text;
using Microsoft.SPOT;
using GHI.Premium.Hardware;

namespace miniCPF
{
    class ADuC
    {
        /// <summary>
        /// Scratch buffer for one Read call. Its 10 KB length also caps how many bytes one event
        /// takes.
        /// </summary>
        static byte[] ADuCPortReadBytes = new byte[10 * 1024];

        static SerialPort ADuCPort = new SerialPort("COM2", 9600, Parity.None);
        static int ADuCPortBytesToRead = 0;
        /// <summary>
        /// Frame under assembly: slot 0 holds the '$', and the index is the next slot to write. A
        /// frame may use at most 256 bytes, '$' and LF included.
        /// </summary>
        static byte[] ADuCPortInByteArray = new byte[256];
        static int ADuCPortInByteArrayIndex = 0;
        static object ADuCLock = new object();

        static byte STX = 0x24; //$
        static byte ETX = 0x0A; //LF
        static byte negativeSign = 0x2D; //-
        static byte decimalPt = 0x2E;   //.            
        static byte CR = 0x0D;
        static byte token = 0x20; //space

        static int messageNum = 0;
        static StringBuilder sb = new StringBuilder(256);

        //Parser Declares
        static byte[] parserField = new byte[16];
        static int parserI = 0;
        static int parserJ = 0;
        static int decimalPtIndex = -1;
        static double[] aducVolts = new double[12];
        static int fieldNum = 0;
        static double accum = 0;
        static int lastByte = 0;
        static int fieldSign = 1;

        public static void Init()
        {
            ADuCPort.Open();

            ADuCPort.DiscardInBuffer();
            ADuCPort.DiscardOutBuffer();

            ADuCPort.DataReceived += new SerialDataReceivedEventHandler(ADuCPortDataReceived);

        }//end Init



        private static void ADuCPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            ADuCPortBytesToRead = ADuCPort.BytesToRead;
            if (ADuCPortBytesToRead > ADuCPortReadBytes.Length)
            {
                ADuCPortBytesToRead = ADuCPortReadBytes.Length;
            }
            try
            {
                // Read may return fewer bytes than asked, and the loop uses the returned count.
                // After an exception the count is 0, so nothing from this event is framed.
                ADuCPortBytesToRead = ADuCPort.Read(ADuCPortReadBytes, 0, ADuCPortBytesToRead);
            }
            catch
            {
                Debug.Print("ADuC Read Exception");
                ADuCPortBytesToRead = 0;
            }

            for (int i = 0; i < ADuCPortBytesToRead; i++)
            {
                // Each byte is stored before it is tested, so while hunting for '$', slot 0 is
                // just overwritten by every other byte.
                ADuCPortInByteArray[ADuCPortInByteArrayIndex] = ADuCPortReadBytes[i];

                if (ADuCPortInByteArrayIndex == 0)  //Looking for STX
                {
                    if (ADuCPortInByteArray[0] == STX) //Found
                    {
                        ADuCPortInByteArrayIndex++;
                    }
                }
                else //Looking for ETX
                {
                    if (ADuCPortInByteArray[ADuCPortInByteArrayIndex] == ETX)
                    {
                        ADuCPortInByteArrayIndex = 0;
                        messageNum++;
                        // With a decimator of 15, frames 15, 30, 45 and so on are queued and
                        // printed, and the other fourteen in each run are dropped.
                        if (messageNum % configFile.aducEnqueueDecimator == 0)
                        {
                            lock (ADuCLock) { Program.MessageQueue.Enqueue(ADuCPortInByteArray); }

                            sb.Clear();
                            sb.Append(System.Text.Encoding.UTF8.GetChars(ADuCPortInByteArray));
                            Debug.Print(sb.ToString());
                        }
                        Array.Clear(ADuCPortInByteArray, 0, ADuCPortInByteArray.Length);
                        Array.Clear(ADuCPortReadBytes, 0, i + 1);
                    }
                    else if (ADuCPortInByteArrayIndex < ADuCPortInByteArray.Length - 1)
                    {
                        ADuCPortInByteArrayIndex++;
                    }
                    else
                    {
                        //No ETX within the message buffer, drop the partial message
                        ADuCPortInByteArrayIndex = 0;
                        Array.Clear(ADuCPortInByteArray, 0, ADuCPortInByteArray.Length);
                    }//end if Case
                }//end ifELse
            }//end for
        }//end ADuCPortDataReceived


        /// <summary>
        /// Skips everything up to the first space, then builds each field digit by digit until the
        /// next space or CR. A '.' marks the units digit and a '-' sets the sign, and neither keeps
        /// a slot. For "$ 1.25 -3\r" this gives 1*10^0 + 2*10^-1 + 5*10^-2 = 1.25 in aducVolts[0]
        /// and -3 in aducVolts[1].
        /// </summary>
        public static double[] parseADuC(byte[] inArray)
        {
            parserJ = -1; // Indicates not yet in a field
            fieldNum = 0;   // Use this to direct the data
            fieldSign = 1;
            decimalPtIndex = -1;
            parserI = 0;

            while (parserI < inArray.Length)
            {
                if (parserJ < 0)
                {
                    if (inArray[parserI] == token)
                    {   //hunting for token 
                        parserJ++;
                    }//end if Token
                }
                else
                {  //Start pulling bytes and assembling a parserField
                    if ((inArray[parserI] == token) || (inArray[parserI] == CR))
                    {
                        accum = 0;
                        lastByte = parserJ;
                        if (decimalPtIndex < 0)
                        {
                            // Without a point, the last digit is the units digit: for "42",
                            // lastByte is 2, the index becomes 1, and the sum is 4*10 + 2 = 42.
                            decimalPtIndex = lastByte - 1;
                        }
                        parserJ = 0;
                        while (parserJ < lastByte)
                        {
                            accum = accum + ((parserField[parserJ] - 48) * System.Math.Pow(10, (decimalPtIndex - parserJ)));
                            parserJ++;
                        }//end while
                        accum = fieldSign * accum;
                        aducVolts[fieldNum] = accum;

                        if (inArray[parserI] == CR)
                        {
                            parserI = inArray.Length; //Last field in packet, so jump to the end and exit while loop
                        }
                        else
                        {
                            fieldSign = 1;
                            parserJ = -1;
                            fieldNum++;
                            decimalPtIndex = -1; //Because new field 
                            // Stepping back makes the loop see this same space again with parserJ
                            // at -1, which opens the next field. Two spaces in a row therefore
                            // yield a field of 0.
                            parserI--; // Use same character to start gathering new field
                        }


                    }
                    else
                    {
                        parserField[parserJ] = inArray[parserI];
                        if (inArray[parserI] == decimalPt)
                        {
                            // The next digit overwrites the '.', so the digit stored just before
                            // it, at parserJ - 1, is the units digit.
                            decimalPtIndex = parserJ - 1;
                        }
                        else if (inArray[parserI] == negativeSign)
                        {
                            fieldSign = -1;
                        }
                        else
                        {
                            parserJ++;
                        }
                    }

                }//end InAField ifElse

                parserI++;

            }//end while loop

            // The returned array is the shared static one, so the next parse overwrites the values
            // the caller holds.
            return aducVolts;
        }//end parseADuC

    }//end Class ADuC
}//end miniCPF
