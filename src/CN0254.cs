/*
 * Reads eight channels from an SPI device on SPI2, with chip select on pin 18 and a 1 MHz clock.
 * scanAll sends each channel's configuration word repeatedly, throws away the first readings and
 * averages the rest after a fixed linear conversion to volts.
 */
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT;
using GHI.Premium.Hardware;


namespace miniCPF
{
    class CN0254
    {
        static SPI.Configuration CN0254Config = new SPI.Configuration(
            (Cpu.Pin)18,           // chip select pin
            false,                 // chip select active low
            100,                   // chip select setup time
            100,                   // chip select hold time
            false,                 // clock idle low
            true,                  // sample on rising edge
            1000,                  // clock rate kHz
            SPI.SPI_module.SPI2
            );

        static SPI CN0254spi = new SPI(CN0254Config);

        static ushort[] txData = new ushort[1];
        static ushort[] rxData = new ushort[1];

        static ushort[] configWord = new ushort[8];

        static double[] voltage = new double[8];
        static int[] rxShort = new int[8];

        static double voltAccum = 0;
        static int shortAccum = 0;

        static int numBogusChannels = 2;
        static int numAverages = 10;
        static int numChannels = 8;
        static int startCh = 0;

        public static double[] scanAll()
        {

            configWord[0] = 0xF004;
            configWord[1] = 0xF204;
            configWord[2] = 0xF404;
            configWord[3] = 0xF604;
            configWord[4] = 0xF804;
            configWord[5] = 0xFA04;
            configWord[6] = 0xFC04;
            configWord[7] = 0xFE04;

            for (int i = startCh; i < (startCh + numChannels); i++)
            {
                voltAccum = 0;
                shortAccum = 0;  
                txData[0] = configWord[i];
               

                // Twelve transfers per channel: j = 0 and 1 are discarded, j = 2 through 11 are
                // summed, and the sum is divided by 10.
                for (int j = 0; j < numAverages + numBogusChannels; j++)
                {
                    CN0254spi.WriteRead(txData, rxData);
                    if (j > (numBogusChannels - 1))
                    {
                        // Linear conversion of each reading: a raw value of 10000 gives -1.904 +
                        // 6.2721743 ≈ 4.368.
                        voltAccum = voltAccum + (-0.0001904 * rxData[0]) + 6.2721743;
                        shortAccum = shortAccum + rxData[0];
                    }
                }//endfor
                voltage[i] = voltAccum / numAverages;
                rxShort[i] = shortAccum / numAverages;
            }//endfor

            // The returned array is the shared static one, refilled on the next scan.
            return voltage;
            
        }//end scanAll


    }//end class CN0254
}// end miniCPF
