using System;
using System.Runtime.InteropServices;		// dll関係

namespace SysaRia {
	/// <summary>
	/// EyeOneWrapperDll
	/// 
	/// I1_WhiteCalibモードを使うには、１０周年に付属の校正パッチが必要なのでやめる。
	/// </summary>
	internal class EyeOneWrapperDll {
		/// <summary>
		/// Every native call goes through this lock so calls made through one wrapper never
		/// overlap. The lock belongs to the instance, so two wrappers do not exclude each other.
		/// </summary>
		private object sync_access_i1;		// EyeOne.dll アクセスの排他用

		public EyeOneWrapperDll() {
			sync_access_i1 = new object();
		}

		/// <summary>
		/// 単発発光測定モードに設定
		/// </summary>
		public void SetSingleEmissionMode() {
			lock (sync_access_i1) {
				NativeEyeOneMethods.I1_SetOption("MeasurementMode", "SingleEmission");
			}
		}

		/// <summary>
		/// illuminantを発光モードに設定
		/// </summary>
		public void SetIlluminationKey() {
			lock (sync_access_i1) {
				NativeEyeOneMethods.I1_SetOption("Colorimetric.Illumination", "Emission");
			}
		}

		/// <summary>
		/// 観測視野を2°に設定
		/// </summary>
		public void SetObserverKey() {
			lock (sync_access_i1) {
				NativeEyeOneMethods.I1_SetOption("Colorimetric.Observer", "TwoDegree");
			}
		}

		/// <summary>
		/// 表色系をCIExyYに設定
		/// </summary>
		public void SetColorSpaceKey() {
			lock (sync_access_i1) {
				NativeEyeOneMethods.I1_SetOption("ColorSpaceDescription.Type", "CIExyY");
			}
		}

		/// <summary>
		/// 接続確認
		/// </summary>
		/// <returns></returns>
		public bool IsConnect() {
			// I1_IsConnected returns 0 when connected, and any other value counts as not
			// connected.
			int ret;
			lock (sync_access_i1) {
				ret = NativeEyeOneMethods.I1_IsConnected();
			}
			return ret == 0;
		}

		/// <summary>
		/// キャリブレーション
		/// </summary>
		/// <returns></returns>
		public bool Calibrate() {
			// When not connected, this returns false without calling I1_Calibrate.
			if (!IsConnect()) {
				return false;
			}
			int ret;
			lock (sync_access_i1) {
				ret = NativeEyeOneMethods.I1_Calibrate();
			}
			return ret == (int)I1_ErrorType.eNoError;
		}

		/// <summary>
		/// ボタン押下確認
		/// </summary>
		/// <returns></returns>
		public bool IsKeyPressed() {
			// When not connected, this reports no press without calling the DLL.
			if (!IsConnect()) {
				return false;
			}
			int ret;
			lock (sync_access_i1) {
				// Only code 4 (eKeyNotPressed) means not pressed, so any other return code,
				// including an error, counts as pressed.
				ret = NativeEyeOneMethods.I1_KeyPressed();
			}
			return ret != (int)I1_ErrorType.eKeyNotPressed;
		}

		/// <summary>
		/// 計測実行
		/// </summary>
		/// <returns></returns>
		public bool TriggerMeasurement() {
			int ret;
			lock (sync_access_i1) {
				// Only 0 (eNoError) counts as success, and read() stops at the first failure.
				ret = NativeEyeOneMethods.I1_TriggerMeasurement();
			}
			return ret == (int)I1_ErrorType.eNoError;
		}

		/// <summary>
		/// 計測値取得
		/// </summary>
		/// <param name="sx"></param>
		/// <param name="sy"></param>
		/// <param name="LY"></param>
		public void GetTriStimulus(out float sx, out float sy, out float LY) {
			// The DLL fills this buffer in place with x, y and Y in that order. Key 0 is the only
			// value the DLL accepts.
			float[] data = new float[3];
			lock (sync_access_i1) {
				NativeEyeOneMethods.I1_GetTriStimulus(data, 0);
			}
			sx = data[0];
			sy = data[1];
			LY = data[2];
		}

		// エラーの種類
		private enum I1_ErrorType : int {
			eNoError = 0,									//!< No Error
			eDeviceNotReady = 1,							//!< EyeOne  was not inizialised (call I1_Init() first)
			eDeviceNotConnected = 2,						//!< No EyeOne found on USB
			eDeviceNotCalibrated = 3,						//!< Initial Device White Calibration failed
			eKeyNotPressed = 4,								//!< It was waited for a ResponseButton but the button was not pressed
			eNoSubstrateWhite = 5,							//!< White Referencemeasurement failed
			eWrongMeasureMode = 6,							//!< It was called A function of a wrong ERGHeadMode (I.e.: A function working in low power mode, but high power mode was set.)
			eStripRecognitionFailed = 7,					//!< ( Reserved ) Strip recognition failed
			eNoDataAvailable = 8,							//!< Mean API: I1_GetStripData() - this error code is returned if it is polled for data even if all data has already been polled.
			eException = 9,									//!< An exception was catched 
			eInvalidArgument = 10,							//!< An API function was called with invalid arguments ( nullpointer results into this )
			eUnknownError = 11,								//!< An Error occurred, but the reason is unknown (should never appear)
			eWrongDeviceType = 12							//!< Devicetype is not supported.
		}

		/// <summary>
		/// EyeOneWrapperDllからEyeOne.dllを叩くメソッドを定義
		/// </summary>
		internal static class NativeEyeOneMethods {

			/// <summary>
			/// I1_IsConnectedメソッドの定義
			/// 
			/// Parameters: none
			/// Return: the connection state. 0 = OK, 1 = nConnectionError)
			/// Mean API: returns the communication state 0 = no error, any other value: error during communication as according to the glossary of header file interface
			/// </summary>
			/// <returns></returns>
			[DllImport("EyeOne.dll")]
			public static extern int I1_IsConnected();

			/// <summary>
			/// I1_SetOptionメソッドの定義
			/// 
			/// Parameters:
			/// pszKey: Text key, at which the new value is stored
			/// pszValue: The new value assigned to pszKey
			/// Return: none
			/// Mean API: Set the display and save mode of the radiometer 
			/// 
			/// I1_WhiteCalibモードを使うには、１０周年に付属の校正パッチが必要なのでやめる。
			/// </summary>
			/// <param name="pszKey"></param>
			/// <param name="pszValue"></param>
			/// <returns></returns>
			[DllImport("EyeOne.dll")]
			public static extern int I1_SetOption(string pszKey, string pszValue);

			/// <summary>
			/// I1_Calibrateメソッドの定義
			/// 
			/// Parameters: none
			/// Return: error code (see I1_ErrorType)
			/// Mean API: Calibrate the radiometer in accordance with the current option configuration (If I1_WhiteCalib is selected, a white tile has to be placed before the calibration is done.)
			/// </summary>
			/// <returns></returns>
			[DllImport("EyeOne.dll")]
			public static extern int I1_Calibrate();

			/// <summary>
			/// I1_KeyPressedメソッドの定義
			/// 
			/// Parameters: none
			/// Return: the button state. 0 = not pressed, 4 = nErr_KeyNotPressed
			/// Mean API: returns pressed state of the button
			/// </summary>
			/// <returns></returns>
			[DllImport("EyeOne.dll")]
			public static extern int I1_KeyPressed();

			/// <summary>
			/// I1_TriggerMeasurementメソッドの定義
			/// 
			/// Parameters: none
			/// Return: error code, see: I1_ErrorType
			/// Mean API: causes a single measurement. Depending upon the settings of the measurement mode, 
			/// this might only trigger the measurement, so at the caller must Use I1_IsMeasurementReady() 
			/// to determined If the measurement is completed Or Not. NOTE: Not all function share the same 
			/// clock. (There are different base clocks) That's the reason why the next function After that 
			/// won't retrieve measurement data yet, but rather return I1_ErrorType.eDeviceNotReady. This is 
			/// by designer because there are EyeOneDevices which can detect when a measurement has to be done. 
			/// (iSis, EyeOne Pro) In this cases it should be avoided to interfere with that detection. 
			/// The Correct approach would be to call I1_IsMeasurementReady() every X ms until the function 
			/// returns Not '-1'. There DAA is needed you must this in the time frame given)
			/// </summary>
			/// <returns></returns>
			[DllImport("EyeOne.dll")]
			public static extern int I1_TriggerMeasurement();

			/// <summary>
			/// I1_GetTriStimulusメソッドの定義
			/// 
			/// Parameters:
			/// readData: pointer to an array, which should store the requested triStimulus values
			/// key: Must always be 0.
			/// Return: error code, see: I1_ErrorType
			/// 情報源不明
			/// Mean API: returns CIExyY color value in readData
			/// Necessary parameters:
			///		"Colorimetric.Observer" must be a valid value
			///		"Colorimetric.Illumination" must be a valid value
			///		"Colorimetric.DomObsWvl" must be a valid value - if the illumination type is eISIS
			/// In detail:
			///		I1_GetTriStimulus () returns the last measurement result in form of a tristimulus. 
			///		These tristimulus belong to either the illuminant, the white reference or the standard observer 
			///		according to the last I1_DoMeasurement (or actual white calibration for I1_Scantrans)
			///
			///		key is always set to 0 for Ibis until you use a sophisticated spectroradiometer
			///
			///		ibisMode: 
			///		The table below shows the calculations that relate to each of the ibisModes: 
			///		..........eIbis0									eIbisFast	eIbis1			eIbis3
			///		ro [%]....trans									trans		reflection		reflection
			///		Model fcn.m(wvl)..none								none		IL.spl(wvl)		IL.spl(wvl)
			///		Adfill...?ILmode..SingleChannel						Unknown		Unknown			Unknown
			///		O.Wasch.m(wvl)....O.Spl(wvl)						Unknown		O.Spl(wvl)		O.Spl(wvl)
			///		Color adapt.......16M								Unknown		16M				16M
			///		Color forming.....Direct mode with max.20bits		Unknown		Direct mode		Direct/Base mode
			///		Color space.......LAB-IL							Unknown		LAB-IL			LAB-IL
			///
			///		Keys required			Key								Values
			///		(not exhaustive)		
			///						"Colorimetric.Observer"					"TwoDegree", "TenDegree"
			///						"Colorimetric.Illumination"				"A", "C", "D50", "D55", "D65", "D75", 
			///																"Emission"
			///						"Colorimetric.DomObsWvl"				380.0f &lt;= wvl &lt;= 828.0f
			/// </summary>
			/// <param name="readData"></param>
			/// <param name="key"></param>
			/// <returns></returns>
			[DllImport("EyeOne.dll")]
			public static extern int I1_GetTriStimulus(float[] readData, int key);
		}
	}

	/// <summary>
	/// EyeOne Probe用メソッド
	/// </summary>
	public class EyeOne : IProbe {
		/// <summary>
		/// With 0 ms, Sleep(0) only gives up the rest of the thread's time slice.
		/// </summary>
		private const int waitmsec = 0;		// background waitのつもり
		/// <summary>
		/// Each EyeOne owns its own wrapper and therefore its own lock object.
		/// </summary>
		private EyeOneWrapperDll eyeone;	// 非Static
		private int offset_x3;				// mini Eye one用のx3,y3,Y オフセット補正値
		private int offset_y3;
		private int offset_Y;
		private bool need_calibration;
		private int average_number;

		/// <summary>
		/// value is the number of readings read() averages. It must be at least 1: with 0 the array
		/// is empty and the integer division at the end throws DivideByZeroException.
		/// </summary>
		public EyeOne(int value) {
			this.eyeone = new EyeOneWrapperDll();
			average_number = value;
			need_calibration = true;
		}

		public void setOffset(int ofsx3, int ofsy3, int ofsY) {
			offset_x3 = ofsx3;
			offset_y3 = ofsy3;
			offset_Y = ofsY;
		}

		/// <summary>
		/// EyeOne初期化処理
		/// 
		/// IsConnect設定
		/// 分光輝度計：単発発光モードの設定
		/// 発光系：発光モードの設定
		/// 表色系：CIExyY 表色系 xy値に最も近い LuvとuvはおおよそのYはCD/m2 に設定
		/// </summary>
		/// <returns></returns>
		public bool init() {
			// Options are applied only while the probe is connected, and init() returns false
			// without touching the DLL otherwise.
			if (eyeone.IsConnect()) {
				// 単発モード
				eyeone.SetSingleEmissionMode();
				// illuminantを発光モードへ設定
				eyeone.SetIlluminationKey();
				// 表色系CIExyY設定
				eyeone.SetColorSpaceKey();
				return true;
			}
			return false;
		}

		/// <summary>
		/// EyeOne接続確認
		/// </summary>
		/// <returns></returns>
		public bool isConnected() {
			return eyeone.IsConnect();
		}

		public void Close() {
			// なにもしない
		}

		public int getWait() {
			return waitmsec;
		}

		public bool calibrate() {
			// Returns false both when the probe is disconnected and when I1_Calibrate returns a
			// non-zero code.
			if (eyeone.Calibrate()) {
				return true;
			} else {
				return false;
			}
		}

		public int read(ref CIExyY xyY) {
			// Holds one slot per reading, and the slots are averaged after all readings succeed.
			CIExyY[] ret = new CIExyY[average_number];
			for (int j = 0; j < average_number; ++j) {
				System.Threading.Thread.Sleep(waitmsec);		// 画面の輝度立ち上がり待ち
				ret[j] = new CIExyY();
				// The first failed trigger returns ILLEGAL_DATA and discards earlier readings. xyY
				// is then left unchanged.
				if (true == eyeone.TriggerMeasurement()) {
					float sx = 0, sy = 0, LY = 0;
					eyeone.GetTriStimulus(out sx, out sy, out LY);
					// Eye Oneで取得した値に、引数のofsを足す。丸め処理も入れてint型に格納
					ret[j].x4 = (int)(sx * 10000f + 0.5f) + (offset_x3 * 10);
					ret[j].y4 = (int)(sy * 10000f + 0.5f) + (offset_y3 * 10);
					// The Y offset is added in whole luminance units.
					ret[j].Y = LY + offset_Y;
				} else {
					// 計測できなかった
					return ProbeStatus.ILLEGAL_DATA;
				}
			}
			int sum_x, sum_y;
			float sum_Y;
			sum_x = 0;
			sum_y = 0;
			sum_Y = 0f;
			// 計算して返す
			for (int i = 0;  i < average_number; ++i) {
				sum_x += ret[i].x4;
				sum_y += ret[i].y4 ;
				sum_Y += ret[i].Y;
			}
			// Integer division truncates. Example: x4 readings 3130, 3131 and 3130 sum to 9391,
			// and 9391 / 3 gives 3130. Y uses float division and keeps its fraction.
			xyY.x4 = sum_x / average_number;
			xyY.y4 = sum_y / average_number;
			xyY.Y = sum_Y / average_number;
			return ProbeStatus.OK;
		}

		public string getMessageString(string situation) {
			// C# string == compares by value. Any situation not listed here gets an empty string.
			if (situation == global::SysaRia.Properties.Resources.GET_MESSAGE_CALIBRATE)
				return global::SysaRia.Properties.Resources.CALIBRATE_MESSAGE_EYEONE;
			else if (situation == global::SysaRia.Properties.Resources.GET_MESSAGE_INITERROR)
				return global::SysaRia.Properties.Resources.INITERROR_MESSAGE_EYEONE;
			else if (situation == global::SysaRia.Properties.Resources.GET_MESSAGE_CALIBRATERROR)
				return global::SysaRia.Properties.Resources.CALIBRATERROR_MESSAGE_EYEONE;
			return "";
		}

		public bool isButtonPushed() {
			return eyeone.IsKeyPressed();
		}

		/// <summary>
		/// Always null, so callers must handle a null probe type.
		/// </summary>
		public string getProbeType() {
			return null;
		}

		public bool needCalinration {
			get {
				return need_calibration;
			}
			set {
				need_calibration = value;
			}
		}
	}
}
