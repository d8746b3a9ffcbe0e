/*
 * Implements IProbe for a probe on a serial port with 8 data bits, no parity and two stop bits,
 * opened in the constructor. init and isConnected put the device in remote mode by writing a fixed
 * command. read flushes the input, skips two lines and parses the third as comma-separated values,
 * repeats this average_number times and averages the converted results into xyY. is_open and
 * is_connect are shared state: readMessage refuses to read while is_open is false, and isConnected
 * uses both flags to choose between resending the command, reopening the port or testing the link
 * with a read. Close releases the port and clears both flags.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace SysaRia
{
    public class Pm5639 : IProbe
    {

        //測定時間(ms)
        const int waitmsec = 2000;

        //タイムアウト時間(ms)
        const int TIME_OUT = 3000;

        /// <summary>
        /// isConnected replaces this with a fresh instance when the port is reopened, and
        /// readMessage disposes it when a read finds the port unusable.
        /// </summary>
        private SafeSerialPort serialPort;

        /// <summary>
        /// Becomes true only in isConnected, once the remote command was written without error.
        /// </summary>
        private bool is_connect;

        private bool is_open;

        /// <summary>
        /// Kept so that isConnected can rebuild the port with the same settings after it was lost.
        /// </summary>
        private string serial_com_port;
        private int serial_bo_rate;

        private int offset_x3;
        private int offset_y3;
        private int offset_Y;

        private bool need_calibration;

        /// <summary>
        /// Number of readings averaged per read call; it must be positive, since read divides the
        /// sums by it.
        /// </summary>
        private int average_number;

        #region コンストラクタ

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="com_port">com*  (* 半角数値)</param>
        /// <param name="bo_rate">115200</param>
        /// <param name="value">平均回数</param>
        public Pm5639(string com_port, int bo_rate, int value)
        {
            serial_com_port = com_port;
            serial_bo_rate = bo_rate;

            serialPort = new SafeSerialPort();
            serialPort.PortName = com_port;         // COMポートを設定
            serialPort.BaudRate = bo_rate;          // ボーレートを設定
            serialPort.Parity = System.IO.Ports.Parity.None;           // パリティビットなしを設定
            serialPort.DataBits = 8;                // ビット長を設定
            serialPort.StopBits = System.IO.Ports.StopBits.Two;        // ストップビットを設定
            serialPort.ReadTimeout = TIME_OUT;
            serialPort.Open();

            is_open = true;
            is_connect = false;

            average_number = value;
            need_calibration = false;
        }
#endregion
        public void setOffset(int ofsx3, int ofsy3, int ofsY)
        {
            offset_x3 = ofsx3;
            offset_y3 = ofsy3;
            offset_Y = ofsY;
        }

        public void Close()
        {
            try
            {
                // canClose decides only whether Close is called; the flags are cleared and the
                // port disposed either way, and any exception is just logged.
                if (serialPort.canClose())
                {
                    serialPort.Close();
                }
                is_connect = false;
                is_open = false;

                serialPort.Dispose();

            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
        }

        public bool init()
        {
            remoteControlOn();

            return true;
        }

        private bool remoteControlOn()
        {
            // Only the success of the write is returned, and the 200 ms pause follows every
            // attempt.
            bool hr = sendMessage("XY;MC\r\n");
            Thread.Sleep(200);
            return hr;
        }

        /// <summary>
        /// ウェイト期間を返す
        /// </summary>
        /// <returns></returns>
        public int getWait()
        {
            // A fixed 2000 ms, separate from TIME_OUT, which bounds each line read.
            return waitmsec;
        }

        public bool calibrate()
        {
            return true;
        }

        /// <summary>
        /// Returns OK when xyY is filled with the average, NO_PROBE when a line could not be read,
        /// and ILLEGAL_DATA when the data was missing, short or all zero.
        /// </summary>
        public int read(ref CIExyY xyY)
        {
            string tmp;
            CIExyY[] xyy = new CIExyY[average_number];

            for (int i = 0; i < average_number; i++)
            {
                xyy[i] = new CIExyY();  // 初期化

                // After the flush the next two lines are thrown away, so the parsed line is the
                // third one received after the flush rather than buffered text.
                flush();
                for (int j = 0; j < 2; j++)
                {
                    string dummy;
                    if (!readMessage(out dummy))
                    {
                        return ProbeStatus.NO_PROBE;
                    }
                    System.Console.WriteLine("dummy[{0}] -> data[{1}]", j, dummy);
                }
                if (!readMessage(out tmp))
                {
                    return ProbeStatus.NO_PROBE;
                }
                System.Console.WriteLine(tmp);
                // readMessage yields a null line after an InvalidOperationException, when it has
                // disposed the port, so the link is marked lost here.
                if (null == tmp)
                {
                    is_connect = false;
                    return ProbeStatus.ILLEGAL_DATA;
                }

                // At least three fields are required and extra ones are ignored; a field
                // float.Parse cannot read makes it throw out of read.
                string[] mesure = tmp.Split(new char[] { ',' });
                if (mesure.Length < 3)
                {
                    return ProbeStatus.ILLEGAL_DATA;
                }

                float xx, yy, YY;
                xx = float.Parse(mesure[0], System.Globalization.CultureInfo.InvariantCulture);
                yy = float.Parse(mesure[1], System.Globalization.CultureInfo.InvariantCulture);
                YY = float.Parse(mesure[2], System.Globalization.CultureInfo.InvariantCulture);
                xyy[i] = xyy[i].convertXYZToxyY(xx, yy, YY);
                // One all-zero sample ends the whole read with ILLEGAL_DATA, and samples already
                // taken are dropped.
                if (0 == xyy[i].x && 0 == xyy[i].y && 0 == xyy[i].Y)
                {
                    return ProbeStatus.ILLEGAL_DATA;
                }
            }

            // x4 and y4 are summed as int and divided with truncation, while Y keeps its fraction:
            // with average_number 3 and x4 values 3127, 3128 and 3128, the sum 9383 gives 3127.
            int x = 0;
            int y = 0;
            float Y = 0;

            for (int i = 0; i < average_number; i++)
            {
                x += xyy[i].x4;
                y += xyy[i].y4;
                Y += xyy[i].Y;
            }
            xyY.x4 = x / average_number;
            xyY.y4 = y / average_number;
            xyY.Y = Y / average_number;

            return ProbeStatus.OK;
        }

        public string getMessageString(string situation)
        {
            if (situation == Properties.Resources.GET_MESSAGE_CALIBRATE)
            {
                return "";
            }
            return "";                
        }

        public bool isButtonPushed()
        {
            return false;
        }

        public bool isConnected()
        {
            // 未接続？
            if (!is_connect && serialPort.IsOpen)
            {
                // is_connect is set if the write worked, yet false is returned either way, so a
                // working link is only reported by a later call.
                bool hr = remoteControlOn();
                if (hr)
                {
                    is_connect = true;
                }
                return false;
            }

            // 未オープン？
            if (!is_connect && !serialPort.IsOpen)
            {
                // The port is rebuilt only when its name is listed again among present ports;
                // is_connect stays false, so the next call sends the remote command.
                string[] ports = SerialPort.GetPortNames();
                foreach (string port in ports)
                {
                    if (port == serial_com_port)
                    {
                        // 一旦閉じて、再オープンしないとON/OFFできない
                        serialPort.Close();
                        serialPort = new SafeSerialPort();
                        serialPort.PortName = serial_com_port;
                        serialPort.BaudRate = serial_bo_rate;
                        serialPort.Parity = System.IO.Ports.Parity.None;
                        serialPort.DataBits = 8;
                        serialPort.StopBits = System.IO.Ports.StopBits.Two;
                        serialPort.ReadTimeout = TIME_OUT;
                        serialPort.Open();
                        is_open = true;
                    }
                }
                return is_connect;
            }

            string tmp;
            // A line arriving within TIME_OUT counts as proof of the link. A failed read, or a null
            // line from a port that was lost, clears is_connect; is_open follows the port, so a
            // port still open is put back in remote mode by the next call.
            if (!readMessage(out tmp) || null == tmp)
            {
                is_connect = false;
                is_open = serialPort.IsOpen;
            }
            return is_connect;
        }

        public bool needCalinration
        {
            get { return need_calibration; }
            set { need_calibration = value; }
        }

        private bool sendMessage(string message)
        {
            try
            {
                // 出力
                serialPort.Write(message);

            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        private bool readMessage(out string message)
        {
            // Returns false while is_open is false or on any read error, such as a TIME_OUT
            // expiry; after an InvalidOperationException it disposes the port, clears is_open and
            // returns true with a null message.
            message = null;
            if (!is_open)
            {
                return false;
            }

            try
            {            
                    message = serialPort.ReadTo("\r");

            }
            catch (InvalidOperationException e)
            {
                System.Console.WriteLine("readMessage::{0}", e.Message);
                is_open = false;
                serialPort.Dispose();
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        private void flush()
        {
            // フラッシュする
            try
            {
                // Errors are only logged, so read carries on to its line reads even if the flush
                // failed.
                serialPort.ReadExisting();
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
            }
       }

        public string getProbeType()
        {
            return null;
        }



    }
}
