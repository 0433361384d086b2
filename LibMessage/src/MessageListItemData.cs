/*
 * Wraps one InstantMessage as a list row for WPF binding. Each property derives a view value from
 * the message on every read: an icon from its type, a colour from its code, a short time stamp,
 * and text with the code appended. Icons and the default colour come from the application's first
 * merged resource dictionary, so that dictionary must exist when a property is read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelviRix.Message
{
	public class MessageListItemData
	{
		private InstantMessage message;

		public System.Windows.Media.ImageSource MessageImage
		{
			get
			{
				ImageSource image;

				// Each known type maps to a fixed resource key, and any other type gets no icon.
				if (message.Type == InstantMessageType.System)
				{
					image = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["computer_16"]).ImageSource;
				}
				else if (message.Type == InstantMessageType.Test)
				{
					image = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["test_16_100"]).ImageSource;
				}
				else if (message.Type == InstantMessageType.Bench)
				{
					image = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["table_16"]).ImageSource;
				}
				else if (message.Type == InstantMessageType.Device)
				{
					image = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["device_16"]).ImageSource;
				}
				else if (message.Type == InstantMessageType.Project)
				{
					image = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["project_16"]).ImageSource;
				}
				else if (message.Type == InstantMessageType.Folder)
				{
					image = ((ImageBrush)Application.Current.Resources.MergedDictionaries[0]["folder_16"]).ImageSource;
				}
				else
				{
					image = null;
				}

				return image;
			}
		}

		public Brush MessageBrush
		{
			get
			{
				Brush foreColor = null;

				// Alarm, error and shortage codes show red, and alarm-off and recovery codes show
				// green.
				if (message.Code == InstantMessageCode.IMTrailTimeup			||
					message.Code == InstantMessageCode.IMDiskNotEnough			||
					message.Code == InstantMessageCode.IMTestAlarmOn			||
					message.Code == InstantMessageCode.IMTempUpMeetCondition	||
					message.Code == InstantMessageCode.IMDeviceCommError)
				{
					// A new brush is created on every read.
					foreColor = new SolidColorBrush(Color.FromRgb(255, 0, 0));
				}
				else if (message.Code == InstantMessageCode.IMTestAlarmOff ||
						 message.Code == InstantMessageCode.IMDeviceCommRecovery)
				{
					foreColor = new SolidColorBrush(Color.FromRgb(0, 255, 0));
				}
				else
				{
					// The cast requires the theme's LabelForeground entry to be a SolidColorBrush.
					foreColor = (SolidColorBrush)Application.Current.Resources.MergedDictionaries[0]["LabelForeground"];
				}

				return foreColor;
			}
		}

		public string MessageTime
		{
			get
			{
				// Shows no year, e.g. "03/07 14:05:09".
				return message.Time.ToString("MM/dd HH:mm:ss");
			}
		}

		public string MessageContent
		{
			get
			{
				// Pads the code to at least three digits, e.g. code 7 gives "(007)" and code 1234
				// gives "(1234)".
				return message.GetDisplayMessage() + String.Format("({0:000})", (int)message.Code);
			}
		}

		public MessageListItemData(InstantMessage message)
		{
			// The struct is copied, but its Args array is still shared with the caller.
			this.message = message;
		}
	}
}
