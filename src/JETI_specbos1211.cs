using System;

namespace SysaRia
{
    /// <summary>
    /// This adapts the specbos 1211 spectroradiometer to IProbe, with the device handle coming from
    /// isConnected.
    /// </summary>
    public class JETI_specbos1211 : IProbe
    {

        #region Consts
        /// <summary>
        /// 측정 대기 시간 - msec 단위
        /// </summary>
        private const int waitmsec = 0;

        #endregion Consts

        #region Varialbles

        /// <summary>
        //            x3 보정 값
        /// </summary>
        private int offset_x3;

        /// <summary>
        //            y3 보정값
        /// </summary>
        private int offset_y3;

        /// <summary>
        //            Y3 보정값
        /// </summary>
        private int offset_Y;

        /// <summary>
        /// 연결한 Probe 장치.
        /// </summary>
        private uint dwDevice;

        /// <summary>
        /// Jeti Control API
        /// </summary>
        private JETI_DLLWrapper jeti_control;

        /// <summary>
        /// 채크된 Probe 인지. -- Jeti 장비에서는 사용 하지 않는다.
        /// </summary>
        private bool need_calibration;

        /// <summary>
        /// 연결 유무 -- Jeti 장비에서는 사용 하지 않는다.
        /// </summary>
        private bool is_connect;

        /// <summary>
        /// 동기화 필요 유무.
        /// </summary>
        private bool is_need_sync;

        /// <summary>
        /// Jeti 장비에 총 측정 횟수 기입
        /// </summary>
        private int average_number;

        #endregion Varialbles

        #region Constructor
        /// <summary>
        /// port_num is not used; the device is found by search in isConnected. value is the number
        /// of readings averaged in read, and it must be above 0, since read divides by it.
        /// </summary>
        public JETI_specbos1211( string port_num, int value )
        {
            // Jeti Control API
            this.jeti_control = new JETI_DLLWrapper();

            // 연결 유무 -- Jeti 장비에서는 사용 하지 않는다.
            this.is_connect   = false;

            // 동기화 필요 유무.
            this.is_need_sync = true;

            // 채크된 Probe 인지. -- Jeti 장비에서는 사용 하지 않는다.
            this.need_calibration = false;

            // Jeti 장비에 총 측정 횟수 기입
            this.average_number = value;

            // Jeti DLL Version 정보
            Console.WriteLine("use jeti_radio_ex.dll funcion");
        }
        #endregion Constructor

        #region Implements of interface IProbe
        // slot setOffset above : 베이스 슬롯의 오프셋 설정 
        public void setOffset( int ofsx3, int ofsy3, int ofsY )
        {
            // The offsets are stored but never used in read.
            offset_x3 = ofsx3;
            offset_y3 = ofsy3;
            offset_Y  = ofsY;
        }

        // slot Close above : 베이스 슬롯의 클로즈 처리 
        public void Close()
        {
            // dwDevice is 0 if isConnected never succeeded.
            this.jeti_control.probeDisconnect( ref dwDevice ); 
         }

        public bool init()
        {
            this.jeti_control.initJetiProbe(dwDevice);
            return true;
        }

        public int getWait()
        {
            return waitmsec;
        }

        public bool calibrate()
        {
            return true;
        }

        // Slot _read : 베이스 슬롯의 실제 차트 판독 처리 
        public int read( ref CIExyY xyY )
        {
            // Run the measuring operation 

            // Measure at calibration patterns.
            if( this.is_need_sync )
            {
                // A failed sync configuration ends the read with NO_PROBE.
                bool set_sync = this.jeti_control.setSyncPerformMeasurment(this.dwDevice);
                if( false == set_sync) return ProbeStatus.NO_PROBE;
            }

            // Jeti Measurment value Get
            CIExyY[] jeti_xyY = new CIExyY[this.average_number];

// JETI Probe
            for( int i = 0; i < this.average_number; i++ )
            {
                // CMD 수행 가능한 상태인가?
                // 1. sync 없이 측정 할 수 있는가?
                this.jeti_control.getSyncPerformMeasurment(dwDevice);
                
                // Measure
                jeti_xyY[i] = new CIExyY();
                // Each reading goes through getSyncPerformMeasurment before it runs.
                float read_x, read_y, read_Y;
                // measuredDataxyY can return true after a swallowed exception, in which case the
                // zeroed values are stored.
                bool read_value = this.jeti_control.measuredDataxyY( ref this.dwDevice, out read_x, out read_y, out read_Y );

               if( read_value)
               {
                   jeti_xyY[i].x = read_x;
                   jeti_xyY[i].y = read_y;
                   jeti_xyY[i].Y = read_Y;
               }
               else
               {
                   // Any single failed reading ends the whole read with ILLEGAL_DATA, and xyY is
                   // left unchanged.
                   return ProbeStatus.ILLEGAL_DATA;
               }
            }
            

            // The values are summed through the integer x4/y4 members and divided with integer
            // division, so fractions of a unit are lost; for example, 3 readings summing to 10
            // give 3.
            int tmp_x4 = 0, tmp_y4 = 0;
            float tmp_Y = 0;
            for( int i = 0; i < this.average_number; i++)
            {
                tmp_x4 += jeti_xyY[i].x4;
                tmp_y4 += jeti_xyY[i].y4;
                tmp_Y  += jeti_xyY[i].Y;
            }


            // Using passed average number.
            xyY.x4 = tmp_x4 / this.average_number;
            // average_number must be non-zero here, or this division throws DivideByZeroException.
            xyY.y4 = tmp_y4 / this.average_number;
            xyY.Y = tmp_Y / this.average_number;

            return ProbeStatus.OK;
        }

        public string getMessageString( string situation )
        {
            if( situation == Properties.Resources.GET_MESSAGE_CALIBRATE )
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// This turns sync off for later reads and always reports the button as pushed.
        /// </summary>
        public bool isButtonPushed()
        {
             // not support so not sync
            this.is_need_sync = false;
            return true;
        }

        public string getProbeType()
        {
            // This turns sync back on as a side effect and returns null for the type.
            this.is_need_sync = true;
            return null;
        }

        public bool isConnected()
        {
            // is_connect switches isConnect between the device search check and the type check on
            // the open handle.
            if( this.jeti_control.isConnect( this.is_connect, this.dwDevice ) )
            {
                if( false == this.is_connect )
                {
                    // This opens device 0 through JETI_OpenDevice, not the COM-port overload.
                    this.is_connect = this.jeti_control.probeConnection( out this.dwDevice );

                    if( this.is_connect )
                    {
                        Console.WriteLine("Make specbos1211 object.");
                        this.jeti_control.getSyncPerformMeasurment( this.dwDevice );
                    }
                }
                
            }
            else
            {
                // Any failed check marks the probe as disconnected without closing the handle.
                this.is_connect = false;
                 
            }
            return this.is_connect;
        }

        /// <summary>
        /// The getter always returns false, so the value set here is never read back.
        /// </summary>
        public bool needCalinration { 
            get{ return false;}
            set{this.need_calibration = value;}
        }
        #endregion Implements of interface IProbe
    }
}
