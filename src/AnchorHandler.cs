using System.IO.Ports;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    class AnchorHandler
    {

        /// <summary>
        /// Always returns false, so this check never reports bottom contact.
        /// </summary>
        public static bool bottomDetect()
        {
            return false;
        }//end bottomDetect

    }//end class AnchorHandler
}
