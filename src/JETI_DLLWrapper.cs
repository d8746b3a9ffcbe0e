using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SysaRia
{
    /// <summary>
    /// Wrapper of the JETI native DLL functions.
    /// </summary>
    public class JETI_DLLWrapper
    {
        /// <summary>
        /// It state init c++ code return value.
        /// </summary>
        public class ReturnCodeList
        {
            /// <summary>        { Return code success  }     </summary>
            public const int SUCCESS = 0x0;     // IOP_SUCCESS
            /// <summary>        { Returncode error COM port opening  }     </summary>
            public const int ERROR_OPEN_PORT = 0x2;     // IOP_ERROR_OPEN_PORT
            /// <summary>        { Setting return coders COM port opening et  }     </summary>
            public const int ERROR_PORT_SETTING = 0x3;     // IOP_ERROR_PORT_SETTING
            /// <summary>        { Error when setting COM port buffer size  }     </summary>
            public const int ERROR_BUFFER_SIZE = 0x4;     // IOP_ERROR_BUFFER_SIZE
            /// <summary>        { Error when setting COM port buffer size  }     </summary>
            public const int ERROR_PURGE = 0x5;     // IOP_ERROR_PURGE
            /// <summary>        { Error when setting COM port timeout times  }     </summary>
            public const int ERROR_TIMEOUT_SETTING = 0x6;     // IOP_ERROR_TIMEOUT_SETTING
            /// <summary>        { Error when transmitting device  }     </summary>
            public const int ERROR_SEND = 0x7;     // IOP_ERROR_SEND
            /// <summary>        { Error device response within 3s  }     </summary>
            public const int ERROR_TIMEOUT = 0x8;     // IOP_ERROR_TIMEOUT
            /// <summary>
            /// Code 0x9 has no constant here, so the list jumps from the timeout code to the
            /// receive code.
            /// </summary>
            public const int ERROR_RECIEVE = 0xA;         // IOP_ERROR_RECEIVE
            /// <summary>        { Device respond NAK  }     </summary>
            public const int ERROR_NAK = 0xB;     // IOP_ERROR_NAK
            /// <summary>        { Error on conversion from device to binary format  }     </summary>
            public const int ERROR_CONVERT = 0xC;     // IOP_ERROR_CONVERT
            /// <summary>        { Error in function parameters  }     </summary>
            public const int ERROR_PARAMETER = 0xD;     // IOP_ERROR_PARAMETER
            /// <summary>        { Device is busy with another command  }     </summary>
            public const int BUSY = 0xE;     // IOP_BUSY
            /// <summary>        { Checksum false  }     </summary>
            public const int CHECKSUM_ERROR = 0x11;    // IOP_CHECKSUM_ERROR
            /// <summary>        { Stepwidth not allowed  }     </summary>
            public const int INVALID_STEPWIDTH = 0x12;    // IOP_INVALID_STEPWIDTH
            /// <summary>       { Wrong Number  }    </summary>
            public const int INVALID_NUBER = 0x13;    // IOP_INVALID_NUMER
            /// <summary>        { No connect to deviece  }     </summary>
            public const int NOT_CONNECTED = 0x14;    // IOP_NOT_CONNECTED
            /// <summary>        { The handle is NULL  }     </summary>
            public const int INVALID_HANDLE = 0x15;    // IOP_INVALID_HANDLE
            /// <summary>        { In function JETI_Calibrate(): No MeasData available  }     </summary>
            public const int INVALID_CALIB = 0x16;    // IOP_INVALID_CALIB
            /// <summary>        { CalibData not downloaded from device yet  }     </summary>
            public const int CALIB_NOT_READ = 0x17;    // IOP_CALIB_NOT_READ
            /// <summary>        { Function JETI_ChromXYZ  }     </summary>
            public const int MEASURE_FALL = 0x20;    
            /// <summary>        { Error does not fit in another error number  }     </summary>
            public const int FATAL_ERROR = 0xFF;	// IOP_FATAL_ERROR
        }

        /// <summary>
        /// External Call c/c++ function.
        /// </summary>
        static internal class NativeJETIDLLMethods
        {
            /// <summary>        { General DLL-Functions - JETI DLL Main access  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_GetCoreDLLVersion(ref ushort wMajorVersion, ref ushort wMinorVersion, ref ushort wBuildNumber);

            /// <summary>        { General DLL-Functions - Get number of devices connected to COM1..COM9  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_GetNumDevices(ref uint dwNumDevices);
            /// <summary>        { General DLL-Functions - Open communication port for device access  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_OpenCOMDevice(uint dwComPort, uint dwBaudrate, ref uint dwDevice);
            /// <summary>        { General DLL-Functions - Open communication to device via device number  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_OpenDevice(uint dwDeviceNum, ref uint dwDevice);
            /// <summary>        { General DLL-Functions - Close device  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_CloseDevice(uint dwDevice);

            /// <summary>
            /// These three fetch calls are declared but never called in this file; the measurements
            /// go through the jeti_radio_ex functions instead.
            /// </summary>
            [DllImport("jeti_core.dll")] // For LS-100
            public static extern uint JETI_FetchXYZ(uint dwDevice, ref float fX, ref float fY, ref float fZ);
            [DllImport("jeti_core.dll")] // For LS-100
            public static extern uint JETI_FetchPhoto(uint dwDevice, out float fL);
            [DllImport("jeti_core.dll")] // For LS-100
            public static extern uint JETI_FetchChromxy(uint dwDevice, out float fx, out float fy);

            /// <summary>        { General DLL-Functions - Initialize measuring device  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_InitMeasure(uint dwDevice);
            /// <summary>        { General DLL-Functions - Running dark comp  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_MeasCompDark(uint dwDevice);
            /// <summary>        { General DLL-Functions - Measurement status  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_MeasureStatusCore(uint dwDevice, ref bool boStatus);
            /// <summary>        { General DLL-Functions - Stop measurement  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_Break(uint dwDevice);
            /// <summary>        { General DLL-Functions - Device Reset  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_Reset(uint dwDevice);
            /// <summary>        { General DLL-Functions - Undoing Reset  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_HardReset(uint dwDevice);
            /// <summary>        { General DLL-Functions - Get device type  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_GetDeviceType(uint dwDevice, out byte bDeviceType);

            /// <summary>
            /// The optical trigger flag and cycle time read here decide whether
            /// setSyncPerformMeasurment switches the device into synchronised mode.
            /// </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_GetOptTrigg(uint dwDevice, out bool boOptTrigg);
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_GetCycTime(uint dwDevice, out uint dwCycTime);

            /// <summary>       { Configuration via device configuration - Synconius JETI_SetCycModeConf } </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_SetCycModeConf(uint dwDevice, byte bCycMode);
            /// <summary>       { Configuration via device configuration - Tsync JETI_SetCycTimeConf } </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_SetCycTimeConf(uint dwDevice, uint dwCycTime);
            /// <summary>       { Configuration via device configuration - Get Tsync JETI_GetCycTimeConf } </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_GetCycTimeConf(uint dwDevice, out uint dwCycTime);

            /// <summary>        { General DLL-Functions - to set all the device atings to the default values  }     </summary>
            [DllImport("jeti_core.dll")]
            public static extern uint JETI_SetDefault(uint dwDevice);

            /// <summary>     { Device Functions provided by jeti_radio_ex - Determination of the number of connected devices  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_GetNumRadioEx(ref uint dwNumDevices);
            /// <summary>     { Device Functions provided by jeti_radio_ex - Open connection to device by device number  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_OpenRadioEx(uint dwDeviceNum, ref uint dwDevice);
            /// <summary>     { Device Functions provided by jeti_radio_ex - Close connection to device  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_CloseRadioEx(uint dwDevice);

            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Run a measurement  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_MeasureEx(uint dwDevice, uint dwTint, ushort wAver, uint dwStep);
            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Determining the current status of the measurement  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_MeasureStatusEx(uint dwDevice, out bool boStatus);
            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Interrupt measurement  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_MeasureBreakEx(uint dwDevice);
            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Specific radiance  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_SpecRadEx(uint dwDevice, uint dwBeg, uint dwEnd, out float fSprad);

            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Radiance  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_RadioEx(uint dwDevice, uint dwBeg, uint dwEnd, out float fRadio);
            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Photometry  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_PhotoEx(uint dwDevice, uint dwBeg, uint dwEnd, out float fPhoto);
            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Colorimetry x  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_ChromxyEx(uint dwDevice, uint dwBeg, uint dwEnd, out float fChromx, out float fChromy);
            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - CIE Colorimetric Values XYZ  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_ChromXYZEx(uint dwDevice, uint dwBeg, uint dwEnd, out float fX, out float fY, out float fZ);
            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Color Temperature  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_CCTEx(uint dwDevice, uint dwBeg, uint dwEnd, ref uint dwCCT);
            /// <summary>     { Measurement / Calculation of Measurement Data providede by jeti_radio_ex - Color Rendering Index  }     </summary>
            [DllImport("jeti_radio_ex.dll")]
            public static extern uint JETI_CRIEx(uint dwDevice, uint dwCCT, out float fCRI);
        }

        /// <summary>
        /// Lock flag
        /// </summary>
        private object sysnc_access_specbos1211;

        /// <summary>
        /// Specbos 1200 싱크 신호를 받기 위한 Cnt
        /// </summary>
        private int ROOP_LIMIT_NUM = 900;

        /// <summary>
        /// Specbos 1211 probe 인식.
        /// </summary>
        private int PROBE_TYPE_SPECBOS_1211 = 2;
        /// <summary>
        /// Measuring value of Integration time
        /// </summary>
        private uint INTEGRATION_TIME = 0;
        /// <summary>
        /// "Measuring value of  Measurement averaging"
        /// </summary>
        private ushort MEASURE_AVERAGING = 1;
        /// <summary>
        /// "Measuring value of  Wavelength stepwidth"
        /// </summary>
        private uint WAVELENGTH_STEP = 1;
        /// <summary>
        /// "Data evaluation wavelength start"
        /// </summary>
        private uint START_WAVELENGTH = 380;
        /// <summary>
        /// "Data evaluation wavelength end"
        /// </summary>
        private uint END_WAVELENGTH = 780;

        /// <summary>
        /// Jeti DLLWrapper
        /// </summary>
        public JETI_DLLWrapper()
        {
            // All native calls below take this lock, so only one thread at a time talks to the
            // device through this wrapper instance.
            sysnc_access_specbos1211 = new object();
        }

        /// <summary>
        /// Probe 접근
        /// </summary>
        public bool isConnect(bool is_port_open, uint dwDevice)
        {
            // The result is true only when the native call returns 0 and the count or type check
            // also passes; any nonzero return code gives false.
            uint ret = 0x0;

            // Port open 하기전.
            if( !is_port_open )
            {
                // Probe 연결 검색
                uint connect_device = 0;
                // Before the port is open, any nonzero device count counts as connected, whatever
                // kind of device it is.
                ret = seach_connect_probe( ref connect_device );

                // Error 또는 연결 Probe 수량이 0 일때.
                if ( !(ret != ReturnCodeList.SUCCESS || 1 > connect_device) )
                {
                    // 성공
                    return true;
                }
            }
            else
            {
                // Probe 검색
                byte connect_probe_type = 0x0;
                // Once the port is open, the device must report type PROBE_TYPE_SPECBOS_1211 (2);
                // any other type reads as disconnected.
                ret = check_probe_connection( dwDevice, ref connect_probe_type );

                // Error 또는 연결 Probe 의 type 이 다를때.
                if (!( ret != ReturnCodeList.SUCCESS || PROBE_TYPE_SPECBOS_1211 != connect_probe_type ))
                {
                    // 성공
                    return true;
                }
            }

            // This is reached when the native call fails, no device is found, or the type does not
            // match.
            return false;
        }

        /// <summary>
        /// Jeti Probe 가 연결 상태인가
        /// </summary>
        /// <returns>Jeti Probe 가 연결 상태이다.(true:연결 됨,false:연결 상태 아님.)</returns>
        private uint check_probe_connection( uint dwDevice, ref byte connect_probe_type )
        {
            // The raw native return code goes back to the caller, where 0 means SUCCESS.
            uint ret = 0x0;
            // Monitor.Enter with Exit in finally releases the lock even if the native call throws.
            Monitor.Enter( sysnc_access_specbos1211 );
            try
            {
                // 연결된 Probe 종류.
                ret = NativeJETIDLLMethods.JETI_GetDeviceType( dwDevice, out connect_probe_type );
            }
            finally
            {
                Monitor.Exit( sysnc_access_specbos1211 );
            }

            return ret;
        }

        /// <summary>
        /// 연결되어 있는 Specbos 1211 Probe 탐색..
        /// </summary>
        /// <returns>연결되어 있는 Specbos 1211 Probe 탐색.</returns>
        private uint seach_connect_probe(ref uint connect_device)
        {
            // The raw native return code is returned, and connect_device holds the count only when
            // that code is 0.
            uint ret = 0x0;
            Monitor.Enter( sysnc_access_specbos1211 );
            try
            {
                // 연결된 Probe 개수 검색.
                ret = NativeJETIDLLMethods.JETI_GetNumDevices(ref connect_device); 
            }
            finally
            {
               Monitor.Exit( sysnc_access_specbos1211 );
            }
            
            return ret;
        }

        /// <summary>
        /// Jeti Probe 연결 요청
        /// </summary>
        /// <param name="dwDevice">Com Port number</param>
        /// <returns>연결에 성공 하였다.</returns>
        public bool probeConnection( uint com_number, out uint dwDevice )
        {
            // dwDevice is set to 0 first so that it is assigned even when the open fails.
            uint ret = 0x0;
            dwDevice = 0x0;

            Monitor.Enter( sysnc_access_specbos1211 );
            try
            {
                // The port opens at a fixed baud rate of 921600.
                ret = NativeJETIDLLMethods.JETI_OpenCOMDevice( com_number, 921600, ref dwDevice );
            }
            finally
            {
                Monitor.Exit( sysnc_access_specbos1211 );
            }

            return ret == ReturnCodeList.SUCCESS;
        }

        /// <summary>
        /// Connect Specbos 1211 probe
        /// </summary>
        /// <param name="dwDevice"></param>
        /// <returns>Connect success</returns>
        public bool probeConnection(out uint dwDevice)
        {
            // The lock is taken twice, once for the count and once for the open, so another thread
            // can run between the search and the open.
            uint ret = 0x0;
            dwDevice = 0x0;

            uint connect_device = 0x0;

            // Search
            Monitor.Enter(sysnc_access_specbos1211);
            try
            {
                ret = NativeJETIDLLMethods.JETI_GetNumDevices(ref connect_device);
            }
            finally
            {
                Monitor.Exit(sysnc_access_specbos1211);
            }

            // Open
            if ((0 != connect_device) && (ret == ReturnCodeList.SUCCESS))
            {
                Monitor.Enter(sysnc_access_specbos1211);
                try
                {
                    // Device number 0 is always opened, which is the first device found; the
                    // others are ignored.
                    ret = NativeJETIDLLMethods.JETI_OpenDevice(0x0, ref dwDevice);
                }
                finally
                {
                    Monitor.Exit(sysnc_access_specbos1211);
                }
                return ret == ReturnCodeList.SUCCESS;
            }

            // This is reached when the search call failed or found no devices, and dwDevice stays
            // 0.
            return false;
        }

        /// <summary>
        /// Jeti Probe 연결 해제 요청
        /// </summary>
        /// <param name="dwDevice">Com Port number</param>
        /// <returns>연결 해제에 성공 하였는가.</returns>
        public uint probeDisconnect( ref uint dwDevice )
        {
            // The raw native return code is returned, so 0 means the close succeeded.
            uint ret = 0x0;
            Monitor.Enter( sysnc_access_specbos1211 );
            try
            {
                ret = NativeJETIDLLMethods.JETI_CloseDevice( dwDevice );
            }
            finally
            {
                Monitor.Exit( sysnc_access_specbos1211 );
            }

            return ret;
        }

        /// <summary>
        /// Initialize the probe.
        /// </summary>
        /// <param name="dwDevice"></param>
        public bool initJetiProbe(uint dwDevice)
        {
            // No native initialisation happens here, and the result is always true.
            return true;   
        }

        /// <summary>
        /// Get measured XYZ value
        /// </summary>
        /// <param name="X">out: return x3 value</param>
        /// <param name="Y">out: return y3 value</param>
        /// <param name="Z">out: return Y_3 value</param>
        /// <returns>Measured XYZ from probe</returns>
        public bool measuredDataXYZ(ref uint dwDevice, out float X, out float Y, out float Z)
        {
            // The outputs are zeroed first so they are assigned on every early return.
            X = Y = Z = 0f;
            uint ret = 0x0;

            // Jeti Probe
            // Start measuring
            bool status = false;
            int roop_cnt = 0;
            Monitor.Enter( sysnc_access_specbos1211 );
            try
            {
                // Averaging is fixed at 3 here, unlike measuredDataxyY, which passes
                // MEASURE_AVERAGING.
                ret = NativeJETIDLLMethods.JETI_MeasureEx( dwDevice, INTEGRATION_TIME, 3, WAVELENGTH_STEP );
                if (ReturnCodeList.SUCCESS != ret)
                {
                    Console.WriteLine("Measurement retuen code error!\nError code 0x{0:X}\n", ret);
                    // This return inside try still releases the lock through finally.
                    return false;
                }

                // state check
                roop_cnt = 0;
                do
                {
                    // The loop polls until the device reports that the measurement is no longer
                    // running.
                    ret = NativeJETIDLLMethods.JETI_MeasureStatusEx(dwDevice, out status);
                    if (ReturnCodeList.SUCCESS != ret)
                    {
                        Console.WriteLine("Could not determine measurement status!\nError code 0x{0:X}\nPress any key to continue...", ret);
                        return false;
                    }
                    // avoid dead lock
                    if (ROOP_LIMIT_NUM < roop_cnt++)
                    {
                        Console.WriteLine("Roop Counter Limit!");
                        // The return code of the break call is not checked, and the method returns
                        // false either way.
                        ret = NativeJETIDLLMethods.JETI_MeasureBreakEx(dwDevice);
                        return false;
                    }

                    // Frequency -> TSync ~8400[msec]
                    Thread.Sleep(100);
                } while( status );
            }
            finally
            {
               Monitor.Exit( sysnc_access_specbos1211 );
            }
            
            // The lock is released and taken again between the measurement and the data fetch, so
            // another caller can start a new measurement in between.
            Monitor.Enter( sysnc_access_specbos1211 );
            try
            {
                // End Measurement "Spectra data => XYZ"
                ret = NativeJETIDLLMethods.JETI_ChromXYZEx( dwDevice, 350, 1000, out X, out Y, out Z );
                
            }
            finally
            {
                Monitor.Exit( sysnc_access_specbos1211 );
            }

            if ( ret == ReturnCodeList.SUCCESS )
            {
                return true;

            }

            return false;

        }


        /// <summary>
        /// Get measured xyY value
        /// </summary>
        /// <param name="x">out: return x3 value</param>
        /// <param name="y">out: return y3 value</param>
        /// <param name="Y">out: return Y_3 value</param>
        /// <returns>Measured xyY from probe</returns>
        public bool measuredDataxyY(ref uint dwDevice, out float x, out float y, out float Y)
        {
            // The outputs are zeroed first so they are assigned on every early return.
            x = y = Y = 0f;
            uint ret = 0x0;

            // Jeti Probe
            // Get measured calculated xyY data
            // Start measuring
            bool status = false;
            int roop_cnt = 0;
            Monitor.Enter(sysnc_access_specbos1211);
            try
            {
                
                // With INTEGRATION_TIME set to 0, the integration time is left for the device to
                // choose.
                ret = NativeJETIDLLMethods.JETI_MeasureEx(dwDevice, INTEGRATION_TIME, MEASURE_AVERAGING, WAVELENGTH_STEP);
                
                if (ReturnCodeList.SUCCESS != ret)
                {
                    Console.WriteLine("Measurement retuen code error!\nError code 0x{0:X}\n", ret);
                    return false;
                }

                // state check
                roop_cnt = 0;
                // The loop polls every 100 ms, for at most about 90 s given ROOP_LIMIT_NUM of 900.
                do
                {
                    ret = NativeJETIDLLMethods.JETI_MeasureStatusEx(dwDevice, out status);
                    if (ReturnCodeList.SUCCESS != ret)
                    {
                        Console.WriteLine("Could not determine measurement status!\nError code 0x{0:X}", ret);
                        return false;
                    }
                    // avoid dead lock
                    if (ROOP_LIMIT_NUM < roop_cnt++)
                    {
                        Console.WriteLine("Roop Counter Limit!");
                        ret = NativeJETIDLLMethods.JETI_MeasureBreakEx(dwDevice);
                        return false;
                    }

                    // Frequency -> TSync ~8400[msec]
                    Thread.Sleep(100);
                } while (status);
            }
            catch( Exception excep )
            {
                // An exception is logged and swallowed, so the code goes on to fetch data even
                // after a failed measurement.
                Console.WriteLine( excep.Message );
                
            }
            finally
            {
                try
                {
                    // Exit is wrapped in its own try so an exit failure is logged rather than
                    // thrown.
                    Monitor.Exit( sysnc_access_specbos1211 );
                }
                catch( Exception excep )
                {
                    Console.WriteLine( excep.Message );
                }
            }

            Monitor.Enter(sysnc_access_specbos1211);
            try
            {
                // End Measurement "Spectra data => xyY", "BE_Y => Y_3"
                ret = NativeJETIDLLMethods.JETI_PhotoEx(dwDevice, START_WAVELENGTH, END_WAVELENGTH, out Y);
                // The chromaticity is fetched only after the photometric value succeeded, so a
                // failure of either reaches the success check below.
                if (ret == ReturnCodeList.SUCCESS)
                {
                    ret = NativeJETIDLLMethods.JETI_ChromxyEx(dwDevice, START_WAVELENGTH, END_WAVELENGTH, out x, out y);
                }
                
            }
            finally
            {
                Monitor.Exit( sysnc_access_specbos1211 );
            }

            if ( ret == ReturnCodeList.SUCCESS )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// start up measurment after a optical trigger signal (synchronization).
        /// </summary>
        public void getSyncPerformMeasurment(uint dwDevice)
        {
            // The error codes are assigned but never checked, so failures go unnoticed.
            uint errCode = 0;
            uint cycTime = 0; // Tsync
          
            errCode = NativeJETIDLLMethods.JETI_GetCycTimeConf(dwDevice, out cycTime);
   
            // A cycle time of 0 is replaced with 65535 before the value is read back and logged.
            if ( 0 == cycTime )
            {
                errCode = NativeJETIDLLMethods.JETI_SetCycTimeConf(dwDevice, 65535);
            }

            errCode = NativeJETIDLLMethods.JETI_GetCycTimeConf(dwDevice, out cycTime);
  
            Console.WriteLine("*****++++++++++ Setting CycTime[{0}]", cycTime);
        }

        /// <summary>
        /// start up measurment after a optical trigger signal (synchronization).
        /// </summary>
        public bool setSyncPerformMeasurment(uint dwDevice)
        {
            // Returns false when the cycle configuration that a branch sets fails.
            bool boOptTrigg = false;
            uint cycTime = 0; // Tsync
            uint errCode = 0;

            // get optical trigger state.
            errCode = NativeJETIDLLMethods.JETI_GetOptTrigg(dwDevice, out boOptTrigg);
            //Query whether the device supports the functions for the
            //synchronised performing of measurements.
            if (boOptTrigg)
            {
                // The cycle time is read only when an optical trigger is present; otherwise it
                // stays 0.
                errCode = NativeJETIDLLMethods.JETI_GetCycTime(dwDevice, out cycTime); // ok
            }
            // With no trigger or no measured frequency, the configured cycle time is set to 65535
            // and cycle mode is left unchanged.
            if ((cycTime == 0) || (boOptTrigg == false))
            {
                Console.WriteLine( "setSyncPerformMeasurment()::Could not determine sync frequency or no optical trigger available!" );
                errCode = NativeJETIDLLMethods.JETI_SetCycTimeConf(dwDevice, 65535);
                return errCode == ReturnCodeList.SUCCESS;
            }
            else
            {
                //Initiating the optical trigger.
                errCode = NativeJETIDLLMethods.JETI_SetCycModeConf(dwDevice, 1);
                // Cycle mode 1 is set first and then the measured cycle time, which turns on
                // synchronised measuring.
                if (errCode == ReturnCodeList.SUCCESS)
                {
                    errCode = NativeJETIDLLMethods.JETI_SetCycTimeConf(dwDevice, cycTime);
                }
                return errCode == ReturnCodeList.SUCCESS;
            }
        }

    }
}
