using System;
using System.Drawing;
using System.Collections.Generic;

using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform.Drawer;
using MelviRix.Platform;

namespace MelviRix.Graph.XY
{
	/// <summary>
	/// 波形表示クラス
	/// </summary>
	public class XYWave : GraphObj
	{
		/// <summary>
		/// 値を取得するチャネル
		/// </summary>
		private IChannel channel;

		/// <summary>
		/// 横軸
		/// </summary>
		private ValueXAxis xAxis;

		/// <summary>
		/// 縦軸
		/// </summary>
		protected YAxis yAxis;

		/// <summary>
		/// 次データフレーム番号（データ番号）
		/// </summary>
		protected long nextDataNo;

		/// <summary>
		/// When true, the newest segment is drawn as an arrow on top of the connected line.
		/// </summary>
		public bool IsIndicatorVisible { get; set; }

		/// <summary>
		/// 描画データの配列
		/// </summary>
		private List<Point> drawPointList = new List<Point>();

		/// <summary>
		/// 線の太さ
		/// </summary>
		protected int lineWidth = 1;

		/// <summary>
		/// 1 ライン当たりのデータ数
		/// </summary>
		// XY グラフでは時間軸がないので、連続データではないためライン表示はできない
		protected int dataPerLine = 1;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name='parent'>親オブジェクト</param>
		/// <param name='xAxis'>横軸</param>
		/// <param name='yAxis'>縦軸</param>
		public XYWave(GraphObj parent, ValueXAxis xAxis, YAxis yAxis) :
			base(parent)
		{
			this.xAxis = xAxis;
			this.yAxis = yAxis;
		}

		/// <summary>
		///  チャネルを設定する
		/// </summary>
		/// <param name="channel">データを取得するチャネル</param>
		public void SetChannel(IChannel channel)
		{
			this.channel = channel;
			// Cached points belong to the old channel, so they are dropped and reading starts
			// again from the new channel's origin.
			ClearDrawPoints();
		}

		/// <summary>
		/// 使用しているチャネルを取得する
		/// </summary>
		/// <returns>使用しているチャネル</returns>
		public IChannel GetChannel()
		{
			return channel;
		}

		/// <summary>
		/// 縦軸を設定する
		/// </summary>
		public void SetYAxis(YAxis axis)
		{
			yAxis = axis;
		}

		/// <summary>
		/// 縦軸を取得する
		/// </summary>
		/// <returns>縦軸</returns>
		public YAxis GetYAxis()
		{
			return yAxis;
		}

		/// <summary>
		/// データを消去して、再描画する
		/// </summary>
		public void UpdateYAxis()
		{
			ClearDrawPoints();
		}

		/// <summary>
		/// 指定番号のサンプリング値、データステータス、アラームを取得する
		/// </summary>
		/// <param name='no'>番号</param>
		/// <param name='data'>サンプリング値</param>
		/// <param name='status'>データステータス</param>
		/// <param name='alarm'>アラーム</param>
		public void GetData(long no, out double data, out DataStatus status, out byte alarm)
		{
			if (channel != null)
			{
				channel.GetData(no, out data, out status, out alarm);
			}
			else
			{
				data = 0;
				status = DataStatus.FormatError;
				alarm = 0;
			}
		}

		/// <summary>
		/// 縦軸のデータから Y座標 を取得する
		/// </summary>
		/// <param name='data'>データ</param>
		/// <param name='status'>データステータス</param>
		/// <returns>Y座標</returns>
		public int GetY(double data, ref DataStatus status)
		{
			return yAxis.GetY(data, ref status);
		}

		/// <summary>
		/// 波形を描画する
		/// </summary>
		/// <param name='dc'>デバイスコンテキスト</param>
		public override void DrawPrivate(object dc)
		{
			if (xAxis != null)
			{
				// An empty list covers both first draw and a cleared cache, so the points are
				// rebuilt from nextDataNo before drawing.
				if (drawPointList.Count <= 0)
				{
					UpdateDrawPoints();
				}
				DrawDataPoints(dc);
			}
		}

		/// <summary>
		/// レイアウトを実行する
		/// </summary>
		public override void ArrangePrivate()
		{
			base.ArrangePrivate();
			// A layout change moves the pixel mapping, so cached points are dropped and rebuilt on
			// the next draw.
			ClearDrawPoints();
		}

		/// <summary>
		/// クリッピング矩形を取得する
		/// </summary>
		/// <param name='rect'>クリッピング矩形の格納場所</param>
		public override void GetClipRect(out Rectangle rect)
		{
			parent.GetClipRect(out rect);
		}

		/// <summary>
		/// 波形の線幅を設定する
		/// </summary>
		/// <param name="lineWidth">線の太さ</param>
		public void SetLineWidth(int lineWidth)
		{
			this.lineWidth = lineWidth;
		}

		/// <summary>
		/// 描画用データ配列を更新する
		/// </summary>
		/// <returns><c>true</c> 描画用データを更新した, <c>false</c> 更新しなかった</returns>
		public bool UpdateDrawPoints()
		{
			bool result = false;

			if (channel != null)
			{
				long dataTopNo = this.channel.GetOriginNo();
				long dataNum = this.channel.GetNextNo();
				Point origin = new Point();
				parent.GetOrigin(out origin);
				// Points are built only from samples added since the last update; if nothing new
				// has come in, the result is false.
				if (this.nextDataNo < dataNum)
				{
					for (long n = this.nextDataNo; n < dataNum; n++)
					{
						DataStatus status = DataStatus.Normal;
						double data = 0;
						byte alarm = 0;
						channel.GetData(n, out data, out status, out alarm);

						// X comes from the sample's offset from the channel origin. For example,
						// origin 100 and n = 103 give GetX(3).
						int x = xAxis.GetX((int)(n - dataTopNo)) + origin.X;
						// The extra pixel moves each point down by one, keeping it aligned with
						// the grid drawn by the screen.
						int y = yAxis.GetY(data, ref status) + origin.Y + 1;

						// Samples whose status is not Normal, after the Y mapping too, are
						// skipped, so gaps are bridged by a straight segment.
						if (status == DataStatus.Normal)
						{
							// 描画点が同一の場合は追加しない
							if (drawPointList.Count != 0)
							{
								int lastX = drawPointList[drawPointList.Count - 1].X;
								int lastY = drawPointList[drawPointList.Count - 1].Y;
								// A sample that maps to the same pixel as the last kept point adds
								// nothing, so the list grows only with visible movement.
								if (lastX == x && lastY == y)
								{
									continue;
								}
							}
							drawPointList.Add(new Point(x, y));
						}
					}
					// The counter advances past every read sample, skipped ones included, so none
					// is read twice.
					this.nextDataNo = dataNum;
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// 描画用のポイントデータを消去する
		/// </summary>
		public void ClearDrawPoints()
		{
			drawPointList.Clear();
			if (channel != null)
			{
				// Reading restarts at the channel origin, not at zero, so samples already dropped
				// from the channel are never requested.
				this.nextDataNo = this.channel.GetOriginNo();
			}
			else
			{
				this.nextDataNo = 0;
			}
		}

		/// <summary>
		/// 波形を描画する
		/// </summary>
		/// <param name='dc'>ターゲットコンテキスト</param>
		private void DrawDataPoints(object dc)
		{
			if (channel == null)
			{
				return;
			}

			if (drawPointList.Count > 0)
			{
				// Two or more points make a line; a single point is drawn as one pixel.
				if (drawPointList.Count > 1)
				{
					// 連結線を描画する
					DrawIF.DrawLines(dc, drawPointList.ToArray(), this.ForeColor, lineWidth);

					//  波形にインジケータを表示する部分
					if (IsIndicatorVisible)
					{
						// The arrow runs from the second-to-last point to the last one, marking
						// the newest direction of travel.
						DrawIF.DrawSingleArrowLine(dc, drawPointList[drawPointList.Count - 2], drawPointList[drawPointList.Count - 1], ForeColor, lineWidth, 5);
					}
				}
				else if (drawPointList.Count == 1)
				{
					//  単一データは点を打つ
					Point point = drawPointList[drawPointList.Count - 1];
					DrawIF.FillRectangle(dc, ForeColor, new Rectangle(point.X, point.Y, 1, 1));
				}
			}
		}
	}
}
