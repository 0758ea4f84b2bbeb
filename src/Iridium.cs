/*
 * Declares the position-message send method; its body returns immediately.
 */
using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
namespace miniCPF
{
    class Iridium
    {
        public static void sendPositionSBD()
        {

            return;
        }
    }
}
