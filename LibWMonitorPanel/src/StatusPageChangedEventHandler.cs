using System;

namespace MelviRix.Monitor
{
	public delegate void StatusPageChangedEventHandler(Object sender, StatusPageType pageType);

	/// <summary>
	/// Each value selects one status page raised through StatusPageChanged.
	/// </summary>
	public enum StatusPageType
	{
		Output,		// 出力端子表示
		Instant,	// 瞬時値表示
		Device,		// 機器制御
		Calculator,	// 計算機能
		DataFile,	// データファイル切替
		Cursor		// カーソル設定
	}
}
