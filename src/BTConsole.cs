/*
 * Runs a command console on COM1 at 115200 baud and moves whole files over it with XModem-1K.
 * consolePortDataReceived frames incoming bytes from '$' to LF and queues them on
 * Program.MessageQueue with a "CON" prefix. For an upload, uploadDataFileWhole reads a file into
 * DataArray and detaches that handler so the transfer's bytes are not taken as commands. It then
 * gives the PC user 30 seconds, calls SendFileWhole and reattaches the handler. ReceiveFileWhole
 * fills DataArray in the other direction.
 */
using System.Text;
using System.IO.Ports;
using System;
using System.IO;
using System.Threading;
using Microsoft.SPOT;

namespace miniCPF
{
    class BTConsole
    {
        static SerialPort consolePort = new SerialPort("COM1", 115200, Parity.None, 8, StopBits.One);

        public static XModem Modem = new XModem(consolePort,
            XModem.Variants.XModem1K, 26, 4); // 26 - super cluster

        static StringBuilder uploadStartComment = new StringBuilder(128);
        static StringBuilder sbFUS = new StringBuilder("File Upload Successful");
        static StringBuilder sbFUF = new StringBuilder("File Upload Failed");
        static StringBuilder sbWaiting = new StringBuilder("Waiting 30 seconds. Setup your PC to receive a file using XModem-1K protocol");
        static StringBuilder sbDoneWaiting = new StringBuilder("Starting XMODEM upload");
        static StringBuilder uploadStartPrefix = new StringBuilder(128);
        static StringBuilder uploadPrefix2 = new StringBuilder(128);

        public static MemoryStream DataMemoryStream = new MemoryStream();
        /// <summary>
        /// Holds the file for the current transfer: uploadDataFileWhole or ReceiveFileWhole fills
        /// it, and SendFileWhole sends it.
        /// </summary>
        public static byte[] DataArray = new byte[0];
        static int uploadFileLength = 0;
        static FileStream uploadFile;

        public static void uploadDataFileWhole(StringBuilder uploadFileName)
        {
            uploadFile = new FileStream(uploadFileName.ToString(), FileMode.Open, FileAccess.Read);
            uploadFileLength = (int)uploadFile.Length;
            DataArray = new byte[uploadFileLength];
            uploadFile.Read(DataArray, 0, uploadFileLength);
            uploadFile.Close();

            //In some cases (a la SB) a receipt is required to leave the current prompt sequence

            consolePort.DataReceived -= new SerialDataReceivedEventHandler(consolePortDataReceived);  //User instructed to exit current menu

            //PC user must manually exit the current sequence, so SMS must give the user instructions before hanging on receive
            
            SendLine(sbWaiting);
            // Each status line is sent on the console and also queued with its prefix, so it
            // reaches the message queue as well.
            lock(BTLock){ Program.MessageQueue.Enqueue(System.Text.Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbWaiting).ToString())); }
            Thread.Sleep(30 * 1000);   // Time for the PC user to exit whatever screen they were in and attach a New XModem receive session
            SendLine(sbDoneWaiting);
            lock (BTLock) { Program.MessageQueue.Enqueue(System.Text.Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbDoneWaiting).ToString())); }
            // SendFileWhole blocks until the XModem session ends, and only then is the console
            // handler reattached.
            SendFileWhole();

            // Adding a new delegate here undoes the earlier removal, which matched by method and
            // not by delegate instance.
            consolePort.DataReceived += new SerialDataReceivedEventHandler(consolePortDataReceived); //Resume SMS Console Mode
        }// end uploadDataFileWhole Method

        static StringBuilder sbTemp = new StringBuilder(512);
        static byte[] byteTemp = new byte[1024];
        /// <summary>
        /// Appends a line ending, encodes to UTF-8 and writes through the shared 1024-byte buffer.
        /// The byte count written is the character count, which equals the encoded length only for
        /// ASCII text, and the line must fit in 1024 bytes.
        /// </summary>
        public static void SendLine(StringBuilder sbLineToSend)
        {
            sbTemp.Clear();
            sbTemp.Append(sbLineToSend);
            sbTemp.AppendLine();
            Array.Clear(byteTemp, 0, byteTemp.Length);
            Array.Copy(System.Text.Encoding.UTF8.GetBytes(sbTemp.ToString()), byteTemp, sbTemp.Length);
            consolePort.Write(byteTemp, 0, sbTemp.Length);
        }// end SendLine Method

        public static void CloseConsolePort()
        {
            consolePort.Close();
        }// end CloseConsolePort Method

        //BT CONSOLE VARIABLES
        static byte[] consolePortReadBytes = new byte[64];
        /// <summary>
        /// Command frame under assembly: slot 0 holds '$', so a command may carry at most 14 bytes
        /// between '$' and LF.
        /// </summary>
        static byte[] consolePortInBytes = new byte[16];
        static byte[] header = System.Text.Encoding.UTF8.GetBytes("CON");
        /// <summary>
        /// Queued message: "CON" followed by the frame without its '$' but with its LF.
        /// </summary>
        static byte[] message = new byte[256];
        static byte STX = 0x24; //ASCII $
        static byte ETX = 0x0A; //ASCII LF

        static int messageNum = 0;
        static int consolePortBytesToRead = 0;
        static int consolePortInBytesIndex = 0;
        static object BTLock = new object();
        static object consoleLock = new object();

        public static void OpenConsolePort()
        {
            // Open runs only when the port is closed. The buffers are discarded either way before
            // the handler is attached.
            if (!consolePort.IsOpen) consolePort.Open();
            consolePort.DiscardInBuffer();
            consolePort.DiscardOutBuffer();
            consolePort.DataReceived += new SerialDataReceivedEventHandler(consolePortDataReceived);
        }// end OpenConsolePort Method

        static void consolePortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            consolePortBytesToRead = consolePort.BytesToRead;
            if (consolePortBytesToRead > consolePortReadBytes.Length)
            {
                consolePortBytesToRead = consolePortReadBytes.Length;
            }//endif
            try
            {
                consolePortBytesToRead = consolePort.Read(consolePortReadBytes, 0, consolePortBytesToRead);
            }//end try
            catch
            {
                Debug.Print("Console Read Exception");
                consolePortBytesToRead = 0;
            }//end catch   

            for (int i = 0; i < consolePortBytesToRead; i++)
            {
                consolePortInBytes[consolePortInBytesIndex] = consolePortReadBytes[i];

                if (consolePortInBytesIndex == 0)  //Looking for STX
                {
                    if (consolePortInBytes[0] == STX) //Found
                    {
                        consolePortInBytesIndex++;
                    }//endif
                }
                else //Looking for ETX
                {
                    if (consolePortInBytes[consolePortInBytesIndex] == ETX)
                    {
                        //Add in Console Prefix ("CON") and Injest the Incoming Message.
                        Array.Clear(message, 0, message.Length);
                        Array.Copy(header, message, header.Length);
                        // Copies consolePortInBytesIndex bytes starting at slot 1, ending at the
                        // LF. For "$AB\n" the index is 3, so 'A', 'B' and LF follow the prefix,
                        // giving "CONAB\n".
                        Array.Copy(consolePortInBytes, 1, message, header.Length, consolePortInBytesIndex);
                        lock (consoleLock) { Program.MessageQueue.Enqueue(message); }

                        consolePortInBytesIndex = 0;
                        messageNum++;
                        Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                        Array.Clear(consolePortReadBytes, 0, i + 1);
                    }
                    else if (consolePortInBytesIndex < consolePortInBytes.Length - 1)
                    {
                        consolePortInBytesIndex++;
                    }
                    else
                    {
                        //No ETX within the message buffer, drop the partial message
                        consolePortInBytesIndex = 0;
                        Array.Clear(consolePortInBytes, 0, consolePortInBytes.Length);
                    }//endif
                }//endifELse Case

            }//endfor

        }//end consolePortDataReceived


      
        public static void ReceiveFileWhole()
        {
            // Blocks until the XModem receive session ends and reports how it ended.
            XModem.TerminationReasonEnum rx = Modem.Receive(DataMemoryStream);
            if (rx == XModem.TerminationReasonEnum.EndOfFile)
            {
                Debug.Print("LUMP FILE RECEIVE SUCCESSFUL!");
                // Only a session ending in EndOfFile replaces DataArray. After any other outcome
                // DataArray keeps its previous contents.
                DataArray = DataMemoryStream.ToArray();               
                DataArray = Modem.TrimPaddingBytesFromEnd(DataArray, 26);
            }//endif
            else
            {
                Debug.Print("LUMP FILE RECEIVE FAILED!");
            }//ifELse
        }// end ReceiveFileWhole Method


        public static bool SendFileWhole()
        {
            int rx = 0;
            bool success = false;

            // Send returns a byte count. Success needs both the full length sent and an EndOfFile
            // ending, and either way a status line goes to the console and the queue.
            rx = Modem.Send(DataArray);
            if (rx == DataArray.Length && Modem.TerminationReason == XModem.TerminationReasonEnum.EndOfFile)
            {
                SendLine(sbFUS);
                lock (BTLock) { Program.MessageQueue.Enqueue(System.Text.Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbFUS).ToString())); }
                success = true;
            }//endif
            else
            {
                SendLine(sbFUF);
                lock (BTLock) { Program.MessageQueue.Enqueue(System.Text.Encoding.UTF8.GetBytes(EngrLogger.getPrefix(sbFUF).ToString())); }
                success = false;
            }//ifELse

            return success;
        }// end SendFileWhole Method
      

    }//end Class BTConsole
}// end miniCPF namespace
