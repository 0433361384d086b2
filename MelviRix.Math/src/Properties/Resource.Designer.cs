namespace MelviRix.Math.Properties {
    using System;
    
    
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   このクラスが使用するキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MelviRix.Math.Properties.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての resource lookup のカレント スレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Abs({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_ABS {
            get {
                return ResourceManager.GetString("IDS_ABS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Acos({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_ACOS {
            get {
                return ResourceManager.GetString("IDS_ACOS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Acot({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_ACOT {
            get {
                return ResourceManager.GetString("IDS_ACOT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Asin({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_ASIN {
            get {
                return ResourceManager.GetString("IDS_ASIN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Atan({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_ATAN {
            get {
                return ResourceManager.GetString("IDS_ATAN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Avg({param}[]) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_AVG {
            get {
                return ResourceManager.GetString("IDS_AVG", resourceCulture);
            }
        }
        
        /// <summary>
        ///  Ceiling({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_CEILING {
            get {
                return ResourceManager.GetString("IDS_CEILING", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cos({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_COS {
            get {
                return ResourceManager.GetString("IDS_COS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cot({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_COT {
            get {
                return ResourceManager.GetString("IDS_COT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Csc({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_CSC {
            get {
                return ResourceManager.GetString("IDS_CSC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Floor({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_FLOOR {
            get {
                return ResourceManager.GetString("IDS_FLOOR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   If({xpr},a[{idx[0]}],b) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_IF {
            get {
                return ResourceManager.GetString("IDS_IF", resourceCulture);
            }
        }
        
        /// <summary>
        ///    a[{param}] に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_IFParamA {
            get {
                return ResourceManager.GetString("IDS_IFParamA", resourceCulture);
            }
        }
        
        /// <summary>
        ///    b に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_IFParamB {
            get {
                return ResourceManager.GetString("IDS_IFParamB", resourceCulture);
            }
        }
        
        /// <summary>
        ///    {param} に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_IFParamC {
            get {
                return ResourceManager.GetString("IDS_IFParamC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   IsValid({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_ISVALID {
            get {
                return ResourceManager.GetString("IDS_ISVALID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Log10({param})に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_LOG10 {
            get {
                return ResourceManager.GetString("IDS_LOG10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   LogE({param})に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_LOGE {
            get {
                return ResourceManager.GetString("IDS_LOGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///  Log_n{param} , 類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_LOGN {
            get {
                return ResourceManager.GetString("IDS_LOGN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Max({param}[]) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_MAX {
            get {
                return ResourceManager.GetString("IDS_MAX", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Median({param}[]) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_MEDIAN {
            get {
                return ResourceManager.GetString("IDS_MEDIAN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Min({param}[]) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_MIN {
            get {
                return ResourceManager.GetString("IDS_MIN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   {name} に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_Param {
            get {
                return ResourceManager.GetString("IDS_Param", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Index of this fluctuation calculation (one per TEMP_FLUT call) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_Param_FlutIndex {
            get {
                return ResourceManager.GetString("IDS_Param_FlutIndex", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Time window in minutes に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_Param_t {
            get {
                return ResourceManager.GetString("IDS_Param_t", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Cooling capacity in W from inlet and outlet dry-bulb temperature (°C), relative humidity (%RH) and air flow (m³/h). に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_REFR_COC {
            get {
                return ResourceManager.GetString("IDS_REFR_COC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Round({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_ROUND {
            get {
                return ResourceManager.GetString("IDS_ROUND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sec({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_SEC {
            get {
                return ResourceManager.GetString("IDS_SEC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sin({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_SIN {
            get {
                return ResourceManager.GetString("IDS_SIN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sqrt({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_SQRT {
            get {
                return ResourceManager.GetString("IDS_SQRT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Tan({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_TAN {
            get {
                return ResourceManager.GetString("IDS_TAN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Temperature uniformity: sample standard deviation of the points. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_TEMP_EVEN {
            get {
                return ResourceManager.GetString("IDS_TEMP_EVEN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Temperature fluctuation: mean rolling standard deviation of the points over the time window t. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_TEMP_FLUT {
            get {
                return ResourceManager.GetString("IDS_TEMP_FLUT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Test function: gives x unchanged. に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_TestExperssion {
            get {
                return ResourceManager.GetString("IDS_TestExperssion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Truncate({param}) に類似しているローカライズされた文字列を検索します。
        /// </summary>
        internal static string IDS_TRUNCATE {
            get {
                return ResourceManager.GetString("IDS_TRUNCATE", resourceCulture);
            }
        }
    }
}
