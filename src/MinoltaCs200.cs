/*
 * Drives a colour meter over USB through the native Kmsecs200.dll and exposes it to the program as
 * an IProbe. MinoltaCs200Wrapper sends each text command ending in CR LF with write64_usb, then
 * reads the reply into a 250-character buffer with read64_usb, holding a per-instance Monitor lock
 * around each native call. MinoltaCs200 builds on it. isConnected opens the pipe and runs init,
 * which turns on remote mode and then sets speed 6. calibrate sends a zero calibration. read
 * triggers a measurement, waits the reported time, fetches Lv and chromaticity and averages the
 * samples. Connection state is kept only in MinoltaCs200.is_connect; the wrapper holds none.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Globalization;
using SysaRia.Properties;

namespace SysaRia
{
    /// <summary>
    /// Holds only the probe index passed to every native call and a lock object, so opening,
    /// closing and counting probes are left to the caller. Each command method returns false as
    /// soon as a native write or read gives a negative value.
    /// </summary>
    public class MinoltaCs200Wrapper
    {
        /// <summary>
        /// Return codes of the native calls. Values repeat across the two groups: -2 is both
        /// NoDevice and PipeOpenError, and -3 is SendFifoOpenError, SendError and RecvError. The
        /// wrapper itself only compares with NoError or tests for a negative value.
        /// </summary>
        public class ConstDataCode
        {
            public const int NoError = 0;
            /// <summary>
            /// インデックス指定が不正
            /// </summary>
            public const int WrongIndex = -1;
            /// <summary>
            /// デバイスが存在しない 【End：デバイスチェック用 接続プローブ数が 0】
            /// </summary>
            public const int NoDevice = -2;
            /// <summary>
            /// 送信用FIFO Open エラー
            /// </summary>
            public const int SendFifoOpenError = -3;
            /// <summary>
            /// 受信用FIFO Open エラー
            /// </summary>
            public const int RecvFifoOpenError = -4;
            /// <summary>
            /// 送信用DMA Open エラー
            /// </summary>
            public const int SendDmaOpenError = -5;
            /// <summary>
            /// 受信用DMA Open エラー
            /// </summary>
            public const int RecvDmaOpenError = -6;

            /// <summary>
            /// パイプ オープン エラー【Int】
            /// </summary>
            public const int PipeOpenError = -2;
            /// <summary>
            /// 送信エラー【Write】
            /// </summary>
            public const int SendError = -3;
            /// <summary>
            /// 受信エラー【Read】
            /// </summary>
            public const int RecvError = -3;
        }

        /// <summary>
        /// 【Windows用】
        /// ＤＬＬのエクスポート先
        /// パイプを開く[int_usb]
        /// パイプを閉じる[end_usb]
        /// 送信する[write64_usb]
        /// 受信する[read64_usb]
        /// 接続しているＵＳＢプローブ数を得る[get_num]
        /// </summary>
        internal static class NativeCS200Methods
        {
            /// <summary>
            /// Opens the pipe for this index. pipeOpen treats a return of 0 as open and any other
            /// value as failure.
            /// </summary>
            [DllImport("Kmsecs200.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int int_usb(int index);

            /// <summary>
            /// Counterpart of int_usb; closePipe treats only 0 as success.
            /// </summary>
            [DllImport("Kmsecs200.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int end_usb(int index);

            /// <summary>
            /// Sends the first WriteLen characters of Cmd, marshalled as ANSI bytes. Each caller in
            /// this class takes a negative return as failure.
            /// </summary>
            [DllImport("Kmsecs200.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int write64_usb(int Index, char[] Cmd, int Timeout, int WriteLen);

            /// <summary>
            /// Fills Dat with up to ReadLen characters; callers pass 250, which matches the
            /// capacity of the StringBuilder they allocate.
            /// </summary>
            [DllImport("Kmsecs200.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int read64_usb(int Index, StringBuilder Dat, int Timeout, int ReadLen);

            /// <summary>
            /// Returns the number of connected probes; MinoltaCs200.isConnected treats a value
            /// above zero as a live link.
            /// </summary>
            [DllImport("Kmsecs200.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
            public static extern int get_num();
        }

        /// <summary>
        /// Probe index passed to each native call; it is set in the constructor and not changed
        /// afterwards.
        /// </summary>
        private int index_num;
        /// <summary>
        /// Lock for the native calls of this instance only, so two wrappers built for the same
        /// index do not block each other.
        /// </summary>
        private object sysnc_access_cs200;

        /// <summary>
        /// CS200Wrapper
        /// </summary>
        /// <param name="index">PC-CA910等の前面USB番号を指定する</param>
        public MinoltaCs200Wrapper(int index)
        {
            // The constructor does not touch the device; nothing is opened until pipeOpen is
            // called.
            sysnc_access_cs200 = new Object();
            index_num = index;
        }

        /// <summary>
        /// 【Windows用】
        /// プローブとのパイプオープン(datコマンド実行前に行うこと)
        /// </summary>
        /// <returns>成否【0：成功 -1 ：不正なインデックス指定 -2 ：対象インデックスにデバイスなし -3～ -6 ：送受のFIFO-DMAオープン失敗、未接続】</returns>
        public Boolean pipeOpen()
        {
            //-----------------------------------------------------
            // 排他ロック【内部】
            //-----------------------------------------------------
            Monitor.Enter(sysnc_access_cs200);
            int ret;
            // Only the native call sits inside the lock, and Monitor.Exit in finally releases it
            // even if the call throws, for example when the DLL cannot be loaded.
            try
            {
                /// ＤＬＬのエクスポート先を実施
                 ret = NativeCS200Methods.int_usb(index_num);
            }
            finally
            {
                //-----------------------------------------------------
                // 排他ロック
                //-----------------------------------------------------
                Monitor.Exit(sysnc_access_cs200);
            }

            // Only NoError (0) counts as open, so every negative code listed in ConstDataCode
            // gives false.
            if (ConstDataCode.NoError == ret)
            {
                /// 正常
                return true;
            }
            else
            {
                /// 異常
                return false;
            }
        }

        /// <summary>
        ///  ゼロキャリブレーション
        /// </summary>
        /// <returns>成否</returns>
        public Boolean zeroCalibration()
        {
            //--------------------------------------------------------
            //ローカル変数
            //--------------------------------------------------------
            //戻り値
            int ret;
            //受信用バッファ
            StringBuilder Recv_Dat = new StringBuilder(250);
            //送信コマンド
            char[] Send_Command = "ZRC\r\n".ToCharArray();

            //-----------------------------------------------------
            // 排他ロック【内部】cs200アクセス
            //-----------------------------------------------------
            Monitor.Enter(sysnc_access_cs200);
            try
            {
                // Writes exactly 5 characters, the full length of "ZRC\r\n"; the timeout argument
                // 1 goes to the DLL unchanged.
                ret = NativeCS200Methods.write64_usb(index_num, Send_Command, 1, 5);
            }
            finally
            {
                //-----------------------------------------------------
                // 解放
                //-----------------------------------------------------
                Monitor.Exit(sysnc_access_cs200);
            }
            // A negative write result returns false before any read, so no reply is read after a
            // failed send.
            if (0 > ret)
            {
                //送信関数エラー
                return false;
            }
            else
            {
                //-----------------------------------------------------
                // 排他ロック【内部】cs200アクセス
                //-----------------------------------------------------
                Monitor.Enter(sysnc_access_cs200);
                // The lock is released after the write and taken again for the read, so calls from
                // other threads on this instance can run between the two.
                try
                {
                    ret = NativeCS200Methods.read64_usb(index_num, Recv_Dat, 1, 250);
                }
                finally
                {
                    //-----------------------------------------------------
                    // 解放
                    //-----------------------------------------------------
                    Monitor.Exit(sysnc_access_cs200);
                }
                // The reply text is never examined, so a reply that reports an error still counts
                // as success; only a negative read result gives false.
                if (0 > ret)
                {
                    //送信関数エラー
                    return false;
                }
            }
            //正常
            return true;
        }

        /// <summary>
        ///  測定スピード設定
        /// </summary>
        /// <param name="speed">int｛speed┐ 1 ～ 9 測定スピードを表します。測定スピードは以下の通りです。
        /// 1 ： 15秒 2 ： 10秒 【CA-210】 3 ： 5秒 【CA-210】 4 ： 2秒
        /// 5 ： 1秒 6 ： 0.5秒 7 ： 0.25秒【CA-210】 8 ： 約0.2秒【CA-210】
        /// 9 ： 約0.067秒 【CA-210】 })</param>
        /// <returns>成否</returns>
        public Boolean setMesasureSpeed(int speed)
        {
            //-------------------------------------------------------
            //ローカル変数
            //-------------------------------------------------------
            int ret;
            // Each command allocates its own 250-character reply buffer, matching the ReadLen
            // given to read64_usb.
            StringBuilder Recv_Dat = new StringBuilder(250);

            //-------------------------------------------------------
            //送信コマンドを作る
            //-------------------------------------------------------
            string cs200Command = "SPS," + speed.ToString() + "\r\n";
            // The length sent comes from the built string, so it follows the number of digits:
            // speed 6 gives "SPS,6\r\n", 7 characters, while speed 10 would give 8. The value of
            // speed is not range-checked here.
            char[] Send_Command = cs200Command.ToCharArray();

            //-----------------------------------------------------
            // 排他ロック【内部】cs200アクセス
            //-----------------------------------------------------
            Monitor.Enter(sysnc_access_cs200);
            try
            {
                ret = NativeCS200Methods.write64_usb(index_num, Send_Command, 1, Send_Command.Length);
            }
            finally
            {
                //-----------------------------------------------------
                // 解放
                //-----------------------------------------------------
                Monitor.Exit(sysnc_access_cs200);
            }
            if (0 > ret)
            {
                //送信関数エラー
                return false;
            }
            else
            {
                //-----------------------------------------------------
                // 排他ロック【内部】cs200アクセス
                //-----------------------------------------------------
                Monitor.Enter(sysnc_access_cs200);
                try
                {
                    // As in the other commands, the reply is read and discarded; only a negative
                    // read result counts as failure.
                    ret = NativeCS200Methods.read64_usb(index_num, Recv_Dat, 1, 250);
                }
                finally
                {
                    //-----------------------------------------------------
                    // 解放
                    //-----------------------------------------------------
                    Monitor.Exit(sysnc_access_cs200);
                }
                if (0 > ret)
                {
                    //送信関数エラー
                    return false;
                }
            }
            //正常
            return true;
        }

        /// <summary>
        /// リモートモードの設定
        /// </summary>
        /// <returns>成否</returns>
        public Boolean remoteOn()
        {
            //-------------------------------------------------------
            //ローカル変数
            //-------------------------------------------------------
            int ret;
            StringBuilder Recv_Dat = new StringBuilder(250);

            //-------------------------------------------------------
            //送信コマンドを作る(リモートコントロールの有効化)
            //-------------------------------------------------------
            string cs200Command = "RMT,1\r\n";
            char[] Send_Command = cs200Command.ToCharArray();

            //-----------------------------------------------------
            // 排他ロック【内部】cs200アクセス
            //-----------------------------------------------------
            Monitor.Enter(sysnc_access_cs200);
            try
            {
                // 7 is the length of "RMT,1\r\n", so the whole command is sent.
                ret = NativeCS200Methods.write64_usb(index_num, Send_Command, 1, 7);
            }
            finally
            {
                //-----------------------------------------------------
                // 解放
                //-----------------------------------------------------
                Monitor.Exit(sysnc_access_cs200);
            }
            if (0 > ret)
            {
                //送信関数エラー
                return false;
            }
            else
            {
                //-----------------------------------------------------
                // 排他ロック【内部】cs200アクセス
                //-----------------------------------------------------
                Monitor.Enter(sysnc_access_cs200);
                try
                {
                    ret = NativeCS200Methods.read64_usb(index_num, Recv_Dat, 1, 250);
                }
                finally
                {
                    //-----------------------------------------------------
                    // 解放
                    //-----------------------------------------------------
                    Monitor.Exit(sysnc_access_cs200);
                }
                // Both native results must be non-negative for true. init stops before sending the
                // speed command when this method returns false.
                if (0 > ret)
                {
                    //送信関数エラー
                    return false;
                }
            }
            //正常
            return true;
        }

        /// <summary>
        /// データ測定トリガを実行
        /// </summary>
        /// <returns>成否</returns>
        public Boolean measureTrigger()
        {
            //-------------------------------------------------------
            //ローカル変数
            //-------------------------------------------------------
            int ret;
            StringBuilder Recv_Dat = new StringBuilder(250);

            //-------------------------------------------------------
            //送信コマンドを作る
            //-------------------------------------------------------
            string cs200Command = "MES,1\r\n";
            char[] Send_Command = cs200Command.ToCharArray();

            //-----------------------------------------------------
            // 排他ロック【内部】cs200アクセス
            //-----------------------------------------------------
            Monitor.Enter(sysnc_access_cs200);
            try
            {
                // 7 is the length of "MES,1\r\n".
                ret = NativeCS200Methods.write64_usb(index_num, Send_Command, 1, 7);
            }
            finally
            {
                //-----------------------------------------------------
                // 解放
                //-----------------------------------------------------
                Monitor.Exit(sysnc_access_cs200);
            }
            if (0 > ret)
            {
                //送信関数エラー
                return false;
            }
            else
            {
                //-----------------------------------------------------
                // 排他ロック【内部】cs200アクセス
                //-----------------------------------------------------
                Monitor.Enter(sysnc_access_cs200);
                try
                {
                    ret = NativeCS200Methods.read64_usb(index_num, Recv_Dat, 1, 250);
                }
                finally
                {
                    //-----------------------------------------------------
                    // 解放
                    //-----------------------------------------------------
                    Monitor.Exit(sysnc_access_cs200);
                }
                if (0 > ret)
                {
                    //送信関数エラー
                    return false;
                }
                else
                {
                    // Unlike the other commands, this reply is parsed. It must start with "OK",
                    // and the two characters at positions 6 and 7 are read as a whole number of
                    // seconds. Substring needs at least 2 characters, and at least 8 after an OK,
                    // or it throws ArgumentOutOfRangeException instead of returning false.
                    string Ss = Recv_Dat.ToString();

                    //OKじゃない場合はエラーで終了
                    if (Ss.Substring(0, 2) == "OK")
                    {
                        int measure_time;
                        // If those two characters do not parse as an integer, the method returns
                        // false without waiting.
                        if( !int.TryParse(Ss.Substring(6, 2), out measure_time))
                        {
                            return false;
                        }
                        // Waits the reported seconds minus 500 ms, so a reported 3 gives 2500 ms.
                        // measureData, which read calls next, then retries every 300 ms while the
                        // reply starts with ER.
                        Thread.Sleep(measure_time * 1000 - 500);
                    }
                    else
                    {
                        // Any reply not starting with OK returns false at once.
                        return false;
                    }
                }
            }
            //正常
            return true;
        }
        /// <summary>
        /// Sends MDR with the given read mode and returns Lv and chromaticity from the reply. On a
        /// failed write or read it waits one second and returns the object still holding its zero
        /// values, which MinoltaCs200.read rejects as invalid data.
        /// </summary>
        public CIExyY measureData(string read_mode)
        {
            //-------------------------------------------------------
            //ローカル変数
            //-------------------------------------------------------
            int ret;
            StringBuilder Recv_Dat = new StringBuilder(250);

            //-------------------------------------------------------
            //送信コマンドを作る
            //-------------------------------------------------------
            string cs200Command = "MDR," + read_mode + "\r\n";
            char[] Send_Command = cs200Command.ToCharArray();
            // The zeroed Y, x4 and y4 act as the failure marker that MinoltaCs200.read checks for.
            CIExyY xyY = new CIExyY();
            xyY.Y = 0.0f;
            xyY.y4 = 0;
            xyY.x4 = 0;
            // Loops until a reply not starting with ER arrives or a write or read fails; there is
            // no limit on the number of attempts.
            while (true)
            {
                //-----------------------------------------------------
                // 排他ロック【内部】cs200アクセス
                //-----------------------------------------------------
                Monitor.Enter(sysnc_access_cs200);
                try
                {
                    // A fixed 7 equals the command length only when read_mode is one character
                    // long, as each Read…Mode constant in MinoltaCs200 is.
                    ret = NativeCS200Methods.write64_usb(index_num, Send_Command, 1, 7);
                }
                finally
                {
                    //-----------------------------------------------------
                    // 解放
                    //-----------------------------------------------------
                    Monitor.Exit(sysnc_access_cs200);
                }
                if (0 > ret)
                {
                    //送信関数エラー
                    Thread.Sleep(1000);
                    // The one-second wait comes before the zero result is returned, so read
                    // reports the failure a second later.
                    return xyY;
                }
                //-----------------------------------------------------
                // 排他ロック【内部】cs200アクセス
                //-----------------------------------------------------
                Monitor.Enter(sysnc_access_cs200);
                try
                {
                    ret = NativeCS200Methods.read64_usb(index_num, Recv_Dat, 1, 250);
                }
                finally
                {
                    //-----------------------------------------------------
                    // 解放
                    //-----------------------------------------------------
                    Monitor.Exit(sysnc_access_cs200);
                }
                if (0 > ret)
                {
                    //送信関数エラー
                    Thread.Sleep(1000);
                    return xyY;
                }
                // Fields are counted from zero in the comma-split reply: field 9 is Lv, and fields
                // 10 and 11 are the chromaticity x and y. They are parsed with the invariant
                // culture, so a dot is the decimal mark whatever the PC locale. A reply shorter
                // than 2 characters, with fewer than 12 fields or with an unparsable number throws
                // here instead of returning the zero result.
                string Ss = Recv_Dat.ToString();

                //エラーの場合は待ってから再試行する
                if (String.Compare(Ss.Substring(0, 2), "ER") == 0)
                {
                    // After an error reply it waits 300 ms and resends the whole MDR command,
                    // reusing the same reply buffer.
                    Thread.Sleep(300);
                    continue;
                }
                else
                {
                    //--- 各データの切り出し ---
                    String[] Rary = Ss.Split(',');
                    //輝度	9
                    float Lv = float.Parse(Rary[9], CultureInfo.InvariantCulture);
                    //色度X	10
                    float cx = float.Parse(Rary[10], CultureInfo.InvariantCulture);
                    //色度Y	11
                    float cy = float.Parse(Rary[11], CultureInfo.InvariantCulture);
                    // Setting x and y sets x4 and y4 too, which read averages.
                    xyY.Y = Lv;
                    xyY.x = cx;
                    xyY.y = cy;
                    break;
                }
            }
            // Reached only through the break after a successful parse.
            return xyY;
        }
        /// <summary>
        /// 【Windows用】
        /// プローブとのパイプ解放
        /// </summary>
        /// <returns>成否true/false</returns>
        public Boolean closePipe()
        {
            //-------------------------------------------------------
            //ローカル変数
            //-------------------------------------------------------
            int ret;
            //-----------------------------------------------------
            // 排他ロック【内部】cs200アクセス
            //-----------------------------------------------------
            Monitor.Enter(sysnc_access_cs200);
            try
            {
                ret = NativeCS200Methods.end_usb(index_num);
            }
            finally
            {
                //-----------------------------------------------------
                // 解放
                //-----------------------------------------------------
                Monitor.Exit(sysnc_access_cs200);
            }
            // Only NoError counts as closed; any other code gives false.
            if (ConstDataCode.NoError == ret)
            {
                //正常
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 【Windows用】
        /// 接続しているプローブ数を取得する
        /// </summary>
        /// <returns>接続数</returns>
        public int canControlProbNum()
        {
            //-------------------------------------------------------
            //ローカル変数
            //-------------------------------------------------------
            int num = 0;

            //-----------------------------------------------------
            // 排他ロック【内部】cs200アクセス
            //-----------------------------------------------------
            Monitor.Enter(sysnc_access_cs200);
            try
            {
                // Returns the raw count from get_num, so a negative native value passes through
                // unchanged.
                num = NativeCS200Methods.get_num();
            }
            finally
            {
                //-----------------------------------------------------
                // 解放
                //-----------------------------------------------------
                Monitor.Exit(sysnc_access_cs200);
            }

            return num;
        }
    }

    /// <summary>
    /// CS-200ドライバーWrapperクラス
    /// </summary>
    public class MinoltaCs200 : IProbe
    {
        /// <summary>
        /// getWait always returns this 0.
        /// </summary>
        private const int waitmsec = 0;

        /// <summary>
        /// Read modes for measureData. Each is one character long, which the fixed 7-character
        /// write in measureData relies on; read uses only ReadLvxyMode.
        /// </summary>
        public const string ReadLvxyMode = "0";
        public const string ReadLvuvMode = "1";
        public const string ReadLvTDuvMode = "2";
        public const string ReadXYZMode = "3";
        public const string ReadMainPhaseMode = "4";
        //------------------------------------
        //補正値
        //------------------------------------
        private int offset_x3;
        private int offset_y3;
        private int offset_Y;
        //------------------------------------
        //平均回数
        //------------------------------------
        private int average_number;
        //------------------------------------
        //本体
        //------------------------------------
        private MinoltaCs200Wrapper cs200;
        //------------------------------------
        //接続確認用、
        //------------------------------------
        private bool is_connect;
        //------------------------------------
        //キャリブレーション済みか
        //------------------------------------
        private bool need_calibration;

        /// <summary>
        /// value becomes average_number, the number of samples read averages; it is not checked
        /// here. The wrapper is always created for probe index 0.
        /// </summary>
        public MinoltaCs200(int value)
        {
            cs200 = new MinoltaCs200Wrapper(0);
            is_connect = false;
            // need_calibration only receives values; the needCalinration getter never reads it.
            need_calibration = false; 
            average_number = value;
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
        /// <summary>
        /// Clearing is_connect first makes the next isConnected call try pipeOpen again, whatever
        /// closePipe returns.
        /// </summary>
        public void Close()
        {
            is_connect = false;
            cs200.closePipe();
        }
        /// <summary>
        /// Reports false when remoteOn or setMesasureSpeed fails. Speed 6 corresponds to the 0.5 s
        /// setting.
        /// </summary>
        public bool init()
        {
            if (!cs200.remoteOn())
            {
                return false;
            }
            // Speed 6 is sent only after remote mode has been accepted.
            return cs200.setMesasureSpeed(6);
        }

        public int getWait()
        {
            /// CS200は輝度変換が必要
            /// あくまでもプローブでの輝度計算スピードから足りない分のwaitをとる
            /// ここでは0を戻す。
            return waitmsec;
        }
        /// <summary>
        /// Returns the zeroCalibration result unchanged; no state changes here, and needCalinration
        /// keeps reporting false either way.
        /// </summary>
        public bool calibrate()
        {
            if (!cs200.zeroCalibration())
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Triggers and reads average_number samples and averages them with integer division for x4
        /// and y4. A failed trigger, or the zeroed result of a failed data read, ends the read with
        /// ILLEGAL_DATA and leaves xyY unchanged.
        /// </summary>
        public int read(ref CIExyY xyY)
        {
            // One slot per sample. With average_number 0 both loops do nothing and the integer
            // divisions below throw DivideByZeroException.
            CIExyY[] arry_xyY = new CIExyY[average_number];

            //-----------------------------------------------------
            //計測
            //-----------------------------------------------------
            for (int i = 0; i < average_number; ++i)
            {
                arry_xyY[i] = new CIExyY();

                /// CS200にUSBからのコマンドで測定を取得する
                if (!cs200.measureTrigger())
                {
                    return ProbeStatus.ILLEGAL_DATA;
                }
                arry_xyY[i] = cs200.measureData(ReadLvxyMode);
                // The all-zero test matches the values measureData leaves after a failed write or
                // read, so a real reading with x4, y4 and Y all zero is rejected as well.
                if (0 == arry_xyY[i].x4 && 0 == arry_xyY[i].y4 && 0 == arry_xyY[i].Y)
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
                // measureData sets x and y, from which CIExyY derives x4 and y4.
                s4x += arry_xyY[i].x4;
                s4y += arry_xyY[i].y4;
                sY += arry_xyY[i].Y;
            }

            // Integer division truncates: x4 values 3127 and 3128 sum to 6255, which gives 3127
            // over two samples.
            xyY.x4 = s4x / average_number;
            xyY.y4 = s4y / average_number;
            // Y stays a float average, so it is not truncated.
            xyY.Y = sY / average_number;
            return ProbeStatus.OK;
        }
        /// <summary>
        /// Every situation yields an empty string for this probe.
        /// </summary>
        public string getMessageString(string situation)
        {
 
            if (situation == Resources.GET_MESSAGE_CALIBRATE)
            {
                return "";
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// This probe has no button state to report, so the result is always false.
        /// </summary>
        public bool isButtonPushed()
        {
            return false;
        } 
        /// <summary>
        /// Works in two steps on is_connect. When not connected it opens the pipe, waits 200 ms and
        /// runs init, but that call still returns false; the next call goes to the connected
        /// branch. When connected it returns true while get_num reports at least one probe, and
        /// otherwise closes the pipe and returns false. A failed open also calls closePipe before
        /// returning false.
        /// </summary>
        public bool isConnected()
        {
            if (!is_connect)
            {
                if (cs200.pipeOpen())
                {
                    is_connect = true;
                    Thread.Sleep(200);
                    // The result of init is not checked. is_connect is already true, so later
                    // calls take the connected branch and do not send remote mode or speed again.
                    init();
                    Console.WriteLine("Connect Cs200");
                }
                else
                {
                    cs200.closePipe();
                    int num = cs200.canControlProbNum();
                    Console.WriteLine("Not Connect Cs200");
                }
            }
            else
            {
                // Connected calls check only the probe count and send no command to the probe.
                int num = cs200.canControlProbNum();
                /// USB接続がある限りTrueを戻す
                if (num > 0)
                {
                    return true;
                }
                /// 途中でUSBケーブルが抜けたら切断扱いにする
                else
                {
                    Close();
                    is_connect = false;
                }
            }
            /// Unplug and plug again USB cable.
            return false;
        }

        public string getProbeType()
        {
            // Always null for this probe.
            return null;      
        }

        /// <summary>
        /// The setter stores the value, but the getter always returns false, so callers never see
        /// this probe as needing calibration.
        /// </summary>
        public bool needCalinration
        {
            set { need_calibration = value; }
            get { return false; } 
        }
    }
}
