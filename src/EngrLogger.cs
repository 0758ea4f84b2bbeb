using System;
using System.IO; //Microsoft.SPOT.IO
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using GHI.Premium.IO;
using System.IO.Ports; 

namespace miniCPF
{
    /// <summary>
    /// Writes tab-separated engineering records to a timestamped file on the SD card and mirrors
    /// every record to the Bluetooth console.
    /// </summary>
    class EngrLogger
    {
        static PersistentStorage sdCard;
        static VolumeInfo sdVol;
        //The data logging file stream.
        static FileStream logFile;
        
        //Time now (for constructing filename).
        static DateTime timeNow;
       
        //file name, column name strings.
        public static StringBuilder fileName = new StringBuilder(128);
        static StringBuilder columnNames = new StringBuilder();
        static StringBuilder sbTemp = new StringBuilder(4096);
        static StringBuilder sbWrite = new StringBuilder(4096);
        static StringBuilder sbPrefix = new StringBuilder(4096);
        //write records lock
        static object loggerLock = new object();
        //byte array to accomodate max expected string length.
        static byte[] writeArray = new byte[4096];
        //The separator used (Tab) for writing columns.
        static char token = '\t';
        static bool fileOpen = false;
        static int lastValueIndex=0;
        static int columnNum = 0;
        static int valueNum = 0;
        static StringBuilder sbRecord= new StringBuilder(512);

        /// <summary>
        /// Column order of every record, matching the header in init after the Date, Time and State
        /// columns; lastColumn is the count and is never written.
        /// </summary>
        public enum ColumnNums
        {
            comment = 0,
            pressure = 1,
            bellowsPosition = 2,
            batteryBusVolts = 3,
            temp = 4,
            salinity = 5,
            TOpt = 6,
            TPhase = 7,
            RPhase = 8,
            NO3 = 9,
            pH = 10,
            FSig = 11,
            BbSig = 12,
            TSig = 13,
            lat = 14,
            lon = 15,
            pressureTimestamp = 16,
            platformLPFVel = 17,
            platformDiffVel = 18,
            platformLPFAcc = 19,
            pressureAverage = 20,
            pressureVariance = 21,
            PID_setPoint = 22,
            PID_PV = 23,
            PID_y1 = 24,
            PID_y2 = 25,
            PID_I = 26,
            PID_v = 27,
            PID_u = 28,
            PID_uCPS = 29,
            batteryBusAmps = 30,
            Amps12V = 31,
            Amps33V = 32,
            lastColumn = 33
            
        }
            
        /// <summary>
        /// Builds the header, mounts the card, opens the log file, then writes comment lines with
        /// volume sizes and both controllers' constants.
        /// </summary>
        public static void init()
        {
            columnNames.Clear();
            columnNames.Append("Date\tTime\tState\t");
            columnNames.Append("Comment\t");
            columnNames.Append("Pressure\tBel Pos\tBatt Volt\t");
            columnNames.Append("Temp\tSalinity\t");
            columnNames.Append("Topt\tTPhase\tC1Rphase\t");
            columnNames.Append("NO3\tpH\t");
            columnNames.Append("FSig\tBbSig\tTsig\t");
            columnNames.Append("Lat\tLon\t");
            columnNames.Append("Pres Timestamp\tPlat LPF Vel\tPlat Diff Vel\tPlat LPF Acc\tPress Avg\tPress Var\t");
            columnNames.Append("PID SP\tPID PV\ty1\ty2\tI\tv\tu\tuCPS\t");
            columnNames.Append("Batt Cur\t12V Cur\t3.3V Cur\t");


            sdCard = new PersistentStorage("SD");
            sdCard.MountFileSystem();
            sdVol = new VolumeInfo("SD");
            openFile();
            
            //Write column names to csv
            lock (loggerLock)
            {
                // Uses the character count as the byte count, which matches only while the header
                // stays ASCII.
                logFile.Write(Encoding.UTF8.GetBytes(columnNames.ToString() + Environment.NewLine), 0, columnNames.Length + Environment.NewLine.Length);
            }

            // Header goes first so a console client can label the following columns.
            BTConsole.SendLine(columnNames); //Send column names first line to a connected BT initalPairService client.


            //The P2/A9 receiver examines this string to determine the column names present in the datafile.
            Debug.Print(columnNames.ToString());
            //Write commnet lines.
            sbTemp.Clear();
            sbTemp.Append("File Name = ");
            sbTemp.Append(fileName.ToString());
            lock (loggerLock)
            {
                // The prefix supplies Date, Time and State, so every comment line lines up under
                // the header.
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            //Write out the velocity/depth PID constants.
            sbTemp.Append("PlatVel/Depth PID K = ");
            sbTemp.Append(BuoyancyControl.Depth.K.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.K.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Ti = ");
            sbTemp.Append(BuoyancyControl.Depth.Ti.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.Ti.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Td = ");
            sbTemp.Append(BuoyancyControl.Depth.Td.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.Td.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tf = ");
            sbTemp.Append(BuoyancyControl.Depth.Tf.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.Tf.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tt = ");
            sbTemp.Append(BuoyancyControl.Depth.Tt.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.Tt.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID B = ");
            sbTemp.Append(BuoyancyControl.Depth.B.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.B.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uLow = ");
            sbTemp.Append(BuoyancyControl.Depth.uLow.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.uLow.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uHigh = ");
            sbTemp.Append(BuoyancyControl.Depth.uHigh.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.uHigh.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID h = ");
            sbTemp.Append(BuoyancyControl.Depth.h.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(BuoyancyControl.PlatVel.h.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }
            sbTemp.Clear();
            sbTemp.Append("Target anchor depth = ");
            // The last descendTable entry is taken as the anchor depth, so the table must have at
            // least one entry.
            sbTemp.Append(MissionConfigFile.descendTable[MissionConfigFile.descendTable.Length-1].depth.ToString());
            sbTemp.Append("  ");
            lock (loggerLock)
            {
                write(ColumnNums.comment, getPrefix(sbTemp));
            }



        
            
        }



        /// <summary>
        /// write an arbitrary data record to the data log file.
        /// </summary>
        /// <param name="values"></param>
        public static void write(params object[] values)
        {

                lock (loggerLock)
                {
                    //We interleave the argument, value pairs for easy calls!
                    //arguments are all integers, indicating the column of data.
                    lastValueIndex = values.Length - 1;
                    sbWrite.Clear();
                    //Here we search for a column match first, then for a matching value.  Slowish to spare the user work!
                    for (columnNum = 0; columnNum < (int)ColumnNums.lastColumn; columnNum++)
                    {
                        // Stops at the last index so each column key has a value after it; a
                        // trailing key with no value is ignored.
                        for (valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                        {
                            // The cast unboxes the key, so keys must be ColumnNums or int; any
                            // other type throws.
                            if ((int)values[valueNum] == columnNum)//First, find the column match.
                            {
                                if (columnNum == (int)ColumnNums.comment)
                                {
                                    sbWrite.Append(values[valueNum + 1].ToString());
                                    break;
                                }
                                else
                                {
                                    // Non-comment values must be boxed doubles; an int or float
                                    // throws here. They print with six decimals.
                                    sbWrite.Append(((double)values[valueNum + 1]).ToString("f6"));
                                    break;
                                }
                            }
                        }
                        // A tab follows every column, empty or not, so each record keeps all 33
                        // fields.
                        sbWrite.Append(token);
                    }
                    Debug.Print(sbWrite.ToString());
                    sbWrite.AppendLine();
                    Array.Clear(writeArray, 0, writeArray.Length);
                    // The text is copied into a zeroed 4096-byte buffer and written up to the
                    // first zero byte; a record of 4096 bytes or more throws here.
                    Array.Copy(Encoding.UTF8.GetBytes(sbWrite.ToString()), writeArray, sbWrite.Length);
                    logFile.Write(writeArray, 0, Array.IndexOf(writeArray, (Byte)0));
                    BTConsole.SendLine(sbWrite);
                }

        }


        /// <summary>
        /// Format a string with data, but don't write to logfile! Return the string allocated in the logger! use the string immediately.
        /// </summary>
        /// <param name="values"></param>
        public static StringBuilder formatRecord(params object[] values)
        {
          
            // Same layout as write but goes only into sbRecord, which the next call overwrites.
            lock (loggerLock)
            {
                //We interleave the argument, value pairs for easy calls!
                //arguments are all integers, indicating the column of data.
                lastValueIndex = values.Length - 1;
                sbRecord.Clear();
                //Here we search for a column match first, then for a matching value.  Slowish to spare the user work!
                for (columnNum = 0; columnNum < (int)ColumnNums.lastColumn; columnNum++)
                {
                    for (valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                    {
                        if ((int)values[valueNum] == columnNum)//First, find the column match.
                        {
                            if (columnNum == (int)ColumnNums.comment)
                            {
                                sbRecord.Append(values[valueNum + 1].ToString());
                                break;
                            }
                            else
                            {
                                sbRecord.Append(((double)values[valueNum + 1]).ToString("f6"));
                                break;
                            }
                        }
                    }
                    sbRecord.Append(token);
                }
                Debug.Print(sbRecord.ToString());
                sbRecord.AppendLine();
                return sbRecord;
            }
        }


        //Sometimes we want to print out volume information as we run.
        private static void printVolInfo()
        {
            //Write volume information.
            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, sbTemp);
            }
            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            lock (loggerLock)
            {
                write(ColumnNums.comment, sbTemp);
            }
        }
        /// <summary>
        /// Closes the data log file.
        /// </summary>
        public static void closeFile()
        {
            // Closing only when open lets this run twice without throwing.
            if (fileOpen)
            {
                logFile.Close();
            }
            fileOpen = false;
        }
        /// <summary>
        /// Opens the data log file.  Closes the current data log file first, if open.
        /// </summary>
        public static void openFile()
        {
            //Don't overly complicate things with a custom filename configuration approach.  Just use the date time that the file was opened.
            //Assumes sdVol and sdCard have been initialized!
            if (fileOpen)
            {
                closeFile();
            }
            timeNow = System.DateTime.Now;
            fileName.Clear();
            fileName.Append(EngrLogger.sdVol.RootDirectory);
            fileName.Append("\\");
            // Parts are not zero-padded, so 3 June 09:05:07 of year 2025 gives "2025-6-3T9-5-7".
            fileName.Append(timeNow.Year.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Month.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Day.ToString());
            fileName.Append("T");
            fileName.Append(timeNow.Hour.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Minute.ToString());
            fileName.Append("-");
            fileName.Append(timeNow.Second.ToString());
            // OpenOrCreate opens without truncating, so a name reused within the same second
            // overwrites from the start.
            logFile = new FileStream(fileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
            fileOpen = true;
        }
        /// <summary>
        /// Unmounts the datalog file system, unmounts filesystem.
        /// </summary>
        public static void unMount()
        {
            sdCard.UnmountFileSystem();
        }
        /// <summary>
        /// Gets a default prefix for data records with most current os state and system time.
        /// </summary>
        public static StringBuilder getPrefix(StringBuilder comment)
        {
            //format the current date and time as a string object with the current state.
            timeNow = DateTime.Now;
            sbPrefix.Clear();
            sbPrefix.Append(timeNow.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeNow.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            // Indexes the state name table by the current state value, so that table needs an
            // entry for every state.
            sbPrefix.Append(Program.sbStateNames[(int)Program.CPFState]);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);
            return sbPrefix;
        }
        public static StringBuilder getPrefix(DateTime timeStamp, Program.CPFStates state, StringBuilder comment)
        {
            //format the given date and time strings and the given os state, then append. 
            sbPrefix.Clear();
            sbPrefix.Append(timeStamp.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeStamp.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            sbPrefix.Append(Program.sbStateNames[(int)state]);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);
            return sbPrefix;
        }

        //Useful delegate possibility....writes a qStruct to the Netmf file.
        public static void qDelegate(StructQueue.qStruct inQStruct)
        {
            // Writes the queued bytes up to the first zero, so the array must hold a zero after
            // the record.
            logFile.Write(inQStruct.byteArray, 0, Array.IndexOf(inQStruct.byteArray, (Byte)0));
            //and all other output ports.
            sbRecord.Clear();
            sbRecord.Append(Encoding.UTF8.GetChars(inQStruct.byteArray, 0, Array.IndexOf(inQStruct.byteArray, (Byte)0)));
            BTConsole.SendLine(sbRecord);

        }
        
    }
}
