/*
 * Hosts the display boards of one screen. LoadSettingFile reads a file of consecutive blocks, each
 * a 30-byte header followed by a name and content. Every block except DisplayConf.SCD becomes an
 * image resource, and the DisplayConf.SCD text goes to SetSetting. SetSetting rebuilds the
 * children as Boards, one per EditorBegin/EditorEnd section, leaving only the first visible;
 * ChangeBoard later swaps visibility by display number. Setup hands the data provider and display
 * settings only to GraphItem children that exist at the time, so it belongs after loading.
 * UpdateData, the blink timer and mouse input then refresh data, redraw or end text editing.
 */
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using MelviRix.Platform.Drawer;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MelviRix.Graph.Control
{
	/// <summary>
	/// Describes a text edit request: the area, the current text, the font size, and a callback
	/// that receives the edited text.
	/// </summary>
	public delegate void TextEditEventHandler(Rectangle rect, string text, int fontSize, Action<string> finished);

	public class GraphCanvas : GraphPane, IGraph
	{
		protected IDataProvider dataProvider;
		protected DisplaySetting dispSetting;
		protected GraphEventManager eventMgr;

		// 每秒钟XXX次 更新Graph
		const int graphUpdateFreq = 2;	// 1000/sec ÷ 2 ÷ 1000 == 2

		public TextEditEventHandler TextEditEvent;
		public EventHandler TextEditFinishEvent;
		public Action<System.Drawing.Image> ShowImageAction;
		public Action<string> ShowMessageAction;
		public Action<int, double> WriteConstAction;
		public Action StartAction;
		public Action StopAction;
		public Action<string> AppendMarkAction;
		public Func<string, bool> ConfirmAction;
		public Func<double, double, double, double?> InputValueAction;

		/// <summary>
		/// Expected values of the first two header fields; ReadBlock accepts a block only when both
		/// match.
		/// </summary>
		private const ushort blockMarkID01 = 0x4B50;
		private const uint blockMarkID02 = 0x00140403;

		protected ResourceManager resMgr = new ResourceManager();

		private byte[] blockMark = { 0x50, 0x4B, 0x03, 0x04, 0x14, 0x00 };

		/// <summary>
		/// Pack = 2 lays the fields out in order with no padding after the ushort, giving 2 + 7×4 =
		/// 30 bytes, which is the count ReadBlock reads for each header.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 2)]
		private struct BlockHeader
		{
			public ushort blockMark01;
			public uint blockMark02;
			public uint unknown01;
			public uint unknown02;
			public uint unknown03;
			/// <summary>
			/// length01 is the size of the content and keyLength the size of the name, the two byte
			/// runs that follow the header in that order.
			/// </summary>
			public uint length01;
			public uint length02;
			public uint keyLength;
		}

		public GraphCanvas(int x, int y, int width, int height,
				int borderWidth,
				FillMode fillMode, PColor fore, PColor back,
				CanvasContainer container, bool printMode = false)
						: base(x, y, width, height,
								borderWidth,
								fillMode, fore, back,
								container, printMode)
		{
			// 初始化画布事件管理器
			this.eventMgr = new GraphEventManager(this);
		}

		// 加载显示画面配置
		public bool LoadSettingFile(string filePath)
		{
			// True only once a DisplayConf.SCD block has been read; any exception sets it back to
			// false.
			bool ret = false;

			try
			{
				using (FileStream fs = new FileStream(filePath,
											FileMode.Open,
											FileAccess.Read))
				using (BinaryReader r = new BinaryReader(fs))
				{
					byte[] blockKey = null;
					byte[] blockContent = null;
					string displayConf = "";

					// 资源集合
					var resDict = new Dictionary<string, System.Drawing.Image>();

					// Stops at the first block whose header marks don't match or whose lengths
					// exceed the bytes left, so data after the last valid block is ignored.
					while (ReadBlock(r, out blockKey, out blockContent)
						&& blockKey != null && blockContent != null)
					{
						// Block的Key: 文件名
						string key = Encoding.UTF8.GetString(blockKey);
						// The comparison is exact and case-sensitive, and a later DisplayConf.SCD
						// block replaces the text of an earlier one.
						if (key == "DisplayConf.SCD")
						{
							displayConf = Encoding.UTF8.GetString(blockContent);
							ret = true;
						}
						else
						{
							// 资源
							// The stream stays open for as long as the image uses it.
							MemoryStream stream = new MemoryStream(blockContent);
							{
								// Every non-configuration block must decode as an image; if one
								// does not, FromStream throws and the whole load returns false
								// without setting up resources.
								System.Drawing.Image resImage = System.Drawing.Image.FromStream(stream);
								// When names repeat, the first image is kept.
								if (!resDict.ContainsKey(key))
								{
									resDict.Add(key, resImage);
								}
							}
						}
					}

					// 设置资源
					this.resMgr.Setup(resDict);

					// 设置配置文件
					if (ret && displayConf.Length > 0)
					{
						// The text is split on CRLF only, so lines separated by a bare LF stay
						// joined.
						string[] separator = {"\r\n"};
						string[] strSettings = displayConf.Split(separator, StringSplitOptions.None);
						// Passes the canvas's own resMgr and eventMgr; SetSetting first removes
						// any existing boards.
						this.SetSetting(strSettings.ToList(), this.resMgr, eventMgr);
					}
				}
			}
			catch (Exception e)
			{
				ret = false;
				Console.WriteLine("LoadSettingFile failed: {0}", e.ToString());
			}
			return ret;
		}

		// 设置数据提供者，供画面取数据
		public void Setup(IDataProvider dataProvider, DisplaySetting displaySetting)
		{
			// dispSetting is later read by OnTimer for showAlarm.
			this.dataProvider = dataProvider;
			this.dispSetting = displaySetting;

			// 设置子结点
			if (this.children != null)
			{
				// Only the children present now are reached, so SetSetting must run before this.
				foreach (GraphObj g in this.children)
				{
					GraphItem item = g as GraphItem;
					if (item != null)
					{
						item.Setup(this.dataProvider, displaySetting);
					}
				}
			}
		}

		// 画面配置
		public void SetSetting(List<string> settingList,
									ResourceManager resMgr,
									GraphEventManager eventMgr)
		{
			// 先清除现有的设置
			this.RemoveAllGraph();

			List<string> boardSetting = new List<string>();
			string target = "";

			// Lines between EditorBegin and EditorEnd form one board; lines outside any section
			// are dropped, and an EditorBegin met inside a section is kept as an ordinary line.
			for (int i = 0; i < settingList.Count; i++)
			{
				string content = settingList[i];
				if (content == "EditorEnd")
				{
					// 只对需要显示的内容做设置
					if (boardSetting.Count > 0)
					{
						// A section with no lines creates no board.
						Board newBoard = new Board();
						newBoard.SetSetting(boardSetting, resMgr, eventMgr);
						this.AddGraph(newBoard);

						// 暂时只显示一张画面，其他的都隐藏
						if (this.GetChildNum() > 1)
						{
							// GetChildNum counts the board just added, so only the first board
							// stays visible.
							newBoard.Visible = false;
						}
					}
					// Reset on every EditorEnd, even one with no matching EditorBegin.
					target = "";
				}
				else if (target.Length == 0 && content == "EditorBegin")
				{
					target = "Board";

					// 清除数据
					boardSetting.Clear();
				}
				else if (target.Length > 0)
				{
					boardSetting.Add(content);
				}
			}
		}

		// 鼠标点击事件
		public override void MouseDown(MouseButtons button, Point point, Gesture gesture = null)
		{
			// Tells any open text editor to finish before the canvas handles the click; with no
			// subscribers the null-conditional call does nothing.
			this.TextEditFinishEvent?.Invoke(this, null);

			base.MouseDown(button, point, gesture);
		}

		// 鼠标双击
		public override void MouseDoubleClick(MouseButtons button, Point point)
		{
			// Same finish signal for double clicks.
			this.TextEditFinishEvent?.Invoke(this, null);

			base.MouseDoubleClick(button, point);
		}

		public void UpdateData(bool flush = true)
		{
			// 设置子结点
			if (this.children != null)
			{
				foreach (GraphObj g in this.children)
				{
                    GraphItem item = g as GraphItem;
					if (item != null)
					{
						// Each GraphItem child refreshes its own data; Display runs once
						// afterwards, and only if flush is true.
						item.UpdateData();
					}
				}

				if (flush)
				{
					this.Display();
				}
			}
		}

		public override void OnTimer(TimerType type)
		{
			if (type == TimerType.BlinkTimer)
			{
				// 报警:画面全体更新
				if (this.GetPane().flashCounter % graphUpdateFreq == 0 && this.dispSetting.showAlarm)
				{
					this.Display();
				}
			}
		}

		public void ChangeBoard(int displayNo)
		{
			// 设置子结点
			if (this.children != null)
			{
				// 当前显示
                Board visibleBoard = this.children
					.Where(c => {
						bool ret = false;
						if (c is Board)
						{
							ret = (c as Board).Visible;
						}
						return ret;
					})
					.FirstOrDefault() as Board;

				// 指定编号
				Board boardByNo = this.children
					.Where(c => {
						bool ret = false;
						if (c is Board)
						{
							ret = (c as Board).DisplayNo == displayNo;
						}
						return ret;
					}).FirstOrDefault() as Board;

				// Visibility changes only when a board with that number exists and is not already
				// the visible one; an unknown number leaves the screen as it is, yet Display still
				// redraws.
				if (visibleBoard != boardByNo && boardByNo != null)
				{
					if (visibleBoard != null)
					{
						visibleBoard.Visible = false;
					}
					boardByNo.Visible = true;
				}

				// 重绘
				this.Display();
			}
		}

		// 设备配置 =====
		// '0000': Zip File
		// Name String
		// Content String
		//
		private bool ReadBlock(BinaryReader reader, out byte[] key, out byte[] content)
		{
			// Reads one block: a 30-byte header, then keyLength name bytes and length01 content
			// bytes.
			bool ret = false;

			// header is good
			int headerLength = Marshal.SizeOf(typeof(BlockHeader));
			byte[] headerBytes = reader.ReadBytes(headerLength);
			BlockHeader header = StructBytesConvertor.BytesToStruct<BlockHeader>(headerBytes, 0);
			Convert(header);

			// Bytes left after the header, used to bound both lengths.
			long remaining = reader.BaseStream.Length - reader.BaseStream.Position;

			// Both lengths must fit in what remains, the name first, so the reads never ask for
			// bytes past the end of the stream.
			if (header.blockMark01 == blockMarkID01
				&& header.blockMark02 == blockMarkID02
				&& header.keyLength <= remaining
				&& header.length01 <= remaining - header.keyLength)
			{
				key = reader.ReadBytes((int)header.keyLength);
				content = reader.ReadBytes((int)header.length01);
				ret = true;
			}
			else
			{
				// On rejection both outputs are null, which also ends the loop in LoadSettingFile.
				key = null;
				content = null;
			}

			return ret;
		}

		/// <summary>
		/// Returns a new array with the elements in reverse order, e.g. {1, 2, 3} becomes {3, 2,
		/// 1}; the input is left unchanged.
		/// </summary>
		private static byte[] Convert(byte[] value)
		{
			int len = value.Length;
			byte[] reverseBytes = new byte[len];
			for (int i = 0; i < len; i++)
			{
				reverseBytes[i] = value[len - i - 1];
			}
			return reverseBytes;
		}

		/// <summary>
		/// Swaps the two bytes, e.g. 0x1234 becomes 0x3412.
		/// </summary>
		private static UInt16 Convert(UInt16 value)
		{
			return BitConverter.ToUInt16(Convert(BitConverter.GetBytes(value)), 0);
		}

		/// <summary>
		/// Reverses the four bytes, e.g. 0x11223344 becomes 0x44332211.
		/// </summary>
		private static UInt32 Convert(UInt32 value)
		{
			return BitConverter.ToUInt32(Convert(BitConverter.GetBytes(value)), 0);
		}

		private static void Convert(BlockHeader header)
		{
			header.blockMark01 = Convert(header.blockMark01);
			header.blockMark02 = Convert(header.blockMark02);
			header.unknown01 = Convert(header.unknown01);
			header.unknown02 = Convert(header.unknown02);
			header.unknown03 = Convert(header.unknown03);
			header.length01 = Convert(header.length01);
			header.length02 = Convert(header.length02);
			header.keyLength = Convert(header.keyLength);
		}
	}
}
