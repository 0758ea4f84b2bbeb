using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace miniCPF.Tests
{
    /// <summary>
    /// A temporary run folder with the instruments' stand-in started in it and Program.Main
    /// running on a thread; what the program sends to the console is collected by `cat console`.
    /// </summary>
    public sealed class RunFolder : IDisposable
    {
        public readonly string Folder;
        public readonly Thread MainThread;
        readonly Process instruments;
        readonly StringBuilder consoleText = new StringBuilder();
        readonly StringWriter debugOutput = new StringWriter();
        readonly TextWriter debugWriter; // locks itself around each write
        Process reader;

        public RunFolder()
        {
            string script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/instruments.py"));
            Folder = Directory.CreateTempSubdirectory("miniCPF").FullName;
            instruments = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\"") { WorkingDirectory = Folder });
            WaitUntil(() => File.Exists(Path.Combine(Folder, "console")) && File.Exists(Path.Combine(Folder, "SPI2")), 10);
            Directory.SetCurrentDirectory(Folder);
            Console.SetOut(debugWriter = TextWriter.Synchronized(debugOutput));
            StartReader();
            MainThread = new Thread(Program.Main) { IsBackground = true };
            MainThread.Start();
        }

        public string ConsoleText
        {
            get { lock (consoleText) return consoleText.ToString(); }
        }

        /// <summary>What the program printed with Debug.Print, each log record among it.</summary>
        public string DebugText
        {
            get { lock (debugWriter) return debugOutput.ToString(); }
        }

        public int Mark()
        {
            lock (consoleText) return consoleText.Length;
        }

        /// <summary>The first console line after mark that holds all the parts.</summary>
        public string WaitForLine(int mark, int seconds, params string[] parts)
        {
            string found = null;
            WaitUntil(() => (found = ConsoleText.Substring(mark).Split('\n').FirstOrDefault(l => parts.All(l.Contains))) != null, seconds,
                "console line with " + string.Join(" and ", parts));
            return found;
        }

        public void WaitForState(Program.CPFStates state, int seconds)
        {
            WaitUntil(() => Program.CPFState == state, seconds, "state " + state + ", still " + Program.CPFState);
        }

        public static void WaitUntil(Func<bool> condition, int seconds, string what = "condition")
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new XunitException("Timed out waiting for " + what);
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>Types text on the console, as a user would.</summary>
        public void Type(string text)
        {
            using (FileStream console = new FileStream("console", FileMode.Open, FileAccess.Write))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                console.Write(bytes, 0, bytes.Length);
            }
            Thread.Sleep(300); // the program takes the line before the next is typed
        }

        public void SetFile(string name, string text)
        {
            File.WriteAllText(name + ".tmp", text);
            File.Move(name + ".tmp", name, true);
        }

        public string[] ElmoCommandsSince(int count)
        {
            string[] all = File.ReadAllLines("elmo");
            return all.Skip(count).ToArray();
        }

        public int ElmoCount()
        {
            return File.ReadAllLines("elmo").Length;
        }

        /// <summary>
        /// Waits until these are the last commands in `elmo`: each Elmo call starts with
        /// DiscardOutBuffer, which drops what the stand-in has not yet read of the call before.
        /// </summary>
        public static void WaitForElmo(params string[] commands)
        {
            WaitUntil(() => File.ReadAllLines("elmo").TakeLast(commands.Length).SequenceEqual(commands), 5, "Elmo commands " + string.Join(" ", commands));
        }

        public static void InvokeStateTimer()
        {
            typeof(Program).GetMethod("CPFStateTimerCallback", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null });
        }

        /// <summary>Runs a shell command in the run folder, with the console's reader stopped.</summary>
        public Process StartOnConsole(string command)
        {
            StopReader();
            return Process.Start(new ProcessStartInfo("bash", "-c \"" + command + "\"") { WorkingDirectory = Folder, RedirectStandardError = true });
        }

        public void StopReader()
        {
            reader.Kill();
            reader.WaitForExit();
        }

        public void StartReader()
        {
            reader = Process.Start(new ProcessStartInfo("cat", "console") { WorkingDirectory = Folder, RedirectStandardOutput = true });
            Process mine = reader;
            new Thread(() =>
            {
                byte[] buffer = new byte[4096];
                int n;
                while ((n = mine.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (consoleText) consoleText.Append(Encoding.UTF8.GetString(buffer, 0, n));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Points the run folder's port link at a new pseudo-terminal while open() runs, then back,
        /// so that a class from another version opens its own port; returns the terminal's other end.
        /// </summary>
        public static FileStream OpenOwnPort(string portName, Action open)
        {
            if (openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new XunitException("openpty failed");
            }
            StringBuilder name = new StringBuilder(64);
            ttyname_r(slave, name, name.Capacity);
            string previous = new FileInfo(portName).LinkTarget;
            File.CreateSymbolicLink(portName + ".own", name.ToString());
            File.Move(portName + ".own", portName, true);
            try
            {
                open();
            }
            finally
            {
                File.CreateSymbolicLink(portName + ".own", previous);
                File.Move(portName + ".own", portName, true);
            }
            return new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 0);
        }

        [DllImport("libc.so.6")]
        static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc.so.6")]
        static extern int ttyname_r(int fd, StringBuilder buffer, int length);

        public void Dispose()
        {
            StopReader();
            instruments.Kill();
            instruments.WaitForExit();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Runs a class's tests in the order of their names: they follow one run of Main.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }
}
