/*
 * Shows a list of picture files as tabs, each a Windows Forms panel hosted in WPF with the image
 * as a zoomed background. It also builds a Windows Forms Chart in code, which callers fill with
 * left-axis and right-axis series and save as JPEG. The pictures list, the tab items and
 * picModifiedTime share one index per picture, so Setup and ClearGroupPicture change them
 * together. While the control is visible a one-second timer reloads the selected picture when its
 * file's write time advances. A double-click or the edit button opens the selected picture in
 * mspaint and raises PanelErrorEvent if that fails.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms.Integration;
using System.Windows.Markup;
using System.Windows.Media;
using Newtonsoft.Json;
using MelviRix.Log;
using Color = System.Drawing.Color;
using Panel = System.Windows.Forms.Panel;
using Size = System.Drawing.Size;
using SystemColors = System.Windows.SystemColors;
using Timer = System.Windows.Forms.Timer;
using UserControl = System.Windows.Controls.UserControl;

namespace MelviRix.Monitor
{
	/// <summary>
	/// WXYGraphPanel.xaml の相互作用ロジック
	/// </summary>
	public partial class WXYGraphPanel : UserControl
	{
		/// <summary>
		/// Built entirely in code; every series method writes to its first chart area, and
		/// SaveChartBitmap renders it to a file.
		/// </summary>
		private Chart chart;
		/// <summary>
		/// Read each time a series is created, so SetChartType affects only series added after it;
		/// until then it holds the enum's default value.
		/// </summary>
		private SeriesChartType chartType;
		/// <summary>
		/// The list given to Setup; entry i belongs to tab i and to picModifiedTime[i].
		/// </summary>
		private List<XYGraphInfo> pictures;
		public string PanelTitle { get; set; }
		/// <summary>
		/// Started and stopped by UserControl_IsVisibleChanged; each tick calls UpdatePicture.
		/// </summary>
		private Timer picUpdateTimer;
		/// <summary>
		/// Last write time seen for each tab's file, DateTime.MinValue when the file was missing at
		/// Setup; UpdatePicture compares the file's current time against it to decide on a reload.
		/// </summary>
		private List<DateTime> picModifiedTime = new List<DateTime>();
		/// <summary>
		/// Raised by OpenBitmap when the editor fails to start; with no subscriber the failure is
		/// not reported here.
		/// </summary>
		public XYGraphPanelErrorErrorHappendHandler PanelErrorEvent;

		#region Consturctor/Initialize method

		public WXYGraphPanel()
		{
			this.PanelTitle = "XYGraph Panel";
			InitializeComponent();
			// Makes this control's properties, such as PanelTitle, the binding source for the
			// XAML.
			this.DataContext = this;
			this.tabControlPicture.SizeChanged += tabControlPicture_SizeChanged;


			// Created stopped; it only starts when the visibility handler sees Visible.
			picUpdateTimer = new Timer();
			picUpdateTimer.Interval = 1000;
			picUpdateTimer.Tick += (sender, args) =>
									{
										UpdatePicture();
									};

			// Axis settings go through ChartAreas[0] and AddLeftSeries clears all series, so this
			// placeholder series is replaced by the first real data.
			chart = new Chart();
			chart.ChartAreas.Add(new ChartArea("ChartArea1"));
			chart.Legends.Add(new Legend("Legend1"));
			chart.Location = new System.Drawing.Point(26, 51);
			chart.Name = "chart";

			var series1 = new Series();
			series1.ChartArea = "ChartArea1";
			series1.Legend = "Legend1";
			series1.Name = "Series1";
			chart.Series.Add(series1);
			chart.Size = new Size(463, 306);
			chart.TabIndex = 1;
			chart.Text = "chart1";
		}

		/// <summary>
		/// Replaces all tabs with one per entry, in order, so a tab's index is also the index into
		/// pictures and picModifiedTime. A missing file still gets a tab with no image and MinValue
		/// as its time, so while that tab is selected the timer loads the file once it appears.
		/// </summary>
		public void Setup(List<XYGraphInfo> pictures)
		{
			this.pictures = pictures;

			this.ClearGroupPicture();

			foreach (XYGraphInfo lPicturePath in pictures)
			{
				var host = new WindowsFormsHost();
				host.Margin = new Thickness(20);

				var panel = new Panel();
				panel.Dock = DockStyle.Fill;
				DateTime modifiedTime = DateTime.MinValue;

				if (File.Exists(lPicturePath.picPath))
				{
					panel.BackgroundImage = LoadBitmap(lPicturePath.picPath);
					panel.BackgroundImageLayout = ImageLayout.Zoom;

					var fileInfo = new FileInfo(lPicturePath.picPath);
					modifiedTime = fileInfo.LastWriteTime;
				}

				// The handler ignores which panel fired and opens whatever picture the selected
				// tab maps to.
				panel.DoubleClick += (sender, args) =>
									{
										var picInfo = GetFocusPicture();
										if (picInfo != null)
										{
											this.OpenBitmap(picInfo.picPath);
										}
									};

				host.Child = panel;

				var tabItem = new TabItem();
				tabItem.Content = host;

				// Example: a null or empty title with picPath C:\img\a.png gives the header "a".
				if (lPicturePath.title != null && lPicturePath.title.Length > 0)
				{
					tabItem.Header = lPicturePath.title;
				}
				else
				{
					tabItem.Header = Path.GetFileNameWithoutExtension(lPicturePath.picPath);
				}

				this.tabControlPicture.Items.Add(tabItem);
				// Added in the same loop as the tab, which keeps the two lists index-aligned.
				picModifiedTime.Add(modifiedTime);
			}

			// Selecting tab 0 lets GetFocusPicture return the first picture at once; with an empty
			// list nothing is selected and it returns null.
			if (this.tabControlPicture.Items.Count > 0)
			{
				this.tabControlPicture.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// The numeric value is cast directly, so each CharType member must equal the
		/// SeriesChartType member it stands for; it takes effect only for series added later.
		/// </summary>
		public void SetChartType(CharType chartType)
		{
			this.chartType = (SeriesChartType) chartType;
		}

		#endregion

		#region Series setup

		/// <summary>
		/// Sets the X minimum and the left Y range with major and minor grid spacing, then
		/// delegates to the six-argument overload; when omitted, yMin is 0, yMax 20000, grid 1000
		/// and subGrid 500.
		/// </summary>
		public void AddLeftSeries(string xAxisTitle, string yAxisTitle,
								List<double> xValues, List<List<double>> yValues,
								List<string> yValueNames, List<Color> yValueColors,
								double xMin, double yMin = 0, double yMax = 20000, double grid = 1000, double subGrid = 500)
		{
			this.chart.ChartAreas[0].AxisX.Minimum = xMin;
			this.chart.ChartAreas[0].AxisY.Maximum = yMax;
			this.chart.ChartAreas[0].AxisY.Minimum = yMin;
			this.chart.ChartAreas[0].AxisY.Interval = grid;
			this.chart.ChartAreas[0].AxisY.MinorGrid.Interval = subGrid;

			this.AddLeftSeries(xAxisTitle, yAxisTitle,
						xValues, yValues, yValueNames, yValueColors);
		}  


		/// <summary>
		/// Sets only the X-axis interval before delegating; the axis ranges keep whatever earlier
		/// calls set.
		/// </summary>
		public void AddLeftSeries(string xAxisTitle, string yAxisTitle,
								List<double> xValues, List<List<double>> yValues,
								List<string> yValueNames, List<Color> yValueColors, double xGrid)
		{
			this.chart.ChartAreas[0].AxisX.Interval = xGrid;

			this.AddLeftSeries(xAxisTitle, yAxisTitle,
						xValues, yValues, yValueNames, yValueColors);
		}

		/// <summary>
		/// 左側Y軸にデータを追加する(最終的に呼ばれるメソッド)
		/// </summary>
		public void AddLeftSeries(string xAxisTitle, string yAxisTitle,
								List<double> xValues, List<List<double>> yValues,
								List<string> yValueNames, List<Color> yValueColors)
		{
			// Row yValues[i] is drawn with yValueNames[i] and yValueColors[i] and must hold at
			// least xValues.Count values, or indexing throws.
			this.chart.ChartAreas[0].AxisX.Title = xAxisTitle;
			this.chart.ChartAreas[0].AxisY.Title = yAxisTitle;

			this.chart.ChartAreas[0].AxisY.MinorGrid.Enabled = true;
			this.chart.ChartAreas[0].AxisY.LabelStyle.Format = string.Format("0.00");
			this.chart.ChartAreas[0].AxisX.LabelStyle.Format = string.Format("0.00");

			var seriesCount = yValues.Count;
			// Removes all series, right-axis ones too, so AddRightSeries must come after this call
			// to show both axes.
			this.chart.Series.Clear();
			// Becomes true at the first drawable point in any series; stays false for empty input.
			bool isValidPoint = false;

			for (var i = 0; i < seriesCount; i++)
			{
				var seriesName = yValueNames[i];
				var series = this.chart.Series.Add(seriesName);

				series.YAxisType = AxisType.Primary;
				series.ChartType = chartType;
				series.Color = yValueColors[i];
				series.BorderWidth = 3;

				for (int j = 0; j < xValues.Count; j++)
				{
					var point = new DataPoint(xValues[j], yValues[i][j]);

					// A NaN in either coordinate turns the point into a gap, and that coordinate
					// is then set to 0 so the chart never holds NaN. Example: x = [1, NaN] and y =
					// [[5, 7]] give (1,5) drawn and an empty point at (0,7).
					point.IsEmpty = double.IsNaN(xValues[j]) || double.IsNaN(yValues[i][j]);

					if (double.IsNaN(point.XValue)) point.XValue = 0;
					if (double.IsNaN(point.YValues[0])) point.YValues[0] = 0;

					if (!isValidPoint && !point.IsEmpty) isValidPoint = true;

					series.Points.Add(point);
				}
			}

			// If every point was NaN, or there were no points, the chart ends up with no series
			// rather than all-empty ones.
			if (!isValidPoint)
			{
				this.chart.Series.Clear();
			}
		}

		/// <summary>
		/// 右側Y軸にデータを追加する(最終的に呼ばれるメソッド)
		/// </summary>
		public void AddRightSeries(string yAxisTitle,
						List<double> xValues, List<List<double>> yValues,
						List<string> yValueNames, List<Color> yValueColors,
						double yMin = 0, double yMax = 20000, double grid = 1000, double subGrid = 500)
		{
			// Configures the secondary Y axis with the same defaults as the left overload.
			this.chart.ChartAreas[0].AxisY2.Title = yAxisTitle;
			this.chart.ChartAreas[0].AxisY2.Maximum = yMax;
			this.chart.ChartAreas[0].AxisY2.Minimum = yMin;
			this.chart.ChartAreas[0].AxisY2.Interval = grid;
			this.chart.ChartAreas[0].AxisY2.MinorGrid.Enabled = true;
			this.chart.ChartAreas[0].AxisY2.MinorGrid.Interval = subGrid;
			this.chart.ChartAreas[0].AxisY2.LabelStyle.Format = string.Format("0.00");
			this.chart.ChartAreas[0].AxisX.LabelStyle.Format = string.Format("0.00");

			var seriesCount = yValues.Count;
			// Replaces earlier right-axis series only; left-axis series from AddLeftSeries are
			// kept.
			RemoveRightSeries();
			bool isValidPoint = false;

			for (var i = 0; i < seriesCount; i++)
			{
				var seriesName = yValueNames[i];
				var series = this.chart.Series.Add(seriesName);

				series.YAxisType = AxisType.Secondary;
				series.ChartType = chartType;
				series.Color = yValueColors[i];

				for (int j = 0; j < xValues.Count; j++)
				{
					var point = new DataPoint(xValues[j], yValues[i][j]);

					// Same gap rule as the left axis: a NaN coordinate becomes 0 and the point is
					// marked empty.
					point.IsEmpty = double.IsNaN(xValues[j]) || double.IsNaN(yValues[i][j]);

					if (double.IsNaN(point.XValue)) point.XValue = 0;
					if (double.IsNaN(point.YValues[0])) point.YValues[0] = 0;

					if (!isValidPoint && !point.IsEmpty) isValidPoint = true;

					series.Points.Add(point);
				}
			}

			// When no point was valid, only this call's right-axis series are dropped and the left
			// axis stays intact.
			if (!isValidPoint)
			{
				RemoveRightSeries();
			}
		}

		// Only the right-axis series go, so the left-axis series stay on the chart.
		private void RemoveRightSeries()
		{
			// Walks backward so RemoveAt doesn't shift series that are not yet checked.
			for (var k = this.chart.Series.Count - 1; k >= 0; k--)
			{
				if (this.chart.Series[k].YAxisType == AxisType.Secondary)
				{
					this.chart.Series.RemoveAt(k);
				}
			}
		}

		/// <summary>
		/// グラフを画像に保存する
		/// </summary>
		public bool SaveChartBitmap(string path, int width, int height)
		{
			// Returns false and logs the exception if resizing or saving fails; the chart keeps
			// the new width and height afterwards, and the file is always JPEG whatever its
			// extension.
			bool result = false;
			try
			{
				this.chart.Width = width;
				this.chart.Height = height;
				this.chart.SaveImage(path, ImageFormat.Jpeg);

				result = true;
			}
			catch (Exception e)
			{
				LogWriter.Instance.WriteToLog(e);
			}
			return result;
		}
		#endregion

		#region Private method

		/// <summary>
		/// Checks the Visibility property, so polling runs only while this control is set Visible
		/// and stops otherwise.
		/// </summary>
		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.Visibility == Visibility.Visible)
			{
				this.picUpdateTimer.Start();
			}
			else
			{
				this.picUpdateTimer.Stop();
			}
		}

		private void tabControlPicture_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Resizes every tab's host, not just the selected one, so switching tabs shows a host
			// that already fits.
			foreach (TabItem item in this.tabControlPicture.Items)
			{
				var host = item.Content as WindowsFormsHost;

				if (host != null)
				{
					// Leaves room for the 20 px host margin on each side. Below 40 px the size
					// is held at zero.
					host.Width = System.Math.Max(0, this.tabControlPicture.ActualWidth - 40);
					host.Height = System.Math.Max(0, this.tabControlPicture.ActualHeight - 40);
				}
			}
		}

		/// <summary>
		/// Opens the selected tab's picture in the external editor; does nothing when no picture is
		/// selected.
		/// </summary>
		private void OnBtnEditPicture(object sender, RoutedEventArgs e)
		{
			var picInfo = GetFocusPicture();
			if (picInfo != null)
			{
				this.OpenBitmap(picInfo.picPath);
			}
		}

		private XYGraphInfo GetFocusPicture()
		{
			XYGraphInfo item = null;

			// Returns null with no pictures, with no selection (index -1) or with an index past
			// the list.
			if (this.pictures != null && this.pictures.Count > 0 && this.tabControlPicture.SelectedIndex >= 0 && this.tabControlPicture.SelectedIndex < pictures.Count)
			{
				item = this.pictures[this.tabControlPicture.SelectedIndex];
			}
			return item;
		}

		private DateTime GetFocusPictureModifiedTime()
		{
			// Has no bounds check. Callers reach it only after GetFocusPicture returned non-null,
			// which proves the index is in range, and Setup gave picModifiedTime one entry per
			// tab.
			return this.picModifiedTime[this.tabControlPicture.SelectedIndex];
		}

		private void ClearGroupPicture()
		{
			// Clears both together so the tabs and recorded times stay index-aligned for the next
			// Setup.
			tabControlPicture.Items.Clear();
			picModifiedTime.Clear();
		}

		private void UpdatePicture()
		{
			// Only the selected tab is checked; another tab is refreshed after it becomes selected
			// and a tick sees a newer write time.
			var picInfo = GetFocusPicture();

			if (picInfo != null)
			{
				var modifiedTime = GetFocusPictureModifiedTime();

				var fileInfo = new FileInfo(picInfo.picPath);

				// Only a strictly later write time triggers a reload; an unchanged file costs one
				// FileInfo lookup per tick.
				if (fileInfo.LastWriteTime > modifiedTime)
				{
					var host = (this.tabControlPicture.SelectedItem as TabItem).Content as WindowsFormsHost;

					var panel = host.Child as Panel;
					panel.BackgroundImage = LoadBitmap(picInfo.picPath);
					// If LoadBitmap returned null the image is cleared, yet the stored time still
					// advances, so the load is retried only after the next write.
					this.picModifiedTime[this.tabControlPicture.SelectedIndex] = fileInfo.LastWriteTime;
				}
			}
		}

		/// <summary>
		/// ビットマップを読み込む（ファイルをロックしないようにバイト配列を介して読み込む。）
		/// </summary>
		private static Bitmap LoadBitmap(string path)
		{
			Bitmap bitmap = null;

			// Reading all the bytes into memory releases the file when the using blocks end, so
			// another process can overwrite it while the image is shown.
			if (File.Exists(path))
			{
				try
				{
					using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
					{
						using (BinaryReader binaryReader = new BinaryReader(fileStream))
						{
							// The MemoryStream is left undisposed; a GDI+ Bitmap built from a
							// stream needs that stream for its lifetime.
							bitmap = new Bitmap(new MemoryStream(binaryReader.ReadBytes((int) fileStream.Length)));
						}
					}
				}
				catch (Exception e)
				{
					LogWriter.Instance.WriteToLog(e);
				}
			}
			// Null when the file is missing or couldn't be read or decoded, with the error logged
			// in the latter case.
			return bitmap;
		}

		/// <summary>
		/// Starts mspaint.exe with the path in quotes so a path with spaces stays one argument, and
		/// passes delay 0 so it returns as soon as the idle wait ends.
		/// </summary>
		private void OpenBitmap(string imageFile)
		{
			// 図ファイルを開く
			if (!StartApp("mspaint.exe", "\"" + imageFile + "\"", 0))
			{
				// Reached when StartApp returns false; the event fires only if a handler is
				// attached.
				if (this.PanelErrorEvent != null)
				{
					PanelErrorEvent.Invoke(this, XYGraphPanelError.OpenBimapFileError);
				}
			}
		}

		/// <summary>
		/// Blocks the calling thread for up to 5000 ms in WaitForInputIdle plus delay ms of sleep,
		/// where delay defaults to 1000. Returns true once the process started and both waits
		/// finished; any exception is logged and gives false.
		/// </summary>
		private bool StartApp(string fileName, string arguments, int delay = 1000)
		{
			bool result = false;

			try
			{
				Process p = Process.Start(new ProcessStartInfo(fileName, arguments));

				// Process.Start can return null without throwing, and that counts as failure.
				if (p != null)
				{
					// WaitForInputIdle throws for a process with no graphical interface, which
					// lands in the catch and returns false even though the process started.
					p.WaitForInputIdle(5000); // input する応答を待つ
					Thread.Sleep(delay);
					result = true;
				}
			}
			catch (Exception e)
			{
				LogWriter.Instance.WriteToLog(e);
			}
			return result;
		}

		#endregion
	}
}
