/*
 * Runs two PID loops that drive the bellows motor: one holds platform velocity, the other depth.
 * Each call takes the same steps. It low-pass filters the measurement, computes a proportional,
 * derivative and integral output and clamps it. It then updates the integrator with a
 * back-calculation term, scales to counts and calls Elmo to extend or retract. Loop state lives in
 * static fields of PlatVel and Depth and carries over between calls until resetPVPID or
 * resetDepthPID zeroes it.
 */
using System;

namespace miniCPF
{
    public static class BuoyancyControl
    {
        internal struct PlatVel
        {
            public const double K = configFile.KPlatVel;
            public const double Ti = configFile.TiPlatVel;
            public const double Td = configFile.TdPlatVel;
            public const double Tf = configFile.TfPlatVel;
            public const double Tt = configFile.TtPlatVel;
            public const double B = configFile.BPlatVel;
            public const double uLow = configFile.uLowPlatVel;
            public const double uHigh = configFile.uHighPlatVel;
            public const double h = configFile.hPlatVel;

            public static double den = 34.0;
            /// <summary>
            /// With den 34, p1 is about 0.118 and p2 about 0.529. They weight the previous y2 and
            /// the new measurement error in the filter update.
            /// </summary>
            public static double p1 = 4.0 / den;
            public static double p2 = 18.0 / den;
            public static double p3 = 0.0048;
            public static double p4 = 266.6666666666667;
            public static double p5 = 0.03;

            /// <summary>
            /// I, y1 and y2 are the loop memory, while v, u and uCPS are recomputed every call.
            /// </summary>
            public static double I = 0;   //Persist
            public static double y1 = 0;  //Persist
            public static double y2 = 0;  //Persist
            public static double v = 0;
            public static double u = 0;
            public static int uCPS = 0;
        }

        internal struct Depth
        {
            public const double K = configFile.KDepth;
            public const double Ti = configFile.TiDepth;
            public const double Td = configFile.TdDepth;
            public const double Tf = configFile.TfDepth;
            public const double Tt = configFile.TtDepth;
            public const double B = configFile.BDepth;
            public const double uLow = configFile.uLowDepth;
            public const double uHigh = configFile.uHighDepth;
            public const double h = configFile.hDepth;

            public static double den = 34.0;
            public static double p1 = 4.0 / den;
            public static double p2 = 18.0 / den;
            public static double p3 = 1.8e-06;
            public static double p4 = 0.04;
            public static double p5 = 3e-06;

            public static double I = 0;   //Persist
            public static double y1 = 0;  //Persist
            public static double y2 = 0;  //Persist
            public static double v = 0;
            public static double u = 0;
            public static int uCPS = 0;
        }

        public struct PIDLogValues
        {
            public double setPoint;
            public double PV;
            public double y1;
            public double y2;
            public double I;
            public double v;
            public double u;
            public double uCPS;
        }

        /// <summary>
        /// One shared record, filled by whichever loop ran last. PIDLogValues is a struct, so each
        /// return hands the caller a copy.
        /// </summary>
        private static PIDLogValues BCPIDLogValues;

        public static void resetPVPID()
        {
            PlatVel.I = 0;   //Persist
            PlatVel.y1 = 0;  //Persist
            PlatVel.y2 = 0;  //Persist
            PlatVel.v = 0;
            PlatVel.u = 0;
            PlatVel.uCPS = 0;
        }

        public static void resetDepthPID()
        {
            Depth.I = 0;   //Persist
            Depth.y1 = 0;  //Persist
            Depth.y2 = 0;  //Persist
            Depth.v = 0;
            Depth.u = 0;
            Depth.uCPS = 0;
        }

        public static PIDLogValues PIDPlatformVelocity(double velocitySetPoint, double currentPlatVel)
        {
            //Bumpless transfer
            PlatVel.y2 = PlatVel.p1 * PlatVel.y2 + PlatVel.p2 * (currentPlatVel - PlatVel.y1);
            // y1 is the filtered measurement and y2 its latest step. The derivative term uses y2,
            // so it acts on the measurement and not on setpoint jumps.
            PlatVel.y1 = PlatVel.y1 +  PlatVel.y2;

            //Calculate PID output
            PlatVel.v = PlatVel.K * (PlatVel.B * velocitySetPoint - PlatVel.y1) - PlatVel.p4 * PlatVel.y2 + PlatVel.I;

            // Saturation effect
            if (PlatVel.v < PlatVel.uLow)
            {
                PlatVel.u = PlatVel.uLow;
            }
            else if (PlatVel.v > PlatVel.uHigh)
            {
                PlatVel.u = PlatVel.uHigh;
            }
            else
            {
                PlatVel.u = PlatVel.v;
            }//end AWU

            //Update Integrator
            PlatVel.I = PlatVel.I + PlatVel.p3 * (velocitySetPoint - PlatVel.y1) + PlatVel.p5 * (PlatVel.u - PlatVel.v);

            // Apply control:
            PlatVel.uCPS = (int)(PlatVel.u * configFile.COUNTSperREV);
            // Zero counts go to extendBellows. A negative count is passed to retractBellows as is,
            // still negative.
            if (PlatVel.uCPS >= 0)
            {
                Elmo.extendBellows(PlatVel.uCPS);
            }
            else
            {
                Elmo.retractBellows(PlatVel.uCPS);
            }//end if PlatVel.uCPS >= 0

            //Publish PID loop information

            BCPIDLogValues.I = PlatVel.I;
            BCPIDLogValues.PV = currentPlatVel;
            BCPIDLogValues.setPoint = velocitySetPoint;
            BCPIDLogValues.u = PlatVel.u;
            BCPIDLogValues.uCPS = PlatVel.uCPS;
            BCPIDLogValues.v = PlatVel.v;
            BCPIDLogValues.y1 = PlatVel.y1;
            BCPIDLogValues.y2 = PlatVel.y2;

            return BCPIDLogValues;

        }//end PIDPlatformVelocity

        /// <summary>
        /// Worked case with zero state, setpoint 100 and measured 90: these become -100 and -90,
        /// and y1 = y2 = 0.529 * -90 ≈ -47.65. Then v = 0.6 * (-100 + 47.65) - 0.04 * -47.65 ≈
        /// -29.5, inside the limits, so uCPS ≈ -59000 and retractBellows is called.
        /// </summary>
        public static PIDLogValues PIDDepth(double depthSetPoint, double measuredDepth)
        {
            //In CPF 2017, depth is reported as an absolute positive number.

            depthSetPoint = -1.0 * Math.Abs(depthSetPoint);
            // Both values are forced negative, so 100 and -100 both become -100, and the loop
            // works in negative depth.
            measuredDepth = -1.0 * Math.Abs(measuredDepth);

            //Bumpless transfer
            Depth.y2 = Depth.p1 * Depth.y2 + Depth.p2 * (measuredDepth - Depth.y1);
            Depth.y1 = Depth.y1 + Depth.y2;

            //Calculate PID output
            Depth.v = Depth.K * (Depth.B * depthSetPoint - Depth.y1) - Depth.p4 * Depth.y2 + Depth.I;

            // Saturation effect
            if (Depth.v < Depth.uLow)
            {
                Depth.u = Depth.uLow;
            }
            else if (Depth.v > Depth.uHigh)
            {
                Depth.u = Depth.uHigh;
            }
            else
            {
                Depth.u = Depth.v;
            }//end AWU

            //Update Integrator  
            Depth.I = Depth.I + Depth.p3 * (depthSetPoint - Depth.y1) + Depth.p5 * (Depth.u - Depth.v);

            // Apply control:
            Depth.uCPS = (int)(Depth.u * configFile.COUNTSperREV);
            if (Depth.uCPS >= 0)
            {
                Elmo.extendBellows(Depth.uCPS);
            }
            else
            {
                Elmo.retractBellows(Depth.uCPS);
            }//end if Depth.uCPS >= 0

            //Publish PID loop information
            BCPIDLogValues.I = Depth.I;
            BCPIDLogValues.PV = measuredDepth;
            BCPIDLogValues.setPoint = depthSetPoint;
            BCPIDLogValues.u = Depth.u;
            BCPIDLogValues.uCPS = Depth.uCPS;
            BCPIDLogValues.v = Depth.v;
            BCPIDLogValues.y1 = Depth.y1;
            BCPIDLogValues.y2 = Depth.y2;

            return BCPIDLogValues;

        }//end PIDDepth

    }//end class BuoyancyControl
}//end namespace miniCPF
