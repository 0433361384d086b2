using System.Collections.ObjectModel;

namespace MelviRix.Math
{
    /// <summary>
    /// 関数の実装を定義するインターフェースです。
    /// </summary>
    public interface IFunction
    {
        /// <summary>
        /// 関数の表示順を取得及び設定します。
        /// </summary>
        int OrderNo { get; set; }
        /// <summary>
        /// 演算処理を実装するメソッド群を保持したインスタンスを取得及び設定します。
        /// </summary>
        MathContext Context { get; set; }
        /// <summary>
        /// 関数の名称を取得及び設定します。
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// 関数の表記を取得及び設定します。
        /// </summary>
        string InterfaceDesc { get; set; }
        /// <summary>
        /// 関数の説明を取得及び設定します。
        /// </summary>
        string Description { get; set; }
        /// <summary>
        /// 関数の分類を取得及び設定します。
        /// </summary>
        string Category { get; set; }
        /// <summary>
        /// 変数のコレクションを取得及び設定します。
        /// </summary>
        ObservableCollection<Parameter> Variables { get; set; }
        /// <summary>
        /// 関数を初期化します。
        /// </summary>
        void Initialize();
        /// <summary>
        /// 関数に必要なパラメーターを MathContext に設定します。
        /// </summary>
        void RegisteFunction();
        /// <summary>
        /// 関数の状態をリセットします。
        /// </summary>
        void Reset();
        /// <summary>
        /// 関数文字列を返却します。
        /// </summary>
        /// <returns>関数文字列</returns>
        string CompositeFunction();
    }
}
