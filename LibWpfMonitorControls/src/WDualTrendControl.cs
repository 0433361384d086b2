/*
 * Stacks two trend views, trendMain and trendSub, in one WPF control and keeps them in step. Setup
 * gives both views the same data provider and group, each with its own display setting, and shows
 * only the main view; ShowSubTrend reveals the sub view, halves the layout and links the X ranges
 * of the two views. Most commands go to the view that has focus, tracked in focusTrendIndex (0 for
 * main, any other value for sub), while marks, timers, limit and update modes go to both views.
 * The main display setting is shared state: zoom calls and the automatic Y-range check write into
 * it and then reapply it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelviRix.Graph.Trend;
using MelviRix.Data.Core;
using System.IO;
using System.Windows.Threading;

namespace MelviRix.WPF.Controls.Monitor {
	/// <summary>
	/// WDualTrendControl.xaml の相互作用ロジック
	/// </summary>
	public partial class WDualTrendControl : UserControl {

		/// <summary>
		/// データプロバイダ
		/// </summary>
		private IDataProvider dataProvider;

		/// <summary>
		/// メイントレンド設定
		/// </summary>
		private DisplaySetting mainDisplaySetting;

		/// <summary>
		/// サブトレンド設定
		/// </summary>
		private DisplaySetting subDisplaySetting;

		/// <summary>
		/// トレンドにフォーカスがあるかどうか
		/// </summary>
		private int focusTrendIndex = -1;

		/// <summary>
		/// グループ番号
		/// </summary>
		private int groupIndex;

		/// <summary>
		/// フォーカスのあるトレンド番号を返します。
		/// </summary>
		public int FocusTrendIndex {
			// This is -1 until Setup sets it to 0, and 0 or 1 after that. Methods that route by
			// focus send every value other than 0, including -1, to the sub view.
			get { return focusTrendIndex; }
		}

		/// <summary>
		/// サブトレンドが表示されているか返します。
		/// </summary>
		public bool IsSubTrendVisible {
			get { return trendSub.Visibility == Visibility.Visible; }
		}

		/// <summary>
		/// 自動Yズームの有無
		/// </summary>
		bool yZoomAuto;

		/// <summary>
		/// メイン・サブカーソル連動用EventHandler
		/// </summary>
		TrendCursorChangedEvent mainTrendCursorChangedEvent;
		/// <summary>
		/// These are kept in fields so that SetLinkMode can remove the same delegate instances it
		/// added.
		/// </summary>
		TrendCursorChangedEvent subTrendCursorChangedEvent;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public WDualTrendControl() {
			InitializeComponent();
			focusTrendIndex = -1;
			groupIndex = 0;

			// Each handler mirrors a cursor move onto the other view, but only while that view is
			// shown. SetLinkMode is the only place that subscribes them.
			mainTrendCursorChangedEvent = (s, cursorA, cursorB) => {
				if (trendSub.Visibility == Visibility.Visible) {
					trendSub.UpdateCursor(cursorA, cursorB);
				}
			};
			subTrendCursorChangedEvent = (s, cursorA, cursorB) => {
				if (trendMain.Visibility == Visibility.Visible) {
					trendMain.UpdateCursor(cursorA, cursorB);
				}
			};

			// Marks activated in main are re-raised through this control's MarkActivated, which is
			// read each time a mark fires, so handlers attached later still run.
			trendMain.MarkActivated += (s, e) => {
				if (this.MarkActivated != null) {
					MarkActivated(s, e);
				}
			};
			// Copies main's current handler list into sub, so a mark activated in either view
			// reaches this control's MarkActivated.
			trendSub.MarkActivated = trendMain.MarkActivated;

			// trendMainの値が変化したとき、mainDisplaySetting, subDisplaySettingのMarkListにも値を足す
			trendMain.MarkValueChanged += (s, e) => {
				if (mainDisplaySetting != null) {
					MarkBase mb = s as MarkBase;
					if (mb != null) {
						mainDisplaySetting.AddMark(mb.GetDataMark());
					}
				}
				if (subDisplaySetting != null) {
					MarkBase mb = s as MarkBase;
					if (mb != null) {
						subDisplaySetting.AddMark(mb.GetDataMark());
					}
				}
			};
			// Sub receives main's handler, so mark changes made in sub also update both settings.
			trendSub.MarkValueChanged += trendMain.MarkValueChanged;

			// Only main's view-range changes are re-raised outward here, with trendMain as the
			// sender; ShowSubTrend wires up sub's range event.
			trendMain.ViewRangeChangedEvent += (rangeA, rangeB) => {
				OnViewRangeChanged(trendMain, rangeA, rangeB);
			};
		}

		/// <summary>
		/// セットアップ
		/// </summary>
		/// <param name="dataProvider">データプロバイダ</param>
		/// <param name="mainSetting">メイン表示設定</param>
		/// <param name="subSetting">サブ表示設定</param>
		public void Setup( IDataProvider dataProvider, DisplaySetting mainSetting, DisplaySetting subSetting, int groupIndex ) {
			this.dataProvider = dataProvider;
			this.mainDisplaySetting = mainSetting;
			this.subDisplaySetting = subSetting;
			this.groupIndex = groupIndex;

			trendMain.Setup( dataProvider, mainDisplaySetting, groupIndex );
			trendMain.Visibility = Visibility.Visible;
			trendSub.Setup( dataProvider, subDisplaySetting, groupIndex );
			// The sub view starts out collapsed until ShowSubTrend reveals it.
			trendSub.Visibility = Visibility.Collapsed;
			// Focus is set to 0 before OnTrendFocused runs, so that call sees no change and
			// neither paints the border nor raises TrendFocusChanged. That is why the border is
			// drawn explicitly next.
			focusTrendIndex = 0;
			OnTrendFocused( trendMain, null );
			ShowFocusTrendBorder();
		}


		public void FinalizeControl() {
			trendMain.FinalizeControl();
			trendSub.FinalizeControl();
		}
		#region メソッド


		/// <summary>
		/// 値リセット
		/// </summary>
		public void Reset() {
			trendMain.Reset();
			trendSub.Reset();
		}


		/// <summary>
		/// メイントレンドの表示設定更新
		/// </summary>
		/// <param name="setting">表示設定</param>
		/// <param name="flush">フラッシュするかどうか</param>
		public void UpdateMainDisplaySetting( DisplaySetting setting, bool flush = true ) {
			// Uses the group index that Setup saved.
			trendMain.UpdateSetting( setting, groupIndex, flush );
		}


		/// <summary>
		/// サブトレンドの表示設定更新
		/// </summary>
		/// <param name="setting">表示設定</param>
		/// <param name="flush">フラッシュするかどうか</param>
		public void UpdateSubDisplaySetting( DisplaySetting setting, bool flush = true ) {
			trendSub.UpdateSetting( setting, groupIndex, flush );
		}


		/// <summary>
		/// データを更新する
		/// </summary>
		/// <param name="flush">再描画</param>
		public void UpdateData( bool flush = true ) {
			// CheckYAxis widens the scales inside mainDisplaySetting in place. When it changes
			// anything, that same object is reapplied so the new Y range is in place before the
			// data is drawn. The sub view is redrawn only while it is visible.
			if( yZoomAuto && CheckYAxis() ) {
				// Yレンジ更新
				UpdateMainDisplaySetting( mainDisplaySetting, flush );
			}
			trendMain.UpdateData( flush );
			if( trendSub.Visibility == Visibility.Visible ) {
				trendSub.UpdateData( flush );
			}
		}


		/// <summary>
		/// タイマスタート
		/// </summary>
		public void Start() {
			trendMain.Start();
			trendSub.Start();
		}


		/// <summary>
		/// タイマストップ
		/// </summary>
		public void Stop() {
			trendMain.Stop();
			trendSub.Stop();
		}

		/// <summary>
		/// ヒストリモードの設定
		/// </summary>
		/// <param name="history">ヒストリトレンドかどうか</param>
		public void SetHistoryMode( bool history ) {
			// Main reapplies its setting only when the mode actually changes; sub just takes the
			// new flag without a reapply.
			if( trendMain.IsHistoryWave != history ) {
				trendMain.IsHistoryWave = history;
				trendMain.UpdateSetting( mainDisplaySetting, groupIndex, true );
			}

			trendSub.IsHistoryWave = history;
		}


		/// <summary>
		/// 最大スケールの設定
		/// </summary>
		public void SetMaxScale( int mainTrendMaxScale, int subTrendMaxScale ) {
			trendMain.SetMaxScale( mainTrendMaxScale );
			trendSub.SetMaxScale( subTrendMaxScale );
		}


		/// <summary>
		/// サブトレンド表示の設定
		/// </summary>
		/// <param name="show">表示する場合はtrue</param>
		public void ShowSubTrend( bool show=false ) {
			if( show ) {
				// Xレンジの連動メソッドをセットする
				trendMain.RangeChangedEvent = ( rangeA, rangeB ) => {
					trendSub.SetViewStartDataNo( rangeA );
				};
				trendSub.ViewRangeChangedEvent = ( rangeA, rangeB ) => {
					trendMain.UpdateRangePos( rangeA, rangeB );
				};
			}
			else {
				trendMain.RangeChangedEvent = null;
				trendSub.ViewRangeChangedEvent = null;
			}

			trendSub.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
			AutoLayout();

			// Queued at ContextIdle priority, which is below render priority, so it runs after the
			// new visibility and sizes have been laid out. Main's cursors are copied to sub only
			// when both are set (>= 0), and sub then zooms to them. When hiding, start and end
			// stay at -1 and are passed to main's UpdateRangePos unchanged.
			this.Dispatcher.BeginInvoke( new Action( () => {
				// サブトレンドのカーソル、レンジをメイントレンドにあわせる
				long cursorA = -1, cursorB = -1;
				trendMain.GetCursor( out cursorA, out cursorB );

				if( cursorA >= 0 && cursorB >= 0 ) {
					trendSub.UpdateCursor( cursorA, cursorB );
					trendSub.AutoZoomXAxis( true );
				}

				long start = -1, end = -1;
				if( show ) {
					trendSub.GetViewRange( out start, out end );
				}
				trendMain.UpdateRangePos( start, end );

				// レンジ内にマーク表示を移動するために描画を更新する
				trendSub.UpdateSetting( subDisplaySetting, groupIndex, true );
			} ), System.Windows.Threading.DispatcherPriority.ContextIdle, null );
		}

		/// <summary>
		/// 連動モードの設定
		/// </summary>
		/// <param name="link">連動する場合true</param>
		public void SetLinkMode( bool link ) {
			// Each call with true adds one more subscription and each call with false removes one,
			// so calls must be paired or cursor moves get mirrored more than once.
			if( link ) {
				trendMain.CursorChangedEvent += mainTrendCursorChangedEvent;
				trendSub.CursorChangedEvent += subTrendCursorChangedEvent;
			}
			else {
				trendMain.CursorChangedEvent -= mainTrendCursorChangedEvent;
				trendSub.CursorChangedEvent -= subTrendCursorChangedEvent;
			
			}
		}


		/// <summary>
		/// フォーカスのあるトレンドのXズームインを実行する
		/// </summary>
		public void ZoomIn() {
			// Focus 0 means the main view; every other value, including -1 before Setup, means the
			// sub view. The focus-based methods below all route this way.
			if( focusTrendIndex == 0 ) {
				trendMain.ZoomIn();
			}
			else {
				trendSub.ZoomIn();
			}
		}


		/// <summary>
		/// フォーカスのあるトレンドのXズームアウトを実行する
		/// </summary>
		public void ZoomOut() {
			if( focusTrendIndex == 0 ) {
				trendMain.ZoomOut();
			}
			else {
				trendSub.ZoomOut();
			}
		}


		/// <summary>
		/// フォーカスのあるトレンドのXズームオートを実行する
		/// </summary>
		/// <param name="useCursor">カーソル使用</param>
		public void ZoomAuto( bool useCursor = true ) {
			if( focusTrendIndex == 0 ) {
				trendMain.AutoZoomXAxis( useCursor );
				int scale = trendMain.GetScale();
				// Main's resulting scale is written back into dataPerLine, so later reapplies of
				// mainDisplaySetting, such as the one in UpdateData, keep this zoom. Sub's setting
				// is not updated.
				mainDisplaySetting.groups[groupIndex].dataPerLine = scale;
			}
			else {
				trendSub.AutoZoomXAxis( useCursor );
			}
		}


		/// <summary>
		/// フォーカスのあるトレンドのXズームスケールを変更する
		/// </summary>
		/// <param name="scale">変更するデータ数</param>
		public void SetZoom( int scale ) {
			if( focusTrendIndex == 0 ) {
				trendMain.SetZoom( scale );
				// The scale is stored for the main view only, as in ZoomAuto.
				mainDisplaySetting.groups[groupIndex].dataPerLine = scale;
			}
			else {
				trendSub.SetZoom( scale );
			}
		}


		/// <summary>
		/// Zボタンの自動モードの設定
		/// </summary>
		/// <param name="auto">Zボタンの自動処理を行う場合はtrue</param>
		public void SetZoomAutoMode( bool auto ) {
			if( auto ) {
				// When main reports data outside its view, it zooms out by itself; sub has no such
				// hook here.
				trendMain.DataOutOfView = ( sender, args ) => {
					trendMain.ZoomOut();
				};
			}
			else {
				trendMain.DataOutOfView = null;
			}
		}


		/// <summary>
		/// フォーカスのあるトレンドのスケールを返す
		/// </summary>
		/// <returns>スケールの値</returns>
		public int GetScale() {
			int retScale = 1;
			if( focusTrendIndex == 0 ) {
				retScale = trendMain.GetScale();
			}
			else {
				retScale = trendSub.GetScale();
			}
			return retScale;
		}


		/// <summary>
		/// フォーカスのあるトレンドのYズームインを実行する
		/// </summary>
		public void ZoomInY() {
			if( focusTrendIndex == 0 ) {
				trendMain.ZoomInYAxis();
			}
			else {
				trendSub.ZoomInYAxis();
			}
		}


		/// <summary>
		/// フォーカスのあるトレンドのYズームアウトを実行する
		/// </summary>
		public void ZoomOutY() {
			if( focusTrendIndex == 0 ) {
				trendMain.ZoomOutYAxis();
			}
			else {
				trendSub.ZoomOutYAxis();
			}
		}


		/// <summary>
		/// Yズーム・自動モードの設定
		/// </summary>
		/// <param name="auto">Yズームの自動処理を行う場合はtrue</param>
		public void SetYZoomAutoMode( bool auto ) {
			yZoomAuto = auto;
		}


		/// <summary>
		/// Yズーム対象の波形を指定する
		/// </summary>
		/// <param name="waveNo">対象とする波形no</param>
		public void SetActiveYAxisNo( int waveNo ) {
			if( focusTrendIndex == 0 ) {
				trendMain.SetActiveWaveNo( waveNo );
			}
			else {
				trendSub.SetActiveWaveNo( waveNo );
			}
		}

		/// <summary>
		/// Yズーム対象の波形を指定する
		/// </summary>
		/// <param name="trendNo">対象とするトレンド番号</param>
		/// <param name="waveNo">対象とする波形no</param>
		public void SetActiveYAxisNo( int trendNo, int waveNo ) {
			// The view is chosen by trendNo instead of by focus; any non-zero number means the sub
			// view.
			if( trendNo == 0 ) {
				trendMain.SetActiveWaveNo( waveNo );
			}
			else {
				trendSub.SetActiveWaveNo( waveNo );
			}
		}

		/// <summary>
		/// フォーカスのあるトレンドのYゾーンを指定する
		/// </summary>
		/// <param name="zone">Yゾーン</param>
		public void SetYAxisZone( TrendZone zone ) {
			if( focusTrendIndex == 0 ) {
				trendMain.SetYAxisZone( zone );
			}
			else {
				trendSub.SetYAxisZone( zone );
			}
		}


		/// <summary>
		/// 波形の線の太さ指定する
		/// </summary>
		/// <param name="lineSize">波形の太さ</param>
		public void SetLineSize( TrendLineSize lineSize ) {
			if( focusTrendIndex == 0 ) {
				trendMain.SetLineWidth( lineSize );
			}
			else {
				trendSub.SetLineWidth( lineSize );
			}
		}

		/// <summary>
		/// カーソルを削除する
		/// </summary>
		public void HideCursor() {
			if( focusTrendIndex == 0 ) {
				trendMain.HideCursor();
			}
			else {
				trendSub.HideCursor();
			}
		}


		/// <summary>
		/// カーソルボックスを表示するか設定する
		/// </summary>
		/// <param name="visible">カーソルボックスを表示ならばtrue</param>
		public void ShowCursorValue( bool visible ) {
			trendMain.ShowCursorValue( visible );
			trendSub.ShowCursorValue( visible );
		}


		/// <summary>
		/// 描画するカーソル位置を返す
		/// </summary>
		/// <param name="cursorA">Aカーソル位置</param>
		/// <param name="cursorB">Bカーソル位置</param>
		public void GetCursor( out long cursorA, out long cursorB ) {
			cursorA = -1;
			cursorB = -1;
			if( focusTrendIndex == 0 ) {
				trendMain.GetCursor( out cursorA, out cursorB );
			}
			else {
				trendSub.GetCursor( out cursorA, out cursorB );
			}
		}


		/// <summary>
		/// カーソルを描画する
		/// </summary>
		/// <param name="cursorA">Aカーソル位置</param>
		/// <param name="cursorB">Bカーソル位置</param>
		public void UpdateCursor( long cursorA, long cursorB ) {
			// Main always gets the cursors, while sub gets them only when shown, the same rule
			// UpdateData uses.
			trendMain.UpdateCursor( cursorA, cursorB );
			if( trendSub.Visibility == Visibility.Visible ) {
				trendSub.UpdateCursor( cursorA, cursorB );
			}
		}


		/// <summary>
		/// Xレンジの制限設定
		/// </summary>
		/// <param name="limit">Xレンジをデータのあるところまでしか広げないならtrue</param>
		public void SetLimitMode( bool limit ) {
			trendMain.SetLimitMode( limit );
			trendSub.SetLimitMode( limit );
		}


		/// <summary>
		/// マークの追加
		/// </summary>
		/// <param name="mark">マーク</param>
		public void AppendMark( DataMark mark ) {
			// Every overload adds the same mark to both views, so their mark lists stay identical.
			trendMain.AppendMark( mark.MarkNo, mark.groupMask, mark.dataNo, mark.label, true );
			trendSub.AppendMark( mark.MarkNo, mark.groupMask, mark.dataNo, mark.label, true );
		}


		/// <summary>
		/// マークの追加
		/// </summary>
		/// <param name="markNo">マーク番号</param>
		/// <param name="mark">マーク</param>
		public void AppendMark( int markNo, string mark ) {
			// The group mask has one bit per group, so groupIndex 3 gives 1 << 3 = 8. This
			// overload passes no data number.
			trendMain.AppendMark( markNo, 1L << groupIndex, mark, true );
			trendSub.AppendMark( markNo, 1L << groupIndex, mark, true );
		}

		public void AppendMark( int markNo, long dataNo, string mark ) {
			trendMain.AppendMark( markNo, 1L << groupIndex, dataNo, mark, true );
			trendSub.AppendMark( markNo, 1L << groupIndex, dataNo, mark, true );
		}
		public void AppendMark( int markNo, long group, long dataNo, string mark, bool flush=true ) {
			//常にメインとサブのマークを一致させる
			trendMain.AppendMark( markNo, group, dataNo, mark, flush );
			trendSub.AppendMark( markNo, group, dataNo, mark, flush );
		}

		public void UpdateMark( MarkBase mark, long dataNo, string param ) {
			trendMain.UpdateMark( mark, dataNo, param );
			trendSub.UpdateMark( mark, dataNo, param );
		}

		/// <summary>
		/// 指定データ範囲を削除
		/// </summary>
		public void DeleteMark( long start, long end ) {
			trendMain.DeleteMark( start, end );
			trendSub.DeleteMark( start, end );
		}


		/// <summary>
		/// 表示の更新モードを設定する
		/// </summary>
		/// <param name="mode">表示の更新モード</param>
		public void SetUpdateMode( UpdateMode mode ) {
			trendMain.SetUpdateMode( mode );
			trendSub.SetUpdateMode( mode );
		}


		/// <summary>
		/// 表示されたトレンドのイメージを返す
		/// </summary>
		/// <returns>表示されたトレンドのイメージ</returns>
		public System.Drawing.Image GetImage() {
			// With the sub view hidden, the main image is returned as is. Otherwise the whole
			// control is rendered to a PNG at 96 dpi and decoded into a new Bitmap of that size.
			// Both view images are then painted onto it, main at the top and sub starting at
			// main's height. Any failure is written to the console, and whatever img holds at that
			// point is returned.
			System.Drawing.Image mainImg = GetMainTrendImage();
			System.Drawing.Image subImg = GetSubTrendImage();

			System.Drawing.Image img = mainImg;
			if( subImg != null ) {
				try {
					// このコントロールをキャプチャ
					var targetBitmap = new RenderTargetBitmap( (int)( ActualWidth ), (int)( ActualHeight ), 96, 96, PixelFormats.Pbgra32 );
					targetBitmap.Render( this );
					var encoder = new PngBitmapEncoder();
					encoder.Frames.Add( BitmapFrame.Create( targetBitmap ) );
					using( var stream = (Stream)new MemoryStream() ) {
						encoder.Save( stream );
						using( var streamImg = System.Drawing.Image.FromStream( stream ) ) {
							// Copied into a new Bitmap so the result does not depend on streamImg
							// or the stream, which are both disposed when these blocks end.
							img = new System.Drawing.Bitmap( streamImg );
						}
						using( var g = System.Drawing.Graphics.FromImage( img ) ) {
							g.DrawImage( mainImg, 0, 0 );
							g.DrawImage( subImg, 0, mainImg.Height );
						}
					}
				}
				catch( Exception ex ) {
					Console.WriteLine( ex.Message );
				}
			}
			return img;
		}
		public System.Drawing.Image GetMainTrendImage() {
			return trendMain.GetImage();
		}

		public System.Drawing.Image GetSubTrendImage() {
			System.Drawing.Image image = null;
			if( trendSub.Visibility == Visibility.Visible ) {
				image = trendSub.GetImage();
			}
			return image;
		}


		/// <summary>
		/// レイアウトを自動設定
		/// </summary>
		public void AutoLayout() {
			// Calls the size handler directly; the handler uses neither of its arguments, so
			// passing null is fine.
			UserControl_SizeChanged( this, null );
		}


		/// <summary>
		/// レンジ変更時のイベント
		/// </summary>
		public void OnViewRangeChanged( object sender, long rangeA, long rangeB ) {
			// Does nothing when there are no subscribers.
			if( ViewRangeChangedEvent != null ) {
				ViewRangeChangedEvent( sender, rangeA, rangeB );
			}
		}

		/// <summary>
		/// Yレンジを返す
		/// </summary>
		public void GetYAxisDisplayRange( int waveNo, out double yMin, out double yMax ) {
			yMin = 0;
			yMax = 0;
			if( focusTrendIndex == 0 ) {
				trendMain.GetYAxisDisplayRange( waveNo, out yMin, out yMax );
			}
			else {
				trendSub.GetYAxisDisplayRange( waveNo, out yMin, out yMax );
			}
		}

		#endregion


		#region イベント

		/// <summary>
		/// カーソル・フォーカスイベントハンドラ
		/// </summary>
		public TrendCursorChangedEvent CursorChangedEvent;
		public EventHandler TrendFocusChanged;
		public EventHandler MarkActivated;
		public EventHandler MarkValueChanged;
		public ViewRangeChangedHandler ViewRangeChangedEvent;

		private void UserControl_Loaded( object sender, RoutedEventArgs e ) {
			// Both views report cursor moves outward through the single CursorChangedEvent, with
			// the view itself as the sender so listeners can tell the two apart.
			trendMain.CursorChangedEvent += ( s, cursorA, cursorB ) => {
				if( CursorChangedEvent != null ) {
					CursorChangedEvent( s, cursorA, cursorB );
				}
			};
			trendSub.CursorChangedEvent += ( s, cursorA, cursorB ) => {
				if( CursorChangedEvent != null ) {
					CursorChangedEvent( s, cursorA, cursorB );
				}
			};
		}

		private void UserControl_SizeChanged( object sender, SizeChangedEventArgs e ) {
			// Counts the visible views. With the sub view shown, each view gets half the height,
			// and every view is 2 px narrower and shorter than its slot, so 800×600 with sub shown
			// gives two 798×298 views. Both views are sized even while sub is hidden.
			int trendNum = 1;
			if( trendSub.Visibility == Visibility.Visible ) {
				trendNum++;
			}

			// Layout is skipped until the control has a real size.
			if(  ActualWidth > 0 && ActualHeight > 0  ) {
				// レイアウト格納用のパネル
				int width = (int)( ActualWidth );
				int height = (int)( ActualHeight );
				trendPanel.Width = width;
				trendPanel.Height = height;

				if( trendNum == 2 ) {
					// トレンド表示範囲を、トレンド個数を見て調整
					height = height / 2;
				}
				if( width > 0 && height > 0 ) {
					trendMain.Width = ( width - 2 );
					trendMain.Height = ( height - 2 );
					trendSub.Width = ( width - 2 );
					trendSub.Height = ( height - 2 );
				}
			}
		}

		private void OnTrendFocused( object sender, RoutedEventArgs e ) {
			// Any sender other than trendMain counts as the sub view. The border update and
			// TrendFocusChanged (raised with null arguments) happen only when focus actually
			// changes.
			int tempFocusNo = focusTrendIndex;

			if( sender == trendMain ) {
				focusTrendIndex = 0;
			}
			else {
				focusTrendIndex = 1;
			}
			if( focusTrendIndex != tempFocusNo ) {
				ShowFocusTrendBorder();
				if( TrendFocusChanged != null ) {
					TrendFocusChanged( this, null );
				}
			}
		}


		/// <summary>
		/// Hides the cursor of the focused view and reports -1, -1 for both cursors, with that view
		/// as the sender.
		/// </summary>
		private void OnEraseCursor( object sender, RoutedEventArgs e ) {
			if( focusTrendIndex == 0 ) {
				trendMain.HideCursor();
				if( CursorChangedEvent != null ) {
					CursorChangedEvent( trendMain, -1, -1 );
				}
			}
			else {
				trendSub.HideCursor();
				if( CursorChangedEvent != null ) {
					CursorChangedEvent( trendSub, -1, -1 );
				}
			}
		}


		#endregion


		/// <summary>
		/// フォーカスのあるトレンドの外枠を強調表示する
		/// </summary>
		private void ShowFocusTrendBorder() {
			// Both borders are cleared first, so when focus is -1 neither one is highlighted.
			borderMain.BorderBrush = Brushes.Transparent;
			borderSub.BorderBrush = Brushes.Transparent;
			Brush focusBrush = new SolidColorBrush( Color.FromRgb( 0x66, 0xcc, 0xff ) );
			if( focusTrendIndex == 0 ) {
				borderMain.BorderBrush = focusBrush;
			}
			if( focusTrendIndex == 1 ) {
				borderSub.BorderBrush = focusBrush;
			}
		}

		/// <summary>
		/// Goes through every used wave in the main setting's group, reads its channel's min and
		/// max from the data provider, and widens scaleMin and scaleMax in place. The scales only
		/// grow, never shrink, and waves whose channel is null are skipped. Setup must have run
		/// first.
		/// </summary>
		bool CheckYAxis() {
			bool changed = false;
			GroupSetting groupSetting = mainDisplaySetting.groups[groupIndex];
			for( int waveIndex = 0; waveIndex < groupSetting.waves.Length; waveIndex++ ) {
				WaveSetting waveSetting = groupSetting.waves[waveIndex];
				if( waveSetting.use ) {
					int channelNo = (int)waveSetting.logicalChNo;
					IChannel channel = dataProvider.GetChannel( channelNo );
					if( channel != null ) {
						long time=0;
						double min = channel.GetMin( out time );
						double max = channel.GetMax( out time );
						// 現在のスケールを超えていたらスケールを広げる
						if( min < waveSetting.scaleMin ) {
							waveSetting.scaleMin = min;
							changed = true;
						}
						if( max > waveSetting.scaleMax ) {
							waveSetting.scaleMax = max;
							changed = true;
						}
					}
				}
			}
			return changed;
		}
	}
}
