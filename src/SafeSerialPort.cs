using System.IO.Ports;

namespace SysaRia
{
    /// <summary>
    /// SerialPort with the check the probe drivers make before closing it.
    /// </summary>
    public class SafeSerialPort : SerialPort
    {
        /// <summary>
        /// Whether the port can be closed now: only an open port can.
        /// </summary>
        public bool canClose()
        {
            return IsOpen;
        }
    }
}
