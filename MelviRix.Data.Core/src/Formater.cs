namespace MelviRix.Data.Core
{
    /// <summary>
    /// 値を表示文字列と単位接頭辞に変換するデリゲート
    /// </summary>
    public delegate void Formater(double value, DataStatus status, int deciPos, string unit, out string newValue, out string preUnit);
}
