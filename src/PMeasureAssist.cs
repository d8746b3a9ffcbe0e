/*
 * Holds the measurement types the probes share: CIExyY keeps chromaticity as integers scaled by
 * 10000 plus a float luminance, DetectStatus turns each luminance reading into one bit to
 * recognise a blinking bright and dark pattern, and ProbeStatus lists the integer codes read
 * returns.
 */
namespace SysaRia {
	#region xyY
	/// <summary>
	/// CIE xyY
	/// 
	/// xy: 10000倍した値をint型で保持
	/// Y : Luminance
	/// </summary>
	public class CIExyY {
		/// <summary>
		/// x4 is x times 10000 and x3 is x times 1000, so the x3 setter multiplies by 10 and its
		/// getter rounds half up: 3134 gives 313, 3135 gives 314.
		/// </summary>
		private int _x4, _y4;	// x4 = x3 * 10
		private float _Y;

		#region 初期化処理

		public CIExyY() {
			_x4 = 3130;
			_y4 = 3290;
			_Y = 100;
		}
		#endregion

		#region XYZ,xyY 操作。四捨五入誤差取扱
		// 引き算
		private int diff(int a, int b) {
			int x = a - b;
			if (x < 0)
				return -x;
			else
				return x;

		}
		#endregion

		#region アクセサ

		public int x4 {
			get {
				return _x4;
			}
			set {
				_x4 = value;
			}
		}

		public int y4 {
			get {
				return _y4;
			}
			set {
				_y4 = value;
			}
		}

		public int x3 {
			get {
				return (_x4 + 5) / 10;
			}
			set {
				_x4 = value * 10;
			}
		}

		public int y3 {
			get {
				return (_y4 + 5) / 10;
			}
			set {
				_y4 = value * 10;
			}
		}

		public float x {
			get {
				return (float)_x4 / 10000;
			}
			set {
				_x4 = (int)(value * 10000.0 + 0.5);	// Round Off
			}
		}

		public float y {
			get {
				return (float)_y4 / 10000;
			}
			set {
				_y4 = (int)(value * 10000.0 + 0.5);	// Round Off
			}
		}

		public float Y {
			get {
				return _Y;
			}
			set {
				_Y = value;
			}
		}

		// ファイルに書く
		public float writeY {
			get {
				// Keeps one decimal, rounding half up: 12.36 gives 124.1, truncated to 124,
				// returned as 12.4.
				int int_Y = (int)(_Y * 10 + 0.5);
				return ((float)int_Y) / 10;		// 小数点以下１桁
			}
		}
		#endregion

		#region 複合演算処理

		public CIExyY convertXYZToxyY(float X, float Y, float Z) {
			// x,y にはそのまま入れられない
			CIExyY xyY = new CIExyY();
			float XYZ = (X + Y + Z);
			// A zero sum, such as an all-dark reading, yields 0, 0, 0 instead of dividing by zero;
			// X=Y=Z=1 gives x4 (int)(3333.3+0.5) = 3333.
			if (0.0 != XYZ) {
				xyY.x4 = (int)(X / XYZ * 10000 + 0.5);
				xyY.y4 = (int)(Y / XYZ * 10000 + 0.5);
				xyY.Y = Y;
			} else {
				xyY.x = 0f;
				xyY.y = 0f;
				xyY.Y = 0f;
			}
			return xyY;
		}

		#endregion
	}
	#endregion

	#region DetectState：光センサでパターン検出判定
	/// <summary>
	/// DetectState：光センサでパターン検出判定
	/// 
	/// 計測ごとに1bitずつ記録する。
	/// bitY：輝度が閾値以上なら1、未満なら0。
	/// bitValid：計測結果が black 指定と合っていれば1。
	/// →末尾４つのbitValidがすべて1で、末尾４つのbitYが0b1010であればパターンと認識する。
	/// 
	/// </summary>
	#region class DetectStatus
	internal class DetectStatus {
		private const float threshold = 30f;	// 検出時の閾値
		// 状態
		public bool black;
		private int bitY;			// 輝度が閾値以上なら1
		private int bitValid;		// 白黒の記録の判別
		private bool patternDetected;	// パターン認識中状態
		#region 初期化
		public DetectStatus() {
			init();
		}
		public void init() {
			bitY = 0;
			bitValid = 0;
			// 最初のblinkで黒パターンが表示される。
			detected = false;
			black = true;
		}
		#endregion
		#region Status 操作メソッド

		public void blink() {
			black = !black;
		}

		public void set(float val, bool black) {
			// 輝度値が30以上であれば白パターン中、
			this.bitY <<= 1;
			this.bitValid <<= 1;
			if ( val >= threshold ) {
				// val の白
				if ( black ) {
					// black 指定のとき、検出結果有効。
					this.bitValid |= 1;
				}
				this.bitY |= 1;
			} else {
				if ( !black ) {
					// black 指定でないとき、検出結果有効。
					this.bitValid |= 1;
				}
			}
		}
		#endregion
		#region Property
		public bool detected {
			get {
				// 15はbit0b1111の意味。
				if ( false == patternDetected ) {
					// Latches true once the last four readings are all valid and read bright,
					// dark, bright, dark from oldest to newest; only init or the setter clears it.
					if ( 15 == (bitValid & 15) ) {
						if (10 == (bitY & 15)) {
							// 0b1010の時、
							patternDetected = true;
						}
					}
				}
				return patternDetected;
			}
			set {
				this.patternDetected = value;
			}
		}
		#endregion
	}
	#endregion
	#endregion

	#region ProbeStatus
	public class ProbeStatus {
		public const int OK					= 0;
		public const int NO_PROBE			= 1;
		public const int ILLEGAL_DATA		= 2;
		public ProbeStatus() {
		}

	}
	#endregion
}
