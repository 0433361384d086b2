using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Math
{
    /// <summary>
    /// DataProvider の生成メソッドを表す型です。
    /// </summary>
    /// <param name="tags">タグ情報 編集中に使用</param>
    /// <param name="originNo">起点となるデータ番号(これが0)</param>
    /// <param name="originTime">起点となるデータ時刻 (これが指す時刻から interval で指定した周期で遡っていくことになる)</param>
    /// <param name="interval">データ周期</param>
    /// <param name="maxDataNum">取得する最大データ数</param>
    /// <param name="dataStatusExist">true=データ状態あり, false=データ状態なし</param>
    /// <returns>データプロバイダー</returns>
    public delegate IDataProvider DataProviderCreator(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum = 10000, bool dataStatusExist = true);

    /// <summary>
    /// 演算に必要なデータを提供するインターフェース
    /// </summary>
    public interface IDataAccess
    {
        /// <summary>
        /// データを取得する周期[s]を取得します。
        /// </summary>
        /// <returns>データを取得する周期[s]</returns>
        double GetInterval();
        /// <summary>
        /// 指定したタグNo(平文)を持つタグのタグインデックスを返却します。
        /// </summary>
        /// <param name="tagNo">タグNo(平文)</param>
        /// <returns>指定したタグNo(平文)を持つタグのタグインデックス (引数エラーの場合は-1)</returns>
        int GetTagIndex(string tagNo);
        /// <summary>
        /// 最新のデータ時刻を返却します。
        /// </summary>
        /// <returns>最新のデータ時刻</returns>
        DateTime GetNewestDataTime();
        /// <summary>
        /// 指定したタグインデックスが指すタグの最新データを返却します。
        /// </summary>
        /// <param name="tagIndex">取得対象のタグインデックス</param>
        /// <returns>指定したタグインデックスが指すタグの最新データ</returns>
        double GetNewestTagData(int tagIndex);
        /// <summary>
        /// 指定したタグインデックスが指すタグの直前のデータを返却します。
        /// </summary>
        /// <param name="tagIndex">取得対象のタグインデックス</param>
        /// <returns>指定したタグインデックスが指すタグの直前のデータ</returns>
        double GetPreTagData(int tagIndex);
        /// <summary>
        /// 指定したタグ・警報レベルの最新アラーム状態を返却します。
        /// </summary>
        /// <param name="tagIndex">取得対象のタグインデックス (-1で全タグ)</param>
        /// <param name="level">取得対象のタグの警報レベル (-1で全警報レベル)</param>
        /// <returns>指定したタグインデックスと警報レベルに対する最新アラーム状態</returns>
        double GetNewestTagAlarm(int tagIndex = -1, int level = -1);
    }
}
