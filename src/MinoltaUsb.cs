/*
 * Wraps a CA-series colour analyser reached through the CA200SRVR COM library as an IProbe.
 * isConnected runs AutoConnect on a worker thread and polls it once a second, giving up after
 * about seven seconds. On success, init picks the single CA, its probe and memory and sets sync
 * mode, averaging, digits, analog range and remote mode. read calls Measure under a lock for each
 * sample, turns Lv, sx and sy plus the stored offsets into Y, x4 and y4, and averages them. Close
 * drops every COM reference and forces a garbage collection, and the next isConnected builds a new
 * Ca200 object.
 */
using System;
using System.Threading;
using SysaRia.Properties;  

/// Please Add Reference CA200SRVR 1.0 Type Library
/// 発色面での測定を想定(ターゲットで測ることは無い)なので平均回数も増やす必要ないだろう
namespace SysaRia
{
    public class MinoltaUsb : IProbe
    {
        private const int waitmsec = 0;
        //--------------------------------------------------
        // COM Object
        //--------------------------------------------------
        private CA200SRVRLib.Ca200 cas200_obj = null;
        /// <summary>
        /// connect_ca_obj, connect_probe_obj and memory_obj are filled only by init; before init
        /// and after Close they are null.
        /// </summary>
        private CA200SRVRLib.Ca connect_ca_obj = null;
        private CA200SRVRLib.Probe connect_probe_obj = null;
        private CA200SRVRLib.Memory memory_obj = null;
        /// 複数非同期が未テストのため、mutexのためのオブジェクトのためにもう一つ余分なロックを入れる。
        private object sysnc_probe_access = null;

        private int offset_x3;
        private int offset_y3;
        private int offset_Y;
        /// <summary>
        /// 接続しているかどうか
        /// </summary>
        private bool is_connect;
        /// <summary>
        /// キャリブレーション済みか
        /// </summary>
        private bool need_calibration;
        /// <summary>
        /// データの複数回取得回数
        /// </summary>
        private int average_number;
        public MinoltaUsb(int value)
        {
            // The COM server object is created at once, but no connection is made until
            // isConnected.
            cas200_obj = new CA200SRVRLib.Ca200Class();
            sysnc_probe_access = new Object();
            average_number = value;
            // Starts true, unlike the other two probes; calibrate does not change it.
            need_calibration = true;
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
            // After this cas200_obj is null, and isConnected creates a new one before the next
            // connect.
            is_connect = false;
            cas200_obj = null;
            connect_ca_obj = null;
            connect_probe_obj = null;
            memory_obj = null;
            /// CLOSEしているのにガベージコレクションの件数を増やさないと
            /// その後通信を再開してもProbe番号が-1のまま処理されている。
            GC.Collect();

        }
        /// <summary>
        /// isConnected calls this only after AutoConnect has succeeded. The reads of SingleCa,
        /// SingleProbe and Memory sit outside the try, so a COM error there reaches the caller as
        /// an exception instead of a false result.
        /// </summary>
        public bool init()
        {
            /// USB3.0越のSingle Probeを得るため、実行する前にSingle, Multiは確認しておいて、接続してから
            connect_ca_obj = cas200_obj.SingleCa;
            connect_probe_obj = connect_ca_obj.SingleProbe;
            memory_obj = connect_ca_obj.Memory;
            try
            {
                /// 発色面のためにProveを下に向けて測定する時はmode2にして起いた方が良い
                connect_ca_obj.SyncMode = 3.0f;
                connect_ca_obj.AveragingMode = 2;
                connect_ca_obj.DisplayDigits = 1;
                /// アナログ出力電圧範囲を2.5Vに設定
                connect_ca_obj.SetAnalogRange(2.5f, 2.5f);
                // Setting RemoteMode to 0 and then to 1 forces the meter through a fresh change
                // into remote mode.
                /// OFF
                connect_ca_obj.RemoteMode = 0;
                /// ON リモートコントロールでCA210のLCD表示部にremoteってでるねー
                connect_ca_obj.RemoteMode = 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        public int getWait()
        {
            return waitmsec;
        }
        public bool calibrate()
        {
            try
            {
                connect_ca_obj.CalZero();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Each Measure call runs under the access lock; the probe values are read after it.
        /// Returns ILLEGAL_DATA on the first COM error and leaves xyY unchanged in that case.
        /// </summary>
        public int read(ref CIExyY xyY)
        {
            CIExyY[] arry_xyY = new CIExyY[average_number];

            //-----------------------------------------------------
            //計測
            //-----------------------------------------------------
            for (int i = 0; i < average_number; ++i)
            {
                arry_xyY[i] = new CIExyY();

                lock (sysnc_probe_access)
                {
                    try
                    {
                        // Measure runs inside the lock, but the probe values below are read after
                        // the lock is released.
                        connect_ca_obj.Measure(0);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        return ProbeStatus.ILLEGAL_DATA;
                    }
                }
                try
                {
                    // offset_Y is added to Lv as is. offset_x3 and offset_y3 are multiplied by 10
                    // to reach the scale of x4 and y4, and adding 0.5 before the cast rounds
                    // positive values to the nearest: sx 0.31274 with offset_x3 2 gives 3127.4 +
                    // 20 + 0.5 = 3147.9, stored as 3147.
                    arry_xyY[i].Y = connect_probe_obj.Lv + offset_Y;
                    arry_xyY[i].x4 = (int)(connect_probe_obj.sx * 10000 + offset_x3 * 10 + 0.5);
                    arry_xyY[i].y4 = (int)(connect_probe_obj.sy * 10000 + offset_y3 * 10 + 0.5);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Minolta probe error::{0}", e.Message);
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

            // Averaged with integer division as in the other probes, so fractions are dropped;
            // with average_number 0 this throws DivideByZeroException.
            xyY.x4 = s4x / average_number;
            xyY.y4 = s4y / average_number;
            xyY.Y = sY / average_number;
            return ProbeStatus.OK;
        }
        public string getMessageString(string situation)
        {
            CA200SRVRLib.IProbeInfo probeinfo;
            if (situation == Properties.Resources.GET_MESSAGE_CALIBRATE)
            {
                return Resources.CALIBRATE_MESSAGE_MINOLTA_USB;
            }
            else if (situation == Properties.Resources.GET_MESSAGE_PROBE_TYPE)
            {
                try
                {
                    probeinfo = (CA200SRVRLib.IProbeInfo)connect_probe_obj;
                    // TypeNO 2100 to 2113 maps to CA210, 2500 and above to CA310, and any other
                    // value, such as 2200 or 1000, to CA100. A COM error, or a null
                    // connect_probe_obj before init, falls into the catch and gives an empty
                    // string.
                    if ((2100 <= probeinfo.TypeNO) && (2113 >= probeinfo.TypeNO))
                        return Resources.PROBE_TYPE_CA210;
                    if (2500 <= probeinfo.TypeNO)
                        return Resources.PROBE_TYPE_CA310;
                    return Resources.PROBE_TYPE_CA100;
                }
                catch (Exception e)
                {
                    Console.WriteLine("getMessageString Error::{0}", e.Message);
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
        public bool isButtonPushed()
        {
            /// 故障と思われるので。
            return false;
        }
        /// <summary>
        /// ProbeType 
        /// </summary>
        /// <returns>接続しているCAの機種名</returns>
        public string getProbeType()
        {
            // connect_ca_obj is null before init and after Close, so this call needs a completed
            // connect.
            return connect_ca_obj.CAType;
        }
        /// <summary>
        /// スレッド処理を行う内部関数
        /// 非同期で待つのだ。非同期無いとタイムアウトで抜ける処理が組めないぞ
        /// </summary>
        private void autoConnectWrapper()
        {
            try
            {
                // Runs on the worker thread started by isConnected. is_connect becomes true only
                // when AutoConnect returns without throwing, and isConnected reads that flag after
                // the thread ends.
                cas200_obj.AutoConnect();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }
            is_connect = true;
        } 
        public bool isConnected()
        {
            /// 初期状態が切断から始まる
            if (null == cas200_obj)
            {
                // Close sets cas200_obj to null, so a new server object is created here before
                // connecting again.
                cas200_obj = new CA200SRVRLib.Ca200Class();
            }
            if (!is_connect)
            {
                lock (sysnc_probe_access)
                {
                    try
                    {
                        /// スレッドにしとかないと
                        /// timeout計測ができないので、非同期処理を考慮して2重に組んでいる。
                        Thread th = new Thread(autoConnectWrapper);
                        th.Start();
                        int count = 0;
                        while (th.IsAlive)
                        {
                            Console.WriteLine("timer counter[{0}]", count);
                            // Polls once a second: count reaches 7 after the seventh one-second
                            // sleep, so the thread gets about seven seconds before it is aborted.
                            // The COM objects are then replaced and the TimeoutException is caught
                            // below, which returns false.
                            if (count > 6)
                            {
                                /// 動作停止
                                th.Abort();
                                Close();
                                cas200_obj = new CA200SRVRLib.Ca200Class();
                                throw new TimeoutException("Time out");
                            }
                            count++;
                            /// 1秒に1回確認する
                            Thread.Sleep(1000);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine("Can't Connect minolta probe!");
                        return false;
                    }
                }
                // init runs outside the lock. If it fails, the COM state is torn down and rebuilt
                // so that the next call starts AutoConnect from scratch.
                if (is_connect)
                {
                    if (init())
                    {
                        Console.WriteLine("Connect minolta probe!");
                    }
                    else
                    {
                        is_connect = false;
                        Close();
                        cas200_obj = new CA200SRVRLib.Ca200Class();
                        return false;
                    }
                }
                else
                {
                    Console.WriteLine("Can't Connect minolta probe!");
                    return false;
                }
            }
            else
            {
                lock (sysnc_probe_access)
                {
                    // Reading CAType checks that the link is alive. Any exception marks it lost,
                    // drops the COM objects and creates a new server object, so the next call
                    // reconnects.
                    try
                    {
                        /// こいつは_xのコンストラクタ代わりだからハンドリングしてね by minolta
                        string probe_name = connect_ca_obj.CAType;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        is_connect = false;
                        Close();
                        cas200_obj = new CA200SRVRLib.Ca200Class();
                        return false;
                    }
                }
            }
            return true;
        }

        public bool needCalinration
        {
            set { need_calibration = value; }
            // Returns the stored flag, which is true from the constructor until a caller sets it.
            get { return need_calibration; }
        }
    }
}
