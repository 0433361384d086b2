/*
 * A WPF user control that implements IMonitor by handing setup, start, stop, data refresh and
 * image capture to its child canvas, and that answers the canvas's callback hooks. Requests to
 * show an image, show a message, confirm or enter a number become modal dialogs owned by the
 * application main window. Requests to write a constant, start, stop or append a mark are passed
 * on to the host through the public Action fields. Setup has to run before UpdateData does
 * anything, because UpdateData checks the stored data provider.
 */
using MelviRix.Data.Core;
using MelviRix.Log;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;

using MelviRix.WPF.Controls;

namespace MelviRix.Test.Panel
{
	/// <summary>
	/// CustomizedMonitor.xaml 的交互逻辑
	/// </summary>
	public partial class CustomizedMonitor : UserControl, IMonitor
	{
		private IDataProvider dataProvider;

		/// <summary>
		/// Host hook for a canvas request to write a value to a tag number; while it is null the
		/// request is ignored.
		/// </summary>
		public Action<int, double> WriteConstAction;

		public Action StartAction;

		public Action StopAction;

		public Action<string> AppendMarkAction;

		public CustomizedMonitor()
		{
			InitializeComponent();
			//初始化图形相关操作处理
			canvas.ShowImageAction = (System.Drawing.Image image) =>
			{
				ImagePanel panel = new ImagePanel();
				panel.ShowImage(image);
				// The dialog size follows the image: a 640x480 image gives a 665x552 dialog.
				CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog(Application.Current.MainWindow, "图片", false, panel) { Width = image.Width + 25, Height = image.Height + 72 };
				dlg.ShowDialog();
			};
 
			canvas.ShowMessageAction = (string message) =>
			{
				Message.MessageDialog.ShowMessage(Application.Current.MainWindow, message);
			};

			// These lambdas read the public fields when they are invoked, not at construction, so
			// the host may assign the actions after the control is built.
			canvas.WriteConstAction = (int tagNo, double value) =>
			{
				this.WriteConstAction?.Invoke(tagNo, value);
			};

			canvas.StartAction = () =>
			{
				this.StartAction?.Invoke();
			};

			canvas.StopAction = () =>
			{
				this.StopAction?.Invoke();
			};

			canvas.AppendMarkAction = (string mark) =>
			{
				this.AppendMarkAction?.Invoke(mark);
			};

			canvas.ConfirmAction = (string message) =>
			{
				return Message.MessageDialog.ShowMessageWithConfirm(Application.Current.MainWindow, message);
			};

			// The input panel starts with the current value and its min and max limits.
			canvas.InputValueAction = (double value, double min, double max) =>
			{
				InputValuePanel panel = new InputValuePanel()
				{
					MinValue = min,
					MaxValue = max,
					OutputValue = value
				};

				CustomWindow.CustomDialog dlg = new CustomWindow.CustomDialog(Application.Current.MainWindow, "输出", true, panel) { Width = (325), Height = (138) };
				var result = dlg.ShowDialog();
				double? output = null;
				// Only a confirmed dialog (ShowDialog returning true) yields a value; cancelling
				// or closing returns null to the canvas.
				if (result == true)
				{
					output = panel.OutputValue;
				}

				return output;
			};
		}

		public void SetupDefineFile(string fileName)
		{
			this.canvas.LoadSetting(fileName);
		}

		public System.Drawing.Image GetImage()
		{
			return this.canvas.GetImage();
		}

		/// <summary>
		/// Returns false instead of throwing: any exception from capturing or saving the image,
		/// including a null image, is logged and swallowed.
		/// </summary>
		public bool ExportBmp(string fullPath)
		{
			bool result = false;

			try
			{
				var img = this.GetImage();

				img.Save(fullPath);

				result = true;
			}
			catch (Exception ex)
			{
				LogWriter.Instance.WriteToLog(ex);
			}

			return result;
		}

		public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting, int groupNo)
		{
			// Kept so that UpdateData can tell whether Setup has been called.
			this.dataProvider = dataProvider;
			canvas.Setup(dataProvider, displaySetting);
		}

		public void Start()
		{
			canvas.Start();
		}

		public void Stop()
		{
			canvas.Stop();
		}

		public void UpdateCursor(long cursorA, long cursorB)
		{
		}

		public void UpdateData(bool flush = true)
		{
			// Before Setup the provider is null and the refresh is skipped.
			if (this.dataProvider != null)
			{
				canvas.UpdateData(flush);
			}
		}

		public void UpdateSetting(DisplaySetting setting, int groupNo, bool flush = true)
		{
		}
	}
}
