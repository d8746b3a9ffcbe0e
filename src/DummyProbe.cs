/*
 * Stands in for a measuring probe without hardware: read waits waitmsec (zero), then fills in a
 * fixed chromaticity of x3 313, y3 329 with Y 100 and returns OK, while init, calibrate,
 * isConnected and isButtonPushed return false and every message lookup yields an empty string.
 */
namespace SysaRia {
	public class DummyProbe : IProbe {

		private const int waitmsec = 0;		// background waitのつもり

		private int offset_x3;				// mini Eye one用のx3,y3,Y オフセット補正値
		private int offset_y3;
		private int offset_Y;
		private bool need_calibration;
		private int average_number;

		public DummyProbe(int value) {
			need_calibration = true;
			average_number = value;
		}

		public void setOffset(int ofsx3, int ofsy3, int ofsY) {
			offset_x3 = ofsx3;
			offset_y3 = ofsy3;
			offset_Y = ofsY;
		}

		public void Close() {
			// なにもしない
		}

		public bool init() {
			return false;
		}

		public int getWait() {
			return waitmsec;
		}

		public bool calibrate() {
			return false;
		}

		public int read(ref CIExyY xyY) {
			// With waitmsec at zero, Sleep(0) only gives up the rest of the thread's time slice.
			System.Threading.Thread.Sleep(waitmsec);		// 画面の輝度立ち上がり待ち

			// アーキタイプ
			xyY.x3 = 313;
			xyY.y3 = 329;
			xyY.Y = 100f;

			return ProbeStatus.OK;
		}

		public string getMessageString(string situation) {
			if (situation == global::SysaRia.Properties.Resources.GET_MESSAGE_CALIBRATE)
				return "";
			return "";
		}

		public bool isButtonPushed() {
			return false;
		}

		public bool isConnected() {
			return false;
		}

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
