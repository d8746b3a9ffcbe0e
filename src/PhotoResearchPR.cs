/*
 * Talks to a PR-series spectroradiometer over a serial port and exposes it as an IProbe. The port
 * is found by scanning WMI Win32_SerialPort captions, then opened at 2400 baud, 8 data bits, no
 * parity and one stop bit with RTS handshaking, and switched to remote mode with PHOTO. A later
 * isConnected call confirms remote mode from the reply code and raises the read timeout from 500
 * ms to 20 s. Commands go through sendMessage and readMessage, paired under sync_pr_probe, and
 * each reply ends at Environment.NewLine. read sends M2, turns the X, Y and Z mantissa and
 * exponent fields into floats, converts them to xyY and averages the samples.
 */
using System;
using System.IO.Ports;
using System.Management;
using SysaRia.Properties;
using System.Globalization;

namespace SysaRia
{
    /// <summary>
    /// PR650のドライバーWrapperクラス
    /// </summary>
    public class PhotoResearchPR : IProbe
    {
        /// <summary>
        /// 待ち時間を指定
        /// </summary>
        private const int waitmsec = 2000;
        /// <summary>
        /// Read timeout used once remote mode is confirmed; a read that times out makes readMessage
        /// return false.
        /// </summary>
        private const int TIME_OUT_READ_DATA = 20000; // リーダー側のタイマ監視
        /// <summary>
        /// Read timeout used while searching for the probe and before remote mode is confirmed.
        /// </summary>
        private const int TIME_OUT_SEARCH = 500; // リーダー側のタイマ監視
        private const int BO_RATE = 2400;
        private const int DATA_BIT = 8;
        /// <summary>
        /// Each command ends in \n except REMOTE_MODE_ON; remoteControlCheck sends "PHOTO\n"
        /// itself.
        /// </summary>
        private const string GET_XYZ_DATA_COMMAND = "M2\n";
        private const string REMOTE_MODE_ON = "PHOTO";
        private const string REMOTE_MODE_OFF = "Q\n";
        private const string CLEAR_ERROR = "C\n";
        private const string GET_STATUS = "I\n";
        private const string GET_INSTRUMENT_MODEL = "D111\n";
        /// <summary>
        /// Both codes are accepted by return_code_ok, but read accepts a measurement only when its
        /// first field equals RETURN_DATA_OK.
        /// </summary>
        private const string RETURN_COMMAND_OK = "0000";
        private const string RETURN_DATA_OK = "00000";
        /// <summary>
        /// PRプローブの名称は動的に名称を変えているのでPortNameだけでは明確に探すことができない。
        /// <para>"PR6xx Instrument"というCaptionからPR6xxをついでPortNameを取る。</para>>
        /// </summary>
        private const string PR_6XX_FIRST = "PR";
        private const string PR_6XX_SECOND = "Instrument";
        /// <summary>
        /// 指数値のデータの位置
        /// </summary>
        private const int EXPONENT_INDEX_CODE = 0;
        /// <summary>
        /// 指数値の定数10
        /// </summary>
        private const int EXPONENT_NUMBER = 10;
        /// <summary>
        /// 指数値の定数2 10^2
        /// </summary>
        private const int EXPONENT_POWER_NUMBER = 2;
        /// <summary>
        /// XYZ指数値の位置
        /// </summary>
        private const int COLOR_INDEX_X = 2;
        /// <summary>
        /// Field positions in a measurement reply split on ',' and 'e'. EXPONENT_INDEX_CODE (0) is
        /// also used as the sign position inside an exponent token, and EXPONENT_POWER_NUMBER (2)
        /// as its digit position.
        /// </summary>
        private const int EXPONENT_INDEX_X = 3;
        private const int COLOR_INDEX_Y = 4;
        private const int EXPONENT_INDEX_Y = 5;
        private const int COLOR_INDEX_Z = 6;
        private const int EXPONENT_INDEX_Z = 7;
        /// <summary>
        /// Sign character that makes convert_exponent multiply rather than divide.
        /// </summary>
        private const char PLUSE = '+';

        /// <summary>
        /// 平均回数 
        /// </summary>
        private int average_number;
        /// <summary>
        /// 正しくシリアルポートの名称を判断するためのクラス
        /// </summary>
        SafeSerialPort serialPort; 
        /// <summary>
        /// メソッドのシリアルポートの取り扱いの管理
        /// </summary>
        private object sync_pr_probe;
        /// <summary>
        /// プローブが接続されているかどうか
        /// </summary>
        private bool is_connect;
        /// <summary>
        ///  i.e SerialPortClassが使えるかどうか.
        /// </summary>
        private bool is_open;
        //------------------------------------
        //キャリブレーション済みか
        //------------------------------------
        private bool need_calibration;

        //------------------------------------
        //補正値
        //------------------------------------
        private int offset_x3;
        private int offset_y3;
        private int offset_Y;

        /// <summary>
        /// CIExyY,のXYZ変換に使う区切りコード
        /// </summary>
        private char[] data_splits = new char[] { ',', 'e' };

        /// <summary>
        /// PR650Wrapper
        /// </summary>
        /// <param name="value">average_number</param>
        public PhotoResearchPR(int value)
        {
            /// 初期化
            is_open = false;
            is_connect = false;
            // need_calibration starts false and calibrate never changes it.
            need_calibration = false;
            /// 調整用ロックオブジェクトから初期化
            sync_pr_probe = new Object();            

            /// 調整用オブジェクトと各種変数の初期化
            serialPort = new SafeSerialPort();
            average_number = value;
        }
        private void make_safe_serial_port(string com_port)
        {
            // Opens the port only while is_open is false, so a call on a port already open does
            // nothing. An exception from Open reaches the caller of isConnected with is_open still
            // false.
            if (!is_open)
            {
                serialPort.PortName = com_port;
                serialPort.BaudRate = BO_RATE; // ボーレート
                serialPort.Parity = Parity.None;
                serialPort.DataBits = DATA_BIT; // データビット
                serialPort.StopBits = StopBits.One;
                /// Denied is_open is false when time-out error is occured.
                serialPort.ReadTimeout = TIME_OUT_SEARCH; // 500ms 
                serialPort.Handshake = System.IO.Ports.Handshake.RequestToSend;

                serialPort.Open();
                is_open = true;
            }
        }
        /// <summary>
        /// 各種補正値を設定する
        /// </summary>
        /// <param name="ofsx3">BD_A,BD_Bの表示上における補正値</param>
        /// <param name="ofsy3">BD_A,BD_Bの表示上における補正値</param>
        /// <param name="ofsY">BD_A,BD_Bの表示上における補正値</param>
        public void setOffset(int ofsx3, int ofsy3, int ofsY)
        {
            offset_x3 = ofsx3;
            offset_y3 = ofsy3;
            offset_Y = ofsY;
        }
        public void Close()
        {
            // Sends Q\n to leave remote mode before closing, then clears both flags and disposes
            // the port. Exceptions are only logged; if one occurs before the flags are cleared,
            // they keep their old values.
            try
            {
                /// 無理やりポートを開かれたら相手をしない理由がSerialPortに存在せんな。
                if (serialPort.canClose())
                {
                    sendMessage(REMOTE_MODE_OFF);
                    serialPort.Close();
                }
                is_connect = false;
                /// デストラクタを呼んでいないので、今のところ初期化している。
                is_open = false;
                /// デストラクタを呼んでいないのでいらないかも。
                serialPort.Dispose();
            }
            // When closeed port, return device open state.
            catch (Exception e)
            {
                Console.WriteLine("Close()::" + e.Message);
            }            
        }
        private void ForceClose()
        {
            // Same as Close without the Q\n command. sendMessage calls it after a write error, and
            // isConnected calls it when the WMI scan no longer finds the port.
            try
            {
                if (serialPort.canClose())
                {
                    serialPort.Close();
                }
                is_connect = false;
                /// デストラクタを呼んでいないので、今のところ初期化している。
                is_open = false;
                /// デストラクタを呼んでいないのでいらないかも。
                serialPort.Dispose();
            }
            // When closeed port, return device open state.
            catch (Exception e)
            {
                Console.WriteLine("ForceClose()::" + e.Message);
            }
        }
        public bool init()
        {
            // Sends C\n and reads one reply, which is discarded; the method returns true whatever
            // the send or read did.
            lock (sync_pr_probe)
            {
                /// FW1.xxに古いPRプローブがエラーを覚えてしまって書き込みエラーになるのを防止
                sendMessage(CLEAR_ERROR);
                string ret;
                readMessage(out ret);
            }
            return true;
        }
        /// <summary>
        /// プローブのリモートコントロールをスタートさせる
        /// </summary>
        /// <returns></returns>
        private bool remoteControlOn()
        {
            // Sends PHOTO without a newline and returns only the send result; isConnected leaves
            // the check of the mode to its next call.
            return sendMessage(REMOTE_MODE_ON);
        }
        /// <summary>
        /// プローブのリモートコントロールモードの有無を返す。
        /// </summary>
        /// <returns>Yes/No</returns>
        private bool remoteControlCheck()
        {
            string response_ok = null;
            lock (sync_pr_probe)
            {
                // A null reply, from a failed read or after the port was disposed, counts as not
                // in remote mode.
                sendMessage("PHOTO\n");
                readMessage(out response_ok);
            }
            if (null != response_ok)
            {
                return return_code_ok(response_ok);
            }
            return false;
        }
        /// <summary>
        /// プローブのコマンドの成否を返す。
        /// </summary>
        /// <param name="recv_message">リーダからの応答文字列</param>
        /// <returns>Yes/No</returns>
        private static bool return_code_ok(string recv_message) 
        {
            // string.Compare matches the whole string, so a reply with extra characters around the
            // code fails.
            return ((0 == string.Compare(recv_message, RETURN_COMMAND_OK)) ||
                (0 == string.Compare(recv_message, RETURN_DATA_OK)));
        }
        /// <summary>
        /// 待ち時間を返却
        /// </summary>
        /// <returns>単位はミリ秒</returns>
        public int getWait()
        {
            // Always 2000 ms, unlike the 0 returned by the two Minolta probes.
            return waitmsec;
        }
        public bool calibrate()
        {
            // Does nothing and always succeeds; needCalinration is not changed.
            return true;
        }
        /// <summary>
        /// Returns NO_PROBE when the read fails, ILLEGAL_DATA when the reply is missing, rejected or
        /// all zeros, and OK with the averaged values on success. xyY is changed only on success.
        /// </summary>
        public int read(ref CIExyY xyY)
        {
            CIExyY[] arry_xyY = new CIExyY[average_number];

            //-----------------------------------------------------
            //計測
            //-----------------------------------------------------
            for (int i = 0; i < average_number; ++i)
            {
                /// 関数から取得するように変更したので
                /// 返ってこない時のためにncカラーを戻せるよう、インスタンス化
                arry_xyY[i] = new CIExyY();

                /// ここで受信X、Y、Zの3刺激値
                bool read_ok = false;
                string recv_message;
                lock (sync_pr_probe)
                {
                    /// 発行
                    sendMessage(GET_XYZ_DATA_COMMAND);
                    /// 受信
                    read_ok = readMessage(out recv_message);
                }
                // readMessage returns false on a timeout or other read error, which becomes
                // NO_PROBE. After an InvalidOperationException it returns true with a null
                // message, having already disposed the port; that case clears is_connect below and
                // becomes ILLEGAL_DATA.
                if (!read_ok)
                {
                    /// ここは後で停止命令を受けるようにUIスレッドとかなんとかいじらないといけないだろうな。
                    return ProbeStatus.NO_PROBE;
                }
                if (null == recv_message)
                {
                    is_connect = false;
                    return ProbeStatus.ILLEGAL_DATA;
                }
                // Splitting on both ',' and 'e' separates each mantissa from its exponent token.
                // Field 0 is the code, and X, Y and Z sit at fields 2/3, 4/5 and 6/7. A reply with
                // fewer than eight fields throws IndexOutOfRangeException here when the code is
                // RETURN_DATA_OK.
                string[] recv_split_messages = recv_message.Split(data_splits);
                if (RETURN_DATA_OK == recv_split_messages[EXPONENT_INDEX_CODE])
                {
                    float x = convert_exponent(recv_split_messages[COLOR_INDEX_X], recv_split_messages[EXPONENT_INDEX_X]);
                    float y = convert_exponent(recv_split_messages[COLOR_INDEX_Y], recv_split_messages[EXPONENT_INDEX_Y]);
                    float z = convert_exponent(recv_split_messages[COLOR_INDEX_Z], recv_split_messages[EXPONENT_INDEX_Z]);

                    arry_xyY[i] = arry_xyY[i].convertXYZToxyY(x, y, z);
                }
                else
                {
                    return ProbeStatus.ILLEGAL_DATA;
                }
                /// PRは電文でnc = 0でくるそうじゃないか。
                if ((0 == arry_xyY[i].x) && (0 == arry_xyY[i].y) && (0 == arry_xyY[i].Y))
                {
                    return ProbeStatus.ILLEGAL_DATA;
                }
            }
            //--------------------------------------
            //平均値を求める
            //--------------------------------------
            int s4x = 0;
            int s4y = 0;
            float sY = 0;
            for (int i = 0; i < average_number; ++i)
            {
                s4x += arry_xyY[i].x4;
                s4y += arry_xyY[i].y4;
                sY += arry_xyY[i].Y;
            }
            // Integer division drops fractions of x4 and y4; with average_number 0 it throws
            // DivideByZeroException.
            xyY.x4 = s4x / average_number;
            xyY.y4 = s4y / average_number;
            xyY.Y = sY / average_number;
            return ProbeStatus.OK;
        }
        /// <summary>
        /// リーダから取得した文字列から変換して戻す
        /// </summary>
        /// <param name="exponent_number">字列</param>
        /// <param name="exponent_power">指数</param>
        /// <returns></returns>
        private static float convert_exponent(string exponent_number, string exponent_power)
        {
            // Only the sign at index 0 and the single digit at index 2 of the exponent token are
            // used. Value 1.234 with token "+02" gives 123.4, and with "-02" gives 0.01234. Any
            // sign other than '+' divides.
            float value = float.Parse(exponent_number, CultureInfo.InvariantCulture);
            /// string型から1文字分切り抜いてint型に変換
            int power = int.Parse(exponent_power[EXPONENT_POWER_NUMBER].ToString());
            float converted_value = 0;

            if (PLUSE == exponent_power[EXPONENT_INDEX_CODE])
            {
                converted_value = value * (float)(Math.Pow(EXPONENT_NUMBER, power));
            }
            else
            {
                converted_value = value / (float)(Math.Pow(EXPONENT_NUMBER, power));
            }
            return converted_value;
        }
        public string getMessageString(string situation)
        {
            // Every situation yields an empty string for this probe.
            if (situation == Resources.GET_MESSAGE_CALIBRATE)
            {
                return "";
            }
            else
            {
                return "";
            }

        }
        public bool isButtonPushed()
        {
            // This probe has no button state to report, so the result is always false.
            return false;
        }
        /// <summary>
        /// 接続されているPRプローブのポート名を持ってくる。
        /// </summary>
        /// <returns>成否</returns>
        public bool isConnected()
        {
            // Runs a three-state cycle. With no link and the port closed, it scans WMI, opens the
            // port found and sends PHOTO, but returns false. With no link and the port open, the
            // next call confirms remote mode, sets is_connect and the 20 s timeout, and logs the
            // model name. Once linked, each call only rescans WMI and force-closes the port if it
            // has gone, which restarts the cycle.
            bool is_connected = false;
            string port_name;
            if (!is_connect && serialPort.IsOpen)
            {
                is_connected = remoteControlCheck();
                if (is_connected)
                {
                    is_connect = true;
                    serialPort.ReadTimeout = TIME_OUT_READ_DATA; // 20s 
                    string model_name = getProbeType();
                    if( null != model_name )
                    {
                        Console.WriteLine("Get Modle Name:" + model_name);
                    }
                }
            }
            else if (!is_connect && !serialPort.IsOpen)
            {
                /// 一度でも処理をしていたらポートを開かない
                /// この瞬間だけでいい
                serialPort.ReadTimeout = TIME_OUT_SEARCH; // 500ms 
                // If no matching port is found, nothing is opened and the call returns false.
                if (is_probe_connected(out port_name))
                {
                    make_safe_serial_port(port_name);
                    remoteControlOn();
                }
            }
            else
            {
                /// 一度接続が合った時はポートを見る。
                /// リモートコントロールを確認しているのでここもはずそう。
                if (is_probe_connected(out port_name))
                {
                    return is_connect;
                }
                else
                {
                    // Closing the port clears is_connect and is_open, so the next call opens the
                    // port again.
                    ForceClose();
                }
            }
            return is_connect;
        }
        /// <summary>
        /// プローブを指定できるように改良
        /// 指定したプローブがアクティブでないかどうか
        /// シリアルポートを開こうとしない理由はポート名が動的に変わる対策
        /// </summary>
        /// <returns></returns>
        private bool is_probe_connected(out string com_name)
        {
            // Returns the DeviceID of the first port whose Caption splits on spaces into exactly
            // three words, the first two equal to PR_6XX_FIRST and PR_6XX_SECOND; no serial I/O is
            // done. A caption of two or four words never matches.
            com_name = null;

            using (ManagementClass pro_sets = new ManagementClass("Win32_SerialPort"))
            //　そのクラスのインスタンスを取得する。
            using (ManagementObjectCollection properties = pro_sets.GetInstances())
            using (ManagementObjectCollection.ManagementObjectEnumerator property_enumeratoer = properties.GetEnumerator())
            {
                while (property_enumeratoer.MoveNext())
                {
                    ManagementObject property_set = (ManagementObject)property_enumeratoer.Current;
                    String captionStr = property_set.GetPropertyValue("Caption").ToString();

                    string[] splited = captionStr.Split(' ');
                    /// "PR6xx Instrument"
                    if (3 == splited.Length)
                    {
                        if ((PR_6XX_FIRST == splited[0]) && (PR_6XX_SECOND == splited[1]))
                        {
                            com_name = property_set.GetPropertyValue("DeviceID").ToString();
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// プローブを指定できるように改良
        /// 指定したプローブがアクティブでないかどうか
        /// シリアルポートを開こうとしない理由はポート名が動的に変わる対策
        /// </summary>
        /// <returns></returns>
        private bool is_probe_connected()
        {
            /// 受信文字列
            string recv_message;
            // Sends I\n and treats any successful read as a live probe, without looking at the
            // reply text.
            bool read_ok = false;
            lock (sync_pr_probe)
            {
                sendMessage(GET_STATUS);
                read_ok = readMessage(out recv_message);
            }
            if (read_ok)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool needCalinration
        {
            set { need_calibration = value; }
            // Returns the stored flag, which stays false unless a caller sets it.
            get { return need_calibration; } 
        }

        /// <summary>
        /// バイト配列を送信
        /// </summary>
        /// <param name="message">送付する文字列</param>
        /// <returns>成果</returns>
        private bool sendMessage(string message)
        {
            try
            {
                // Writes one character per Write call. A write error force-closes the port and
                // reports false; most callers ignore that result.
                char[] _protocol = message.ToCharArray();
                for (int i = 0; i < message.Length; i++)
                    serialPort.Write(_protocol, i, 1);
            }
            catch (Exception e)
            {
                Console.WriteLine("sendMessage:{0}", e.Message);
                ForceClose();
                return false;
            }
            return true;
        }
        private string remove_CR(string message)
        {
            // Removes every Environment.NewLine sequence; a null message gives null.
            if (null != message)
                return message.Replace(Environment.NewLine, "");
            return null;
        }
        /// <summary>
        /// バイト配列を受信する
        /// </summary>
        /// <param name="message">戻り値の文字列</param>
        /// <returns>成果</returns>
        private bool readMessage(out string message)
        {
            /// ここは初期化しないと前の値を使って失敗となるので
            message = null;
            // Without an open port it returns false at once. ReadTo waits up to ReadTimeout for
            // the newline and returns the text before it. An InvalidOperationException, thrown
            // when the port is not open, clears is_open, disposes the port and still returns true
            // with message null, which callers check separately. Any other error, such as a
            // TimeoutException, returns false.
            if (!is_open)
            {
                return false;
            }
            try
            {
                message = serialPort.ReadTo(Environment.NewLine);
            }
            catch (InvalidOperationException e)
            {
                Console.WriteLine("readMessage::{0}", e.Message);
                is_open = false;
                serialPort.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("readMessage::{0}", e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// 受信バッファに残っている文字列を読み捨てる
        /// </summary>
        private void flush()
        {
            try
            {
                // Discards whatever is waiting in the receive buffer; errors are only logged.
                serialPort.ReadExisting();
            }
            catch (Exception e)
            {
                Console.WriteLine("flush:{0}", e.Message);
            }
        }
        /// <summary>
        /// ProbeType 
        /// <para>PR650は"D011,Ca-PR650"、IF ROMは"D011,PR655_PS"</para>
        /// </summary>
        /// <returns>"Ca-PR650" / "PR655_PS"</returns>
        public string getProbeType()
        {
            string recv_message;
            bool read_ok;
            lock (sync_pr_probe)
            {
                // Sends D111\n. A failed read gives null, and a null reply also clears is_connect.
                sendMessage(GET_INSTRUMENT_MODEL);
                read_ok = readMessage(out recv_message);
            }
            if (!read_ok)
            {
                return null;
            }
            if (null == recv_message)
            {
                is_connect = false;
                return null;
            }
            string[] splited = recv_message.Split(',');
            // The reply must split on ',' into exactly two parts; the second part is returned as
            // the model name.
            if (2 != splited.Length)
            {
                return null;
            }
            else
            {
                return splited[1];
            }
        }
    }
}
