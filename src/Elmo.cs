using System;
using System.IO.Ports;
using System.Text;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT;


namespace miniCPF
{
    /// <summary>
    /// Static driver for the serial motor controller and the pneumatic valve; init must run once
    /// before any other member, since every command writes to the port opened there.
    /// </summary>
    public static class Elmo
    {
        
        /// <summary>
        /// Constructed with initial state true, the same level closeValve writes, so the valve
        /// starts closed before init or stopMotor runs.
        /// </summary>
        static OutputPort valve = new OutputPort((Cpu.Pin)70, true);

        static SerialPort ElmoPort = new SerialPort("COM3", 19200, Parity.None, 8, StopBits.One);
        
        /// <summary>
        /// Commands are preencoded once so sending them later allocates nothing; each ends in a
        /// semicolon that terminates it.
        /// </summary>
        static byte[] ElmoStop = Encoding.UTF8.GetBytes("ST;");
        static byte[] ElmoMotorOn = Encoding.UTF8.GetBytes("MO=1;");
        static byte[] ElmoMotorOff = Encoding.UTF8.GetBytes("MO=0;");
        /// <summary>
        /// Sent without a terminator: sendJV follows it with the velocity digits and a separate
        /// semicolon.
        /// </summary>
        static byte[] ElmoJV = Encoding.UTF8.GetBytes("JV=");
        static byte[] ElmoJV0 = Encoding.UTF8.GetBytes("JV=0;");
        static byte[] ElmoBegin = Encoding.UTF8.GetBytes("BG;");
        static byte[] ElmoVelocityMode = Encoding.UTF8.GetBytes("UM=2;");
        static byte[] semicolon = Encoding.UTF8.GetBytes(";");
        public static bool extending = false;
        public static bool retracting = false;
        static byte[] TXBytes = new byte[16];
        static int TXBytesLength = 0;
        public static bool motorStopped = false;
        public static bool valveOpen = false;
        static byte LF = 0x0A;
        /// <summary>
        /// Holds the line feed value, so a caller using it as a start byte would match on line
        /// feed.
        /// </summary>
        static byte STX = LF;
        static byte[] portReadBytes = new byte[128];
        static int portBytesToRead = 0;
        static object ElmoLock = new object();
        /// <summary>
        /// Sized to 128 characters to hold one line up to the size of portReadBytes.
        /// </summary>
        static StringBuilder sbEventHandler = new StringBuilder(128);
        
        public static int init()
        {
            //Port must not be opened at bootup, since Elmo may not yet be charged up!
            //Open the motor serial port.
            ElmoPort.ReadTimeout = 1000;
            ElmoPort.Open();
            // Both buffers are flushed so bytes left from a previous session are not read or sent
            // after opening.
            ElmoPort.DiscardInBuffer();
            ElmoPort.DiscardOutBuffer();

            //Wire up an event handler to read from serial port without polling.
            //native code calls portDataReceivedHandler when port is dataReceived.
            ElmoPort.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);
            ElmoPort.ErrorReceived += new SerialErrorReceivedEventHandler(ElmoPort_ErrorReceived);
            // Leaves the motor disabled and the valve closed as the known starting state.
            stopMotor();
            return 0;
        }
        /// <summary>
        /// Attempts to extend the bellows at the velocity jogVelocity CPS.
        /// </summary>
        /// <param name="jogVelocityCPS">Jog velocity in counts per second.</param>
        public static bool extendBellows(int jogVelocityCPS)
        {
            
            // Valve closes before the positive jog begins, so the bellows never extends with the
            // valve open.
            closeValve();
            // The sign sets the direction, so the magnitude is forced positive here; -300 and 300
            // both extend at 300 counts per second.
            sendJV(System.Math.Abs(jogVelocityCPS));
            extending = true;
            retracting = false;
            return true;
        }

        /// <summary>
        /// Attempts to retract the bellows at the velocity jogVelocity CPS.
        /// </summary>
        /// <param name="jogVelocityCPS">Jog velocity in counts per second.</param>
        public static bool retractBellows(int jogVelocityCPS)
        {
                        
            // Valve opens before the negative jog so the retract happens with it open.
            openValve();
            sendJV(-1 * System.Math.Abs(jogVelocityCPS));
            retracting = true;
            extending = false;
            return true;
        }

        private static void openValve()
        {
            // false opens the normally closed relay path; true, written by closeValve, closes it.
            valve.Write(false); //Relay is normally closed.
            valveOpen = true;
            return;
        }
        private static void closeValve()
        {
            valve.Write(true);
            valveOpen = false;
            return;
        }

        
        /// <summary>
        /// Builds the sequence motor on, JV=value;, BG; in that order, since the velocity takes
        /// effect on the begin command.
        /// </summary>
        private static bool sendJV(int jogVelocityCPS)
        {
                ElmoPort.DiscardOutBuffer();
                ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
                ElmoPort.Write(ElmoJV, 0, ElmoJV.Length);
                Array.Clear(TXBytes, 0, TXBytes.Length);
                // Replaces the array with a new one sized to the digit count, so -1500 sends the
                // five bytes of "-1500".
                TXBytes = Encoding.UTF8.GetBytes(jogVelocityCPS.ToString());
                TXBytesLength = TXBytes.Length;
                ElmoPort.Write(TXBytes, 0, TXBytesLength);
                ElmoPort.Write(semicolon, 0, semicolon.Length);
                ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);
                motorStopped = false;
                return true;
        }


        /// <summary>
        /// Sends motor on, zero velocity, begin, stop, motor off in that order, then closes the
        /// valve and clears both direction flags.
        /// </summary>
        public static int stopMotor()
        {
            ElmoPort.DiscardOutBuffer();
            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            //Send the velocity zero command.
            ElmoPort.Write(ElmoJV0, 0, ElmoJV0.Length);
            //Send the begin command.
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            //Send the stop command.
            ElmoPort.Write(ElmoStop, 0, ElmoStop.Length);
            //Send the motor disable command.
            ElmoPort.Write(ElmoMotorOff, 0, ElmoMotorOff.Length);
            //Close the pneumatic valve.
            closeValve();
            //Signal the stop to other classes.
            motorStopped = true;
            extending = false;
            retracting = false;
            return 0;
        }



        /// <summary>
        /// Drains the port into portReadBytes; the contents are overwritten on each event.
        /// </summary>
        private static void portDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            portBytesToRead = ElmoPort.BytesToRead;
            if (portBytesToRead > portReadBytes.Length)
            {
                portBytesToRead = portReadBytes.Length;
            }
            try
            {
                ElmoPort.Read(portReadBytes, 0, portBytesToRead);
            }
            catch
            {
                Debug.Print("Elmo Port Read Exception");
                //swallow this exception
            }
            return;
        }

        /// <summary>
        /// Errors are only printed; no state or motor command changes here.
        /// </summary>
        private static void ElmoPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Debug.Print("Elmo Port Error Received");
            return;
        }



       
    }
}
