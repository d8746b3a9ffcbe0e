using System;
using System.Threading;

namespace SysaRia
{
    /// <summary>
    /// This adapts the K10 colorimeter, reached through the KClmtr library, to IProbe.
    /// </summary>
    public class KleinK10 : IProbe
    {
        #region Consts

        private const Int32 K10_NO_ERROR = 0;
        /// <summary>
        /// 측정 대기 시간 - msec 단위
        /// </summary>
        private const Int32 waitmsec = 2000;

        private const string STRING_NAME_COM = "COM";
        #endregion Consts

        #region Variables
        /// <summary>
        /// x3 보정 값
        /// </summary>
        private Int32 offset_x3;

        /// <summary>
        /// y3 보정값
        /// </summary>
        private Int32 offset_y3;

        /// <summary>
        /// Y3 보정값
        /// </summary>
        private Int32 offset_Y;

        /// <summary>
        /// K10
        /// </summary>
        private readonly KClmtr.KClmtrClass k10_control;
        
        /// <summary>
        /// 측정 횟수.
        /// </summary>
        private Int32 average_number;

        /// <summary>
        /// k10 에 명령 전송을 위해 사용될 Lock Object.
        /// </summary>
        private object sync_object;

        /// <summary>
        /// 칼리브레이션이 필요한 지.
        /// </summary>
        private bool need_calibration;

        /// <summary>
        /// k10 이 open 이후 다음 명령을 수행 할 수 있는 대기시간.
        /// </summary>
        int OPEN_WAIT_TIME = 1000;

       #endregion Variables

        #region Constructor
        /// <summary>
        /// port_num must look like "COM&lt;n&gt;", such as "COM3" giving port 3; otherwise
        /// Int32.Parse throws. value must be above 0, since read divides by it.
        /// </summary>
        public KleinK10( String port_num, Int32 value )
        {
            k10_control = new KClmtr.KClmtrClass();
            need_calibration = false;
            String tmp = port_num.Replace(STRING_NAME_COM, "");
            sync_object = new object();
            k10_control.KPort = Int32.Parse(tmp);
            average_number = value;
            

            // KHookUp opens the connection to the K10.
            this.k10_control.KHookUp();
        }
        #endregion Constructor

        #region Implements of interface IProbe
        // slot setOffset above : 베이스 슬롯의 오프셋 설정 
        public void setOffset( Int32 ofsx3, Int32 ofsy3, Int32 ofsY )
        {
            this.offset_x3 = ofsx3;
            this.offset_y3 = ofsy3;
            this.offset_Y  = ofsY;
        }

        // slot Close above : 베이스 슬롯의 클로즈 처리 
        public void Close()
        {
            lock (sync_object)
            {
                // The argument passed to ClosePort is false.
                this.k10_control.ClosePort(false);
            }
        }

        public Boolean init()
        {   
            return true;
        }

        public Int32 getWait()
        {
           return waitmsec;
        }

        public Boolean calibrate()
        {
            return true;
        }

        // Slot_read : 베이스 슬롯의 실제 차트 판독 처리 
        public Int32 read( ref CIExyY xyY )
        {
            // A closed port ends the whole read with NO_PROBE, and xyY is left unchanged.
            CIExyY[] k10_xyY = new CIExyY[this.average_number];

            for( int i = 0; i < this.average_number; ++i )
            {
                k10_xyY[i] = new CIExyY();

                // It need release time.
                Thread.Sleep(300);

                // isPortOpen is read outside the lock.
                if ( this.k10_control.isPortOpen )
                {
                    KClmtr.Measurement measure;
                    
                    lock (sync_object)
                    {
                        measure = this.k10_control.getNextMeasurement();
                    }
                    
                    if (K10_NO_ERROR == measure.errorcode )
                    {
                        k10_xyY[i].x = (float)measure.x;
                        k10_xyY[i].y = (float)measure.y;
                        k10_xyY[i].Y = (float)measure.l;
                    }
                    else
                    {
                        Console.WriteLine("Error:" + measure.errorstring);
                        // Any single failed reading ends the whole read with ILLEGAL_DATA, and xyY
                        // is left unchanged.
                        return ProbeStatus.ILLEGAL_DATA;
                    }
                }
                else
                {
                    return ProbeStatus.NO_PROBE;
                }

            }

            // The same integer averaging is used here, so the averaged x4 and y4 values are
            // truncated.
            int tmp_x4 = 0, tmp_y4 = 0;
            float tmp_Y = 0;
            for (int i = 0; i < this.average_number; i++)
            {
                tmp_x4 += k10_xyY[i].x4;
                tmp_y4 += k10_xyY[i].y4;
                tmp_Y += k10_xyY[i].Y;
            }

            
            xyY.x4 = tmp_x4 / this.average_number;
            // average_number must be non-zero here, or this division throws DivideByZeroException.
            xyY.y4 = tmp_y4 / this.average_number;
            xyY.Y = tmp_Y / this.average_number;

            return ProbeStatus.OK;
        }

        public string getMessageString(string situation)
        {
            return "";
        }

        public Boolean isButtonPushed()
        {
            return false;
        }

        public Boolean isConnected()
        {
            // All of the port state checks and the reopen run under the same lock as Close and
            // getNextMeasurement.
            lock (sync_object)
            {
                Boolean statePort = false;
                try
                {
                    statePort = this.k10_control.isPortOpen;

                    if (statePort)
                    {
                        return true;
                    }
    
                    // Port open 이 아니라면.
                    String list = null;
                    
                    // Port 연결을 시도한다.
                    list = this.k10_control.getAvailablePortsList();
                    
                    // port list 가 존재 하지 않는 다면.
                    if (null == list) return false;

                    // list 문자열 분할
                    String[] portList = list.Split(' ');

                    // 비교
                    foreach (String port in portList)
                    {
                        int portNumber = 0;
                        // Each entry is expected as "COM<n>"; entries that do not parse are
                        // skipped.
                        String tmp = port.Replace(STRING_NAME_COM, "");

                        if (int.TryParse(tmp, out portNumber))
                        {
                            // 연결된 모델의 port 인가.
                            if (this.k10_control.KPort == portNumber)
                            {
                                // Monitor is reentrant, so taking the same lock again on this
                                // thread does not deadlock.
                                lock (sync_object)
                                {
                                    this.k10_control.ClosePort(false);
                                    openK10Port();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            // The result is false even after a reopen; the new state shows on the next call.
            return false;
        }

        private void openK10Port()
        {
            Console.WriteLine("Open port start!");
            try
            {
                // A failed hookup is only logged.
                this.k10_control.KHookUp();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            Console.WriteLine("Open port done!");

            // 연결 후 대기.
            Thread.Sleep(OPEN_WAIT_TIME);
        }

        /// <summary>
        /// The type is always null.
        /// </summary>
        public string getProbeType()
        {
            return null;
        }

        public Boolean needCalinration
        {
            get { return need_calibration; }
            set { need_calibration = value; }
        }
        #endregion Implements of interface IProbe
    }
}
