/*
 * Wraps a Windows Forms BarMonitor in a WPF user control: the constructor builds the monitor,
 * applies the shared trend colors, font size and scrollbar size, and puts it into
 * windowsFormsHost, and almost every public method then forwards to that monitor. The array
 * overload of UpdateData is the one with logic of its own: it converts the values to floats, picks
 * a rounded Y upper bound with CalcScaleMinMax, builds a two-wave display setting with
 * ConstructDisplaySetting (wave 0 is the index axis, wave 1 the values), then calls the monitor's
 * Setup followed by its UpdateData. FinalizeControl tears down the monitor and then its host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using MelviRix.Windows.Controls;
using MelviRix.Graph.Trend;
using MelviRix.Graph.Core;
using MelviRix.Data.Core;
using AxisType = MelviRix.Data.Core.AxisType;

namespace MelviRix.WPF.Controls.Monitor {
	/// <summary>
	/// Barコントロール
	/// </summary>
	public partial class WBarControl : System.Windows.Controls.UserControl, IMonitor {
		int groupNo;
		public int GroupNo {
			get { return groupNo; }
		}


		/// <summary>
		/// モニタ
		/// </summary>
		private BarMonitor monitor;

		/// <summary>
		/// 描画設定
		/// </summary>
		private DisplaySetting dispSetting;


		/// <summary>
		/// コンストラクタ
		/// </summary>
		public WBarControl() {
			// InitializeComponent has to run first, because it creates windowsFormsHost, which the
			// last line of the constructor fills with the monitor.
			InitializeComponent();
			monitor = new BarMonitor();
			monitor.SetColor(
				TrendDrawingConfig.Back,
				TrendDrawingConfig.Fore,
				TrendDrawingConfig.Grid,
				TrendDrawingConfig.Cursor,
				TrendDrawingConfig.Splitter,
				TrendDrawingConfig.Scroll,
				TrendDrawingConfig.mark,
				TrendDrawingConfig.Predict
				);
			monitor.SetFontSize( TrendDrawingConfig.FontSize );
			monitor.SetScrollbarSize( 12 );
			windowsFormsHost.Child = monitor;
		}

		public void FinalizeControl() {
			// The monitor is destroyed before the host that holds it as its child is disposed.
			monitor.Destroy();
			windowsFormsHost.DisposeManually();
		}

		/// <summary>
		/// 初期化
		/// </summary>
		public void Setup( string xTitle, List<string> valueTitleList, List<List<float>> valueList, DisplaySetting displaySetting, int groupNo ) {
			monitor.Setup( xTitle, valueTitleList, valueList, displaySetting, groupNo );
		}

		/// <summary>
		/// 任意のデータから、バー表示設定を構築する
		/// </summary>
		/// <param name="tags">値リスト</param>
		/// <param name="minX">X軸最小</param>
		/// <param name="maxX">X軸最大</param>
		/// <param name="minY">Y軸最小</param>
		/// <param name="maxY">Y軸最大</param>
		/// <returns>構築した表示設定</returns>
		public static DisplaySetting ConstructDisplaySetting( List<List<float>> tags, double minX, double maxX, double minY, double maxY, AxisType type = AxisType.LINER ) {
			// scale caps how many waves the loop configures, and labelNum is the number of wave
			// slots used per group; it is also passed twice to the DisplaySetting constructor.
			int scale = 2000;
			int labelNum = 50;
			LabelMode labelMode = LabelMode.HORIZONTAL_NOZONE;
			bool x_axis_hour = false;

			DisplaySetting setting = new DisplaySetting( labelNum, labelNum );
			setting.Initialize();
			setting.labelMode = labelMode;
			setting.timeMode = x_axis_hour ? 1 : 0;
			setting.showAlarm = false;

			// There is one wave per list in tags plus one extra wave at index 0 for the X axis.
			// Wave i goes to group j = i / 50 at slot k = i % 50, so i = 73 gives group 1, slot 23
			// and logical channel 74.
			for( int i = 0, count = tags.Count + 1; i < count && i < scale; i++ ) {
				int j = i / labelNum;
				int k = i - ( i / labelNum * labelNum );
				// The loop stops here, rather than indexing past the last group, when tags holds
				// more lists than the groups can take.
				if( j >= setting.groups.Length ) {
					break;
				}

				// Each group that is reached gets switched on and rewritten with the same values,
				// once for every wave placed in it.
				GroupSetting group = setting.groups[j];
				group.use = true;
				group.groupName = j.ToString();
				// 表示条件設定
				group.zoneMode = 3;
				group.dataPerLine = 1;
				group.cursorA = -1;
				group.cursorB = -1;
				group.viewStartDataNo = 0;

				WaveSetting wav = group.waves[k];
				wav.logicalChNo = i + 1;
				wav.use = true;
				// Only wave 0 gets the X range; every other wave shares the single Y range that is
				// passed in.
				wav.scaleMin = (i == 0) ? minX : minY;
				wav.scaleMax = (i == 0) ? maxX : maxY;
				wav.zoneMin = 0.0;
				wav.zoneMax = 100.0;
				wav.format = DigitFormat.DF_INT;
				wav.meterType = MeterType.NO;
				// The color and the Y-axis number follow the slot k, so waves in different groups
				// that share a slot also share a color.
				wav.color = GroupSetting.GetColor( k );

				wav.yAxis.no = (short)k;
				// 軸の種類
				wav.yAxis.type = type;
				wav.yAxis.titleMode = TitleMode.TitleOnly;
				wav.yAxis.title = "";
				wav.yAxis.tripUse[0] = wav.yAxis.tripUse[1] = wav.yAxis.tripUse[2] = wav.yAxis.tripUse[3] = false;
				wav.yAxis.frontChNo = -1;
				wav.yAxis.gridUse = false;
				wav.yAxis.gridValue = 1;

				// 非表示設定
				wav.monitorGroupNo = 1;
				wav.tagID = string.Empty;
			}
			return setting;
		}

		public void SetXAxisWaveIndex( int waveIndex ) {
			monitor.SetXAxisWaveIndex( waveIndex );
		}

		public void UpdateData( List<List<float>> valueList ) {
			monitor.UpdateData( valueList );
		}

		public void UpdateData( double[] values, bool isLogY ) {
			// Returning here also keeps Max and Min from running on an empty sequence, which would
			// throw.
			if( values.Length == 0 ) {
				return;
			}

			// floatに詰め替える
			List<float> value = new List<float>();
			foreach( double d in values ) {
				float f = (float)d;
				value.Add( f );
			}
			// This is the sample count. The X range below runs from 0 to count + 1, so 3 values
			// give an X range of 0 to 4.
			int maxIndex = value.Count;
			// Y軸最大最小値を算出する
			float scaleMax = value.Max();
			double scaleMin;
			double scaleMax2;
			// Only the upper result is used. The lower Y bound is fixed at 0 for a linear axis, or
			// at 0.1 for a log axis, because a log axis cannot show 0.
			CalcScaleMinMax( value.Min(), scaleMax, out scaleMin, out scaleMax2 );


			// データの見た目を整える
			List<List<float>> valueList = new List<List<float>>();
			valueList.Add( value );
			DisplaySetting setting;
			if( isLogY ) {
				setting = ConstructDisplaySetting( valueList, 0, maxIndex + 1, 0.1, scaleMax2, AxisType.LOG );
			}
			else {
				setting = ConstructDisplaySetting( valueList, 0, maxIndex + 1, 0, scaleMax2 );
			}
			//各種設定
			List<string> yLabel = new List<string>() { "" };
			// Setup receives the new setting before UpdateData runs, so the data is drawn on the
			// new scales. Group 0 is the only group the setting fills for two waves.
			monitor.Setup( "次数", yLabel, valueList, setting, 0 );
			monitor.UpdateData( valueList );
		}

		public void ClearData() {
			monitor.ClearData();
		}

		/// <summary>
		/// X軸端のデータ印刷の制限
		/// </summary>
		/// <param name="limit">描画範囲を制限するならtrue</param>
		public void SetLimitMode( bool limit ) {
			monitor.SetLimitMode( limit );
		}


		/// <summary>
		/// 現在表示中のトレンドを画像化して返す
		/// </summary>
		/// <returns>表示中のトレンドの画像</returns>
		public System.Drawing.Image GetImage() {
			return ( (GraphControl)monitor ).GetImage();
		}
		public bool SaveImage( string path ) {
			// Returns false when there is no image or when saving throws; the exception message is
			// written to the console and is not rethrown.
			bool bRet = false;
			Image image = GetImage();
			if( image != null ) {
				try {
					image.Save( path );
					bRet = true;
				}
				catch( Exception ex ) {
					Console.WriteLine( ex.Message );
				}
			}
			return bRet;
		}

		/// <summary>
		/// リセット
		/// </summary>
		public void Reset() {
			monitor.Reset();
		}

		/// <summary>
		/// 画像化
		/// </summary>
		public Bitmap PrintToImage( int bmWidth = 0, int bmHeight = 0 ) {
			return monitor.PrintToImage( bmWidth, bmHeight );
		}

		/// <summary>
		/// 表示している履歴グラフ（直近1ページ分）を印刷する。
		/// </summary>
		/// <param name="gr">Graphics</param>
		/// <param name="xScale">印刷対象の渡す</param>
		/// <param name="yScale">印刷対象の渡す</param>
		/// <param name="x">印刷対象の渡す</param>
		/// <param name="y">印刷対象の渡す</param>
		/// <param name="width">印刷対象の渡す</param>
		/// <param name="height">印刷対象の渡す</param>
		/// <param name="startNo">印刷開始位置</param>
		/// <param name="endNo">印刷終了位置</param>
		/// <param name="gridTime">グリッド時間[ms/div]</param>
		public void Print( Graphics gr, float xScale, float yScale, int x, int y, int width, int height, long startNo, long endNo, double gridTime, out long pageEndDataNo, bool printOut = true ) {
			monitor.Print( gr, xScale, yScale, x, y, width, height, startNo, endNo, gridTime, out pageEndDataNo, printOut );
		}

		/// <summary>
		/// 初期化
		/// </summary>
		/// <param name="dataProvider">データプロバイダ</param>
		/// <param name="setting">表示設定</param>
		/// <param name="groupNo">グループ番号</param>
		public void Setup( IDataProvider dataProvider, DisplaySetting setting, int groupNo ) {
		}

		/// <summary>
		/// タイマ開始
		/// </summary>
		public void Start() {
			monitor.Start();
		}

		/// <summary>
		/// タイマ終了
		/// </summary>
		public void Stop() {
			monitor.Stop();
		}

		/// <summary>
		/// データ更新
		/// </summary>
		/// <param name="flush">描画更新</param>
		public void UpdateData( bool flush = true ) {
			monitor.UpdateData( flush );
		}

		/// <summary>
		/// 表示設定更新
		/// </summary>
		/// <param name="setting">表示設定</param>
		/// <param name="groupNo">グループ番号</param>
		/// <param name="flush">更新するならtrue</param>
		public void UpdateSetting( DisplaySetting setting, int groupNo, bool flush = true ) {
			dispSetting = setting;
			monitor.UpdateSetting( setting, groupNo, flush );
		}

		/// <summary>
		/// カーソルを更新する
		/// </summary>
		/// <param name="cursorA">カーソルA位置</param>
		/// <param name="cursorB">カーソルB位置</param>
		public void UpdateCursor( long cursorA, long cursorB ) {
			monitor.UpdateCursor( cursorA, cursorB );
		}

		/// <summary>
		/// 表示の更新モードを設定する
		/// </summary>
		/// <param name="mode">表示の更新モード</param>
		public void SetUpdateMode( UpdateMode mode ) {
			monitor.SetUpdateMode( mode );
		}

		/// <summary>
		/// 現在の更新モードを返します。
		/// </summary>
		/// <returns>現在の更新モード</returns>
		public UpdateMode GetUpdateMode() {
			return monitor.GetUpdateMode();
		}

		/// <summary>
		/// 指定データ範囲をアラーム情報ともに再表示
		/// </summary>
		/// <param name="startNo"></param>
		/// <param name="endNo"></param>
		public void DrawAlarmAndData( long startNo, long endNo ) {
			monitor.DrawAlarmAndData( startNo, endNo );
		}

		/// <summary>
		/// min～maxの最適なグリッド値を求める
		/// </summary>
		/// <param name="min">最小値</param>
		/// <param name="max">最大値</param>
		/// <param name="scaleMin">最適な最小スケール値</param>
		/// <param name="scaleMax">最適な最大スケール値</param>
		static void CalcScaleMinMax( double min, double max, out double scaleMin, out double scaleMax ) {
			// Builds a range that is symmetric around a rounded center, with a half-span of two
			// 1-2-5 steps taken from (max - min) / 4. For min 0 and max 37, the step 9.25 rounds
			// up to 10 and the center 18.5 snaps to 20. The half-span is then 2 × 10 = 20, giving
			// 0 to 40, which covers the data, so no widening is needed.
			int grid_num = 5;	// グリッド数
			double middle = ( max + min ) / 2;	// 中心値
			double len = max - min;				// 中心から上限もしくは下限までの値
			double grid = 0;	// グリッド
			double kijun = 0, tmp_kijun = 0;
			double round = 0.5;


			// 最小値と最大値の差がない場合
			if( len < 1e-30 ) {
				if( middle == 0 ) {
					scaleMax = grid_num / 2;
					scaleMin = -grid_num / 2;
				}
				else {
					kijun = middle;
					int k = ( int )Math.Log10( Math.Abs( middle ) ) - 4;
					if( k > 30 ) {
						grid = 1e30;
					}
					else if( k < -30 ) {
						grid = 1e-30;
					}
					else {
						grid = 1 * Math.Pow( 10, k );
					}
					scaleMax = kijun + grid * grid_num / 2;
					scaleMin = kijun - grid * grid_num / 2;
				}
				return;
			}

			// 10の累乗倍で中心値/上限値/下限値に割り切れる一番大きな値を探す
			int i = 0;
			// grid = MaxGrid(アナログスケールの半目盛) / GridMaxNum(アナログスケールの目盛数)
			grid = len / ( grid_num - 1 );
			// These loops bring the step to a mantissa in [1, 10) and keep its power of ten in i,
			// so 0.035 becomes 3.5 with i = -2 and then rounds up to 5 × 10^-2.
			while( grid < 1 ) {
				grid *= 10.0;
				i--;
			}
			while( grid >= 10 ) {
				grid /= 10.0;
				i++;
			}
			if( grid <= 1 ) {
				grid = 1 * Math.Pow( 10, i );
			}
			else if( grid <= 2 ) {
				grid = 2 * Math.Pow( 10, i );
			}
			else if( grid <= 5 ) {
				grid = 5 * Math.Pow( 10, i );
			}
			else {
				grid = 1 * Math.Pow( 10, i + 1 );
			}

			// 基準値の算出
			if( middle != 0 ) {
				tmp_kijun = Math.Abs( grid * grid_num / middle );
				kijun = tmp_kijun;	// 変数の保存
				// Snaps the center to the nearest multiple of the step, with halves rounded away
				// from zero: the ±0.5 is added before the int cast, which truncates toward zero.
				// Ratios of 100000 steps or more keep the raw center, which keeps the int cast
				// well inside its range.
				if( Math.Abs( middle / grid ) < 100000 ) {
					if( middle < 0 ) {
						kijun = -round;
					}
					else {
						kijun = round;
					}
					kijun = ( int )( middle / grid + kijun ) * grid;	// 基準値として一番被害が少ない値を決定
				}
				else {
					kijun = middle;
				}
			}
			else {
				kijun = 0;
			}

			// レンジの算出
			if( max - kijun > kijun - min ) {
				len = max - kijun;
			}
			else {
				len = kijun - min;
			}

			// 上下限値の算出
			i = grid_num / 2;
			grid = grid * i;
			scaleMax = kijun + grid;
			scaleMin = kijun - grid;
			// 上下限値が範囲から外れているかチェック
			if( scaleMax < max || scaleMin > min ) {
				kijun = tmp_kijun * 2;
				grid *= 2;
				if( middle != 0 ) {
					// 基準値を求める
					if( Math.Abs( middle / grid * 4 ) < 100000 ) {
						if( middle < 0 ) {
							kijun = -round;
						}
						else {
							kijun = round;
						}
						kijun = ( int )( middle / grid * 4 + kijun ) * grid;	// 基準値として一番被害が少ない値を決定
					}
					else {
						kijun = middle;
					}
				}
				else {
					kijun = 0;
				}
				scaleMax = kijun + grid;
				scaleMin = kijun - grid;
				// 上下限値が範囲から外れているかチェック
				if( scaleMax < max || scaleMin > min ) {
					grid *= 2;
					scaleMax = kijun + grid;
					scaleMin = kijun - grid;
				}
			}
		}
	}
}
