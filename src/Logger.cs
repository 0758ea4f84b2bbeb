/*
 * Writes tab-separated data rows to a timestamped file on the SD card and echoes each row to the
 * Bluetooth console and debug output. init must run first: it mounts the card, opens a file
 * through openFile, writes a header row and then comment rows with volume sizes and PID settings.
 * Callers pass write pairs of a ColumnNums value and its value, and write lays them out in enum
 * order under loggerLock. getPrefix supplies the date, time and state fields, which fill the
 * header's first four names through the comment column. All text is built in shared static
 * StringBuilders, so their contents hold only until the next call that reuses them.
 */
using System;
using System.IO;
using System.Text;
using GHI.Premium.System;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using GHI.Premium.IO;
using GHI.Premium.Hardware;

namespace miniCPF
{
    class Logger
    {
        private static readonly StringBuilder columnNames = new StringBuilder();
        /// <summary>
        /// Shared scratch buffer used by init, printVolInfo and getNewLogArray, so a second caller
        /// overwrites text the first has not yet used.
        /// </summary>
        private static readonly StringBuilder sbTemp = new StringBuilder(256);
        private static readonly StringBuilder sbWrite = new StringBuilder(256);
        private static readonly StringBuilder sbPrefix = new StringBuilder(256);
        /// <summary>
        /// Monitor locks are re-entrant, so init can lock around calls to write, which takes the
        /// same lock again.
        /// </summary>
        private static object loggerLock = new object();

        private static PersistentStorage sdCard;
        private static VolumeInfo sdVol;
        private static FileStream logFile;
        private static DateTime timeNow;
        /// <summary>
        /// Fixed byte buffer for one encoded row; write zeroes it before each copy so its first
        /// zero byte marks the row's end.
        /// </summary>
        private static byte[] writeArray = new byte[4096];
        private static char token = '\t';
        private static bool fileOpen = false;
        /// <summary>
        /// Loop state for write, kept static and guarded by loggerLock rather than held in locals.
        /// </summary>
        private static int lastValueIndex = 0;
        private static int columnNum = 0;
        private static int valueNum = 0;

        /// <summary>
        /// Order sets each value's field position in a row; lastColumn is a count sentinel (21) and
        /// is never written.
        /// </summary>
        public enum ColumnNums
        {
            /// <summary>
            /// Index 0 carries the getPrefix text, whose embedded tabs expand it into the Date,
            /// Time, State and Comment fields, so 21 columns line up with the 24 header names.
            /// </summary>
            comment,
            pressureTimestamp,
            pressure,
            platformLPFVel,
            platformDiffVel,
            platformLPFAcc,
            bellowsPosition,
            PID_setPoint,
            PID_PV,
            PID_y1,
            PID_y2,
            PID_I,
            PID_v,
            PID_u,
            PID_uCPS,
            batteryBusVolts,
            batteryBusAmps,
            Amps12V,
            Amps33V,
            lat,
            lon,
            lastColumn
        };

        public static StringBuilder fileName = new StringBuilder(128);

        public static void init()
        {
            columnNames.Clear();
            columnNames.Append("Date\tTime\tState\tComment\t");
            columnNames.Append("Pressure Timestamp\tPressure\t");
            columnNames.Append("Plat LPF Vel\tPlat Diff Vel\tPlat LPF Acc\t");
            columnNames.Append("Bel Pos\t");
            columnNames.Append("PID SP\tPID PV\ty1\ty2\tI\tv\tu\tuCPS\t");
            columnNames.Append("Batt Volt\tBatt Cur\t12V Cur\t3.3V Cur\t");
            columnNames.Append("Lat\tLon\r\n");

            // Mounting and creating the VolumeInfo must come before openFile, which reads
            // sdVol.RootDirectory.
            sdCard = new PersistentStorage("SD");
            sdCard.MountFileSystem();
            sdVol = new VolumeInfo("SD");
            openFile();
            // The header is ASCII, so its character count equals its UTF-8 byte count.
            lock (loggerLock) logFile.Write(Encoding.UTF8.GetBytes(columnNames.ToString()), 0, (columnNames.Length));

            BTConsole.SendLine(columnNames);
            Debug.Print(columnNames.ToString());

            sbTemp.Clear();
            sbTemp.Append("File Name = ");
            sbTemp.Append(fileName.ToString());

            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            // The PID settings logged here are literal numbers, written as two values per line.
            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID K = ");
            sbTemp.Append(200d.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(10d.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Ti = ");
            sbTemp.Append(500d.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(50000d.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Td = ");
            sbTemp.Append(50d.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(1d.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tf = ");
            sbTemp.Append(2d.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(2d.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID Tt = ");
            sbTemp.Append(100d.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(100d.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID B = ");
            sbTemp.Append(1d.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(1d.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uLow = ");
            sbTemp.Append((-50d).ToString());
            sbTemp.Append("  ");
            sbTemp.Append((-50d).ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID uHigh = ");
            sbTemp.Append(50d.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(50d.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));

            sbTemp.Clear();
            sbTemp.Append("PlatVel/Depth PID h = ");
            sbTemp.Append(3d.ToString());
            sbTemp.Append("  ");
            sbTemp.Append(3d.ToString());
            lock (loggerLock) write(ColumnNums.comment, getPrefix(sbTemp));
        }

        /// <summary>
        /// Values are read as pairs (column, value); a trailing odd element is ignored because the
        /// inner loop stops before the last index. For example, write(ColumnNums.comment, prefix,
        /// ColumnNums.pressure, 12.5) gives the prefix, an empty field, then "12.500000", each
        /// followed by a tab.
        /// </summary>
        public static void write(params object[] values)
        {
            lock (loggerLock)
            {
                lastValueIndex = values.Length - 1;
                sbWrite.Clear();
                for (columnNum = 0; columnNum < (int)ColumnNums.lastColumn; columnNum++)
                {
                    for (valueNum = 0; valueNum < lastValueIndex; valueNum += 2)
                    {
                        // When a column appears twice, the first pair wins because of the break.
                        if ((int)values[valueNum] == columnNum)
                        {
                            if (columnNum == (int)ColumnNums.comment) sbWrite.Append(values[valueNum + 1].ToString());
                            else sbWrite.Append(((double)values[valueNum + 1]).ToString("f6"));
                            break;
                        }
                    }
                    // Every column gets a tab, including absent ones and the last, so each row has
                    // exactly 21 tabs before its line end.
                    sbWrite.Append(token);
                }
                // The debug copy is printed before the line end is appended.
                Debug.Print(sbWrite.ToString());
                sbWrite.AppendLine();
                Array.Clear(writeArray, 0, writeArray.Length);
                Array.Copy(Encoding.UTF8.GetBytes(sbWrite.ToString()), writeArray, sbWrite.Length);
                // The row length is taken as the index of the first zero byte, so the buffer must
                // hold one more byte than the encoded row; a row of 4096 bytes or more throws in
                // Array.Copy before this point.
                logFile.Write(writeArray, 0, Array.IndexOf(writeArray, (byte)0));
                BTConsole.SendLine(sbWrite);
            }
        }

        private static void printVolInfo()
        {
            sbTemp.Clear();
            sbTemp.Append("Volume Total Size:     ");
            sbTemp.Append(sdVol.TotalSize.ToString());
            // No prefix is added here, so this text lands in the Date field.
            lock (loggerLock) write(ColumnNums.comment, sbTemp);

            sbTemp.Clear();
            sbTemp.Append("Volume Free Space:     ");
            sbTemp.Append(sdVol.TotalFreeSpace.ToString());
            lock (loggerLock) write(ColumnNums.comment, sbTemp);
        }

        public static void closeFile()
        {
            // fileOpen makes repeated calls harmless: the stream is closed at most once.
            if (fileOpen) logFile.Close();
            fileOpen = false;
        }

        public static void openFile()
        {
            // Any current file is closed before a new name is built, so only one stream is open at
            // a time.
            if (fileOpen) closeFile();
            timeNow = DateTime.Now;
            fileName.Clear();
            fileName.Append(sdVol.RootDirectory);
            fileName.Append("\\");
            // Date and time parts are not zero-padded, and the name has no extension.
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
            // OpenOrCreate with a name already used in the same second reopens that file and
            // writes from its start over the old contents.
            logFile = new FileStream(fileName.ToString(), FileMode.OpenOrCreate, FileAccess.Write);
            fileOpen = true;
        }

        public static void unMount()
        {
            // logFile and fileOpen are left as they are.
            sdCard.UnmountFileSystem();
        }

        /// <summary>
        /// Returns the shared sbPrefix itself, so the result changes on the next getPrefix call and
        /// must be used before then.
        /// </summary>
        public static StringBuilder getPrefix(StringBuilder comment)
        {
            timeNow = DateTime.Now;
            sbPrefix.Clear();
            sbPrefix.Append(timeNow.ToString("MMM dd, yyyy"));
            sbPrefix.Append(token);
            sbPrefix.Append(timeNow.ToString("HH:mm:ss.fff"));
            sbPrefix.Append(token);
            // The current Program.CPFState picks the state name for the State field.
            sbPrefix.Append(Program.sbStateNames[(int)Program.CPFState]);
            sbPrefix.Append(token);
            sbPrefix.Append(comment);
            return sbPrefix;
        }

        /// <summary>
        /// Returns, for Program.MessageQueue, the prefixed line of a received sentence without its
        /// line end and zero padding.
        /// </summary>
        public static byte[] getNewLogArray(byte[] inArray)
        {
            sbTemp.Clear();
            // GetChars decodes the whole array, padding included; TrimEnd then strips any trailing
            // mix of zero, CR and LF characters.
            sbTemp.Append(new string(Encoding.UTF8.GetChars(inArray)).TrimEnd('\0', '\r', '\n'));
            return Encoding.UTF8.GetBytes(getPrefix(sbTemp).ToString());
        }
    }
}
