/*
 * Declares what any probe must offer: setup, offsets, calibration, an xyY reading with a status
 * code, button and link polling, messages, a wait time and closing.
 */
namespace SysaRia
{
	public interface IProbe
	{
		/** 初期化 **/
		bool init();

		void setOffset(int ofsx3, int ofsy3, int ofsY);

		/** キャリブレーション **/
		bool calibrate();

		/** 測定 **/
		int read(ref CIExyY xyY);

		/** ボタンが押されたか **/
		bool isButtonPushed();

		/** メッセージを取得 **/
		string getMessageString(string situation);

		/** 測定した時のウェイト期間を返す **/
		int getWait();

		/** 終了 **/
		void Close();

		/** 接続確認 **/
		bool isConnected();

        bool needCalinration
        {
            get;
            set;
        }

        string getProbeType();
    }
}
