using System;
using Microsoft.SPOT;
using GHI.Premium.Hardware;

namespace miniCPF
{
    class configFile
    {
        //Timeout config
        public static readonly TimeSpan RunEngrTestTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan preMissionDelayTimeout = new TimeSpan(0, 5, 0);
        public static readonly TimeSpan SOSetBellowsTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan surfaceOpsTimeout = new TimeSpan(0, 5, 0);
        public static readonly TimeSpan ABSetBellowsTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan ABRetractTimeout = new TimeSpan(0, 20, 0);
        public static readonly TimeSpan descendTimeout = new TimeSpan(1, 20, 0);
        public static readonly TimeSpan anchorTimeout = new TimeSpan(0, 10, 0);
        public static readonly TimeSpan deAnchorTimeout = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Static fields initialize in textual order, so descendTimeout must stay above this line.
        /// Otherwise ascendTimeout would copy a zero TimeSpan.
        /// </summary>
        public static readonly TimeSpan ascendTimeout = descendTimeout;
        /// <summary>
        /// Unlike the other timeouts this is not readonly, so it can change at run time.
        /// </summary>
        public static TimeSpan EASendPeriod = new TimeSpan(0, 0, 15, 0); //Initial value, can be modified via command line
        public static readonly TimeSpan timeoutDefaultPeriod = new TimeSpan(0, 0, 10);
        
        //SBE41 config
        public const int SBE41SamplePeriod = 3000;

        public const double maxPressure = 500.0;

        //SBE37-SM Config
        public const int SMSleepPeriod = 3000;

        //PID Loop Config - Platform Velocity
        public const double KPlatVel = 80.0;
        public const double TiPlatVel = 50000;
        public const double TdPlatVel = 10;
        public const double TfPlatVel = 2;
        public const double TtPlatVel = 100;
        public const double BPlatVel = 1;
        /// <summary>
        /// The controller output is clamped to [uLow, uHigh]. At 2000 counts per rev, ±50 becomes
        /// ±100000 counts.
        /// </summary>
        public const double uLowPlatVel = -50.0;
        public const double uHighPlatVel = 50.0;
        public const double hPlatVel = 3.0;
        //PID Loop Config - Depth
        public const double KDepth = 0.6;
        public const double TiDepth = 1000000.0;
        public const double TdDepth = 0.2;
        public const double TfDepth = 2.0;
        public const double TtDepth = 1000000.0;
        public const double BDepth = 1;
        public const double uLowDepth = -50.0;
        public const double uHighDepth = 50.0;
        public const double hDepth = 3.0;

        //Elmo Motor Control Config
        public const double COUNTSperREV = 2000.0;

        //Anchor Bellows Setting
        public const double ABSetBellowsPosition = 50.0;
        public const int ABSetBellowsJV = 20000;
        public const int ABRetractJV = 5000;
        public const double ABVelocityThreshold = -0.02;
        public const double ABDepthThreshold = 0.3;

        //During acq command, every fifteenth ADuC messge is enqueued, so ADuC polling is 1 Hz
        public const int aducEnqueueDecimator = 15;

        //ADuC CH1 Scale/Offset Is Battery Bus
        public const double aducCH1Scale = 55.646;
        public const double aducCH1Offset = -11.525;
        public const double minBatteryBusVolts = 28.0; //Point at which we abort because of low energy


        //CN0254 Scales/Offsets
        public const double cn0254CH0Scale = 22.8125;   // Should be 45.625, but the power converter is not trustworthy
        public const double cn0254CH0Offset = -2.28125;
        public const double cn0254CH1Scale = 9.304;
        public const double cn0254CH1Offset = -1.734;
        public const double cn0254CH2Scale = 1.6956;
        public const double cn0254CH2Offset = -0.0794;
        public const double cn0254CH3Scale = 2.5;
        public const double cn0254CH3Offset = 0;
        public const double cn0254CH4Scale = 2.5;
        public const double cn0254CH4Offset = 0;

        //Emergency Ascend Configuration
        public const int EAJV = 40000;
        public const double bellowsEAPosition = 69;   //Way down in the actuated position
        public const double surfacePressure = 0.35;

        //Bellows Setting
        public const double minBellowsPosition = 26.0;
        public const double maxBellowsPosition = 71.0;

        //Actuator mode setting
        public const double SOSetBellowsPosition = 51.5;  //Actually 176 psi
        public const int SOSetBellowsJV = 40000;  //Could be positive or negative.

        //Anchoring Settings
        public const double anchorPressureMinimum = 10.0;
        public const double deanchorVelocityThreshold = 0.02;
        public const int deanchorJV = 10000; //Could be positive or negative.
    }// end configFile
}// end miniCPF
