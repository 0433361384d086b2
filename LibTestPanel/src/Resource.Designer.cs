namespace MelviRix.Test.Panel {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resource() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("MelviRix.Test.Panel.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 可访问.
        /// </summary>
        public static string IDS_CanBeVisited {
            get {
                return ResourceManager.GetString("IDS_CanBeVisited", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 通道.
        /// </summary>
        public static string IDS_Channel {
            get {
                return ResourceManager.GetString("IDS_Channel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 所有设备.
        /// </summary>
        public static string IDS_ChineseAllDevice {
            get {
                return ResourceManager.GetString("IDS_ChineseAllDevice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 名称：{0}参考标准：{1}参数：{2}说明：{3}.
        /// </summary>
        public static string IDS_CompleteConditionDescription {
            get {
                return ResourceManager.GetString("IDS_CompleteConditionDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 显示设置.
        /// </summary>
        public static string IDS_DisplaySetting {
            get {
                return ResourceManager.GetString("IDS_DisplaySetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 正在下载数据块....
        /// </summary>
        public static string IDS_DownloadDataBlock {
            get {
                return ResourceManager.GetString("IDS_DownloadDataBlock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 编辑公式.
        /// </summary>
        public static string IDS_EditFormula {
            get {
                return ResourceManager.GetString("IDS_EditFormula", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 偶校验.
        /// </summary>
        public static string IDS_Even {
            get {
                return ResourceManager.GetString("IDS_Even", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 运行{0}天{1}小时{2}分钟.
        /// </summary>
        public static string IDS_FMT_SpecifyRunTime {
            get {
                return ResourceManager.GetString("IDS_FMT_SpecifyRunTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 第{0:D02}组.
        /// </summary>
        public static string IDS_FmtGroupNo {
            get {
                return ResourceManager.GetString("IDS_FmtGroupNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 正在生成统计数据....
        /// </summary>
        public static string IDS_GeneratingStatistics {
            get {
                return ResourceManager.GetString("IDS_GeneratingStatistics", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 小时.
        /// </summary>
        public static string IDS_Hour {
            get {
                return ResourceManager.GetString("IDS_Hour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 图片.
        /// </summary>
        public static string IDS_Image {
            get {
                return ResourceManager.GetString("IDS_Image", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 正在连接设备....
        /// </summary>
        public static string IDS_LinkToDevice {
            get {
                return ResourceManager.GetString("IDS_LinkToDevice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 毫秒.
        /// </summary>
        public static string IDS_MSecond {
            get {
                return ResourceManager.GetString("IDS_MSecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 手动停止.
        /// </summary>
        public static string IDS_ManualStop {
            get {
                return ResourceManager.GetString("IDS_ManualStop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 符合标准.
        /// </summary>
        public static string IDS_MatchStandard {
            get {
                return ResourceManager.GetString("IDS_MatchStandard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 分钟.
        /// </summary>
        public static string IDS_Minute {
            get {
                return ResourceManager.GetString("IDS_Minute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 名称.
        /// </summary>
        public static string IDS_Name2 {
            get {
                return ResourceManager.GetString("IDS_Name2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 不符合标准.
        /// </summary>
        public static string IDS_NoMatchStandard {
            get {
                return ResourceManager.GetString("IDS_NoMatchStandard", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 奇校验.
        /// </summary>
        public static string IDS_Odd {
            get {
                return ResourceManager.GetString("IDS_Odd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 正在保存数据块....
        /// </summary>
        public static string IDS_SaveDataBlock {
            get {
                return ResourceManager.GetString("IDS_SaveDataBlock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 秒.
        /// </summary>
        public static string IDS_Second {
            get {
                return ResourceManager.GetString("IDS_Second", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 统计.
        /// </summary>
        public static string IDS_Statistic {
            get {
                return ResourceManager.GetString("IDS_Statistic", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 数据统计.
        /// </summary>
        public static string IDS_StatisticDialogTitle {
            get {
                return ResourceManager.GetString("IDS_StatisticDialogTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 停止条件.
        /// </summary>
        public static string IDS_StopConditionDialog {
            get {
                return ResourceManager.GetString("IDS_StopConditionDialog", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 运行{0}天{1}小时{2}分钟，数据个数：{3}，数据间隔：{4}分钟，满足.
        /// </summary>
        public static string IDS_TempUpWithTime {
            get {
                return ResourceManager.GetString("IDS_TempUpWithTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 数据个数：{0}，数据间隔：{1}分钟或总时长的{2}%（以先到者为准），满足.
        /// </summary>
        public static string IDS_TempUpWithoutTime {
            get {
                return ResourceManager.GetString("IDS_TempUpWithoutTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 测点.
        /// </summary>
        public static string IDS_TestPoint {
            get {
                return ResourceManager.GetString("IDS_TestPoint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 正在准备开始试验....
        /// </summary>
        public static string IDS_TestReadyToStart {
            get {
                return ResourceManager.GetString("IDS_TestReadyToStart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 趋势.
        /// </summary>
        public static string IDS_Trend {
            get {
                return ResourceManager.GetString("IDS_Trend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 微秒.
        /// </summary>
        public static string IDS_USecond {
            get {
                return ResourceManager.GetString("IDS_USecond", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 自定义.
        /// </summary>
        public static string IDS_UserDefined {
            get {
                return ResourceManager.GetString("IDS_UserDefined", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to [差值小于{0}].
        /// </summary>
        public static string IDS_ValueLimit {
            get {
                return ResourceManager.GetString("IDS_ValueLimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to [无明显变化].
        /// </summary>
        public static string IDS_WithoutObviousChange {
            get {
                return ResourceManager.GetString("IDS_WithoutObviousChange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to [无上升].
        /// </summary>
        public static string IDS_WithoutTempUp {
            get {
                return ResourceManager.GetString("IDS_WithoutTempUp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 是.
        /// </summary>
        public static string IDS_Yes {
            get {
                return ResourceManager.GetString("IDS_Yes", resourceCulture);
            }
        }
    }
}
