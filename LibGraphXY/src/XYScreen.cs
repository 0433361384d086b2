/*
 * Draws the plot area of an XY graph: its background, a shadowed border unless printing, and grid
 * lines from the parent XYGraph's X axis and the enclosing XYWaveForm's Y axes. It then draws its
 * XYWave children on top. Waves are looked up by number through GetChild with the XYWave type.
 * activeWaveNo picks the wave drawn last so it sits above the others. ArrangePrivate stretches
 * every wave over the screen's own bounds. The bulk methods pass line width, indicator visibility
 * and point updates to every XYWave child.
 */
using System;
using System.Drawing;

using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;

namespace MelviRix.Graph.XY
{
	/// <summary>
	/// スクリーンデータ描画クラス
	/// </summary>
	public class XYScreen : GraphGroup
	{
		/// <summary>
		/// 追加した波形のアクティブ波形
		/// </summary>
		/// <remarks>
		/// タグ波形を含まない波形の位置に相当する
		/// </remarks>
		protected int activeWaveNo;

		/// <summary>
		/// データプロバイダ
		/// </summary>
		protected IDataProvider dataProvider;

		/// <summary>
		/// 横軸の位置を設定、取得する
		/// </summary>
		public HorizontalAlignType HorizontalAlign { get; set; }

		/// <summary>
		/// ピンチジェスチャーで軸を操作したときに発生するイベント
		/// </summary>
		public EventHandler AxisWheeling;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name='parent'>親オブジェクト</param>
		public XYScreen(GraphObj parent = null)
			: base(parent) { }

		/// <summary>
		/// セットアップする
		/// </summary>
		/// <param name='dataProvider'>データプロバイダ</param>
		public void Setup(IDataProvider dataProvider)
		{
			this.dataProvider = dataProvider;
		}

		#region オーバーライドメソッド

		/// <summary>
		/// 描画する
		/// </summary>
		/// <param name='dc'>デバイスコンテキスト</param>
		public override void Draw(object dc)
		{
			if (Visible)
			{
				Rectangle clipRect;
				GetClipRect(out clipRect);
				// An empty clip rectangle means nothing is visible, so returning here skips the
				// waves as well as the background.
				if (clipRect.IsEmpty) { return; }

				DrawIF.SaveState(dc);
				Clip(dc, clipRect);

				// 自身を描画する
				DrawPrivate(dc);
				// The saved state is restored before the waves draw, so the screen's clip does not
				// carry over and each wave sets up its own drawing.
				DrawIF.RestoreState(dc);
				// 波形を描画する
				XYWave activeWave = null;
				// Children are visited from last to first, and the active wave is held back until
				// the loop ends. For example, with waves 0, 1 and 2 and activeWaveNo 1, the order
				// is 2, 0, then 1, so the active wave is always drawn on top.
				for (int i = children.Count - 1; i >= 0; i--)
				{
					var graph = children[i];
					if (graph is XYWave)
					{
						var wave = graph as XYWave;
						if (wave.Visible)
						{
							// The number comes from GetChildNo with the XYWave type, which is the
							// same numbering that GetActiveWave and SetActiveNo use.
							if (wave.GetChildNo(typeof(XYWave)) != activeWaveNo)
							{
								wave.Draw(dc);
							}
							else
							{
								activeWave = wave;
							}
						}
					}
				}
				if (activeWave != null)
				{
					activeWave.Draw(dc);
				}
			}
		}

		/// <summary>
		/// 背景を描画する
		/// </summary>
		/// <param name='dc'>ターゲットコンテキスト</param>
		public override void DrawPrivate(object dc)
		{
			Rectangle rect;
			GetLocation(out rect);

			DrawIF.FillRectangle(dc, BackColor, rect);

			Rectangle backRect = rect;
			// The rectangle grows one pixel on every side so the shadowed border falls just
			// outside the filled area. For example, (10,10) 100x50 becomes (9,9) 102x52.
			backRect.Inflate(1, 1);
			if (!this.isPrint)
			{
				DrawIF.DrawShadowedRect(dc, backRect, this.borderWidth, PColor.Black, PColor.LightGray);
			}

			//XYグラフ
			var parentGraph = (XYGraph)this.parent;
			//横軸グリッドを描画する
			if (parentGraph.XAxis != null)
			{
				parentGraph.XAxis.DrawGrid(dc, rect.Top, rect.Bottom, this.ForeColor);
			}
			//縦軸グリッドを描画する
			XYWaveForm waveForm = this.GetParent(typeof(XYWaveForm)) as XYWaveForm;
			ZoneType zone = waveForm.GetYAxisZone();
			int axisNo = waveForm.GetYAxisNum();
			int actPos = waveForm.GetActiveYAxisPosition();
			for (int j = 0; j < axisNo; j++)
			{
				var yAxis = waveForm.GetYAxis(j);
				if (yAxis.Visible)
				{
					// In the overlap zone every visible Y axis draws its grid. In other zones only
					// the axis at the active position draws one.
					if ((yAxis.position == actPos) || (zone == ZoneType.Orverlap))
					{
						yAxis.DrawGrid(dc, rect.Left, rect.Right, this.ForeColor);
					}
				}
			}
		}

		/// <summary>
		/// レイアウトを実行する
		/// </summary>
		public override void ArrangePrivate()
		{
			foreach (GraphObj graph in children)
			{
				if (graph is XYWave)
				{
					// Each wave covers the full screen rectangle. XYWave.ArrangePrivate then
					// clears its cached points, so a layout change makes the points be computed
					// again at the new size.
					graph.X = this.X;
					graph.Y = this.Y;
					graph.Width = this.Width;
					graph.Height = this.Height;
				}
			}
		}

		/// <summary>
		/// マウスが移動したときに実行される
		/// </summary>
		/// <param name='point'>マウスの座標</param>
		/// <param name='gesture'>ジェスチャーデータ</param>
		public override void MouseMove(Point point, Gesture gesture = null)
		{
			// ピンチジェスチャーの場合は縦軸を拡大、縮小する
			if (gesture != null && gesture is PinchGesture)
			{
				// A pinch raises AxisWheeling with null event data and is not passed to the base
				// class, so the normal mouse-move handling does not run for it.
				AxisWheeling?.Invoke(this, null);
			}
			else
			{
				base.MouseMove(point, gesture);
			}
		}
		#endregion

		#region パブリックメソッド

		/// <summary>
		/// タグアイテムを追加する
		/// </summary>
		/// <param name='xAxis'>横軸</param>
		/// <param name='yAxis'>縦軸</param>
		public void AddTagItem(ValueXAxis xAxis, YAxis yAxis)
		{
			// The tag wave is created hidden, so Draw skips it until SetVisible makes it visible.
			new XYWave(this, xAxis, yAxis).Visible = false;
		}

		/// <summary>
		/// 指定番号のチャネルを設定する
		/// </summary>
		/// <param name='no'>波形番号</param>
		/// <param name='channel'>チャネル</param>
		public void SetChannel(int no, IChannel channel)
		{
			// If GetChild does not give back an XYWave for this number, the pattern match fails
			// and the call does nothing. SetColor and SetVisible work the same way.
			if (GetChild(no, typeof(XYWave)) is XYWave dataWave)
			{
				dataWave.SetChannel(channel);
			}
		}

		/// <summary>
		/// 指定番号の色を設定する
		/// </summary>
		/// <param name='no'>波形番号</param>
		/// <param name='color'>表示色</param>
		public void SetColor(int no, PColor color)
		{
			if (GetChild(no, typeof(XYWave)) is XYWave dataWave)
			{
				dataWave.ForeColor = color;
			}
		}

		/// <summary>
		/// 指定番号の可視設定を設定する
		/// </summary>
		/// <param name='no'>波形番号</param>
		/// <param name='visible'>可視設定</param>
		public void SetVisible(int no, bool visible)
		{
			if (GetChild(no, typeof(XYWave)) is XYWave dataWave)
			{
				dataWave.Visible = visible;
			}
		}

		/// <summary>
		/// アクティブ波形を取得する
		/// </summary>
		/// <returns>アクティブ波形</returns>
		public XYWave GetActiveWave()
		{
			// Returns null when no XYWave has the stored number.
			return GetChild(activeWaveNo, typeof(XYWave)) as XYWave;
		}

		/// <summary>
		///  アクティブ波形の番号を設定する
		/// </summary>
		/// <param name="waveNo">追加された波形の番号</param>
		public void SetActiveNo(int waveNo)
		{
			// No range check is done here. If no wave matches the number, Draw simply draws every
			// visible wave in loop order.
			activeWaveNo = waveNo;
		}

		/// <summary>
		///  アクティブ波形の番号を取得する
		/// </summary>
		/// <returns>アクティブ波形の番号</returns>
		public int GetActiveNo()
		{
			return activeWaveNo;
		}

		/// <summary>
		/// 指定番号の波形を取得する
		/// </summary>
		/// <returns>波形</returns>
		/// <param name="no">指定番号</param>
		public XYWave GetWave(int no)
		{
			return GetChild(no, typeof(XYWave)) as XYWave;
		}

		/// <summary>
		/// 波形の線の太さを設定する
		/// </summary>
		/// <param name="lineWidth">線の太さ</param>
		public void SetLineWidth(int lineWidth)
		{
			for (int i = 0; i < children.Count; i++)
			{
				GraphObj graph = children[i];

				if (graph is XYWave)
				{
					((XYWave)graph).SetLineWidth(lineWidth);
				}
			}
		}

		/// <summary>
		///  描画用データを更新する
		/// </summary>
		/// <returns><c>true</c>, 描画用データを更新できた, <c>false</c> 更新できなかった</returns>
		public bool UpdateDrawPoints()
		{
			bool result = false;
			for (int i = 0; i < children.Count; i++)
			{
				GraphObj graph = children[i];

				// Every wave is updated and none is skipped. The result is true when at least one
				// wave took in new samples.
				if (graph is XYWave && ((XYWave)graph).UpdateDrawPoints())
				{
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// インジケータを表示するかどうかを設定する
		/// </summary>
		/// <param name="show">インジケータを表示するかどうか</param>
		public void ShowIndicator(bool show)
		{
			for (int i = 0; i < children.Count; i++)
			{
				GraphObj graph = children[i];
				// When the indicator is on, each wave draws an arrow on its last line segment, but
				// only if it has two or more points.
				if (graph is XYWave)
				{
					((XYWave)graph).IsIndicatorVisible = show;
				}
			}
		}
		#endregion
	}
}
