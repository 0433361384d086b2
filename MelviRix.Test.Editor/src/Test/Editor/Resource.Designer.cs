namespace MelviRix.Test.Editor {
    /// <summary>
    ///   一个强类型的资源类，用于查找本地化的字符串等。
    /// </summary>
    // 此类是由 StronglyTypedResourceBuilder
    // 类通过类似于 ResGen 或 Visual Studio 的工具自动生成的。
    // 若要添加或移除成员，请编辑 .ResX 文件，然后重新运行 ResGen
    // (以 /str 作为命令选项)，或重新生成 VS 项目。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   返回此类使用的缓存的 ResourceManager 实例。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("MelviRix.Test.Editor.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   使用此强类型资源类，为所有资源查找
        ///   重写当前线程的 Culture 属性。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string IDS_ACQWave {
            get {
                return ResourceManager.GetString("IDS_ACQWave", resourceCulture);
            }
        }
        
        public static string IDS_AlarmType {
            get {
                return ResourceManager.GetString("IDS_AlarmType", resourceCulture);
            }
        }
        
        public static string IDS_AlarmValue {
            get {
                return ResourceManager.GetString("IDS_AlarmValue", resourceCulture);
            }
        }
        
        public static string IDS_AvailableCh {
            get {
                return ResourceManager.GetString("IDS_AvailableCh", resourceCulture);
            }
        }
        
        public static string IDS_AvailableValue {
            get {
                return ResourceManager.GetString("IDS_AvailableValue", resourceCulture);
            }
        }
        
        public static string IDS_BasicInfo {
            get {
                return ResourceManager.GetString("IDS_BasicInfo", resourceCulture);
            }
        }
        
        public static string IDS_Clear {
            get {
                return ResourceManager.GetString("IDS_Clear", resourceCulture);
            }
        }
        
        public static string IDS_Comment {
            get {
                return ResourceManager.GetString("IDS_Comment", resourceCulture);
            }
        }
        
        public static string IDS_Condition {
            get {
                return ResourceManager.GetString("IDS_Condition", resourceCulture);
            }
        }
        
        public static string IDS_Const {
            get {
                return ResourceManager.GetString("IDS_Const", resourceCulture);
            }
        }
        
        public static string IDS_Copy {
            get {
                return ResourceManager.GetString("IDS_Copy", resourceCulture);
            }
        }
        
        public static string IDS_CustomExpression {
            get {
                return ResourceManager.GetString("IDS_CustomExpression", resourceCulture);
            }
        }
        
        public static string IDS_CustomizedDisplay {
            get {
                return ResourceManager.GetString("IDS_CustomizedDisplay", resourceCulture);
            }
        }
        
        public static string IDS_CustomizedDisplayFilter {
            get {
                return ResourceManager.GetString("IDS_CustomizedDisplayFilter", resourceCulture);
            }
        }
        
        public static string IDS_CustomizedMonitor {
            get {
                return ResourceManager.GetString("IDS_CustomizedMonitor", resourceCulture);
            }
        }
        
        public static string IDS_CustomizedMonitorFilter {
            get {
                return ResourceManager.GetString("IDS_CustomizedMonitorFilter", resourceCulture);
            }
        }
        
        public static string IDS_DeciPos {
            get {
                return ResourceManager.GetString("IDS_DeciPos", resourceCulture);
            }
        }
        
        public static string IDS_Description {
            get {
                return ResourceManager.GetString("IDS_Description", resourceCulture);
            }
        }
        
        public static string IDS_EditFormula {
            get {
                return ResourceManager.GetString("IDS_EditFormula", resourceCulture);
            }
        }
        
        public static string IDS_FuncDes {
            get {
                return ResourceManager.GetString("IDS_FuncDes", resourceCulture);
            }
        }
        
        public static string IDS_FuncParam {
            get {
                return ResourceManager.GetString("IDS_FuncParam", resourceCulture);
            }
        }
        
        public static string IDS_Increase {
            get {
                return ResourceManager.GetString("IDS_Increase", resourceCulture);
            }
        }
        
        public static string IDS_InsertFunction {
            get {
                return ResourceManager.GetString("IDS_InsertFunction", resourceCulture);
            }
        }
        
        public static string IDS_Interval {
            get {
                return ResourceManager.GetString("IDS_Interval", resourceCulture);
            }
        }
        
        public static string IDS_InvalidExpression {
            get {
                return ResourceManager.GetString("IDS_InvalidExpression", resourceCulture);
            }
        }
        
        public static string IDS_MathChannel {
            get {
                return ResourceManager.GetString("IDS_MathChannel", resourceCulture);
            }
        }
        
        public static string IDS_MathExpression {
            get {
                return ResourceManager.GetString("IDS_MathExpression", resourceCulture);
            }
        }
        
        public static string IDS_Max {
            get {
                return ResourceManager.GetString("IDS_Max", resourceCulture);
            }
        }
        
        public static string IDS_MeasChannel {
            get {
                return ResourceManager.GetString("IDS_MeasChannel", resourceCulture);
            }
        }
        
        public static string IDS_Metrics {
            get {
                return ResourceManager.GetString("IDS_Metrics", resourceCulture);
            }
        }
        
        public static string IDS_Min {
            get {
                return ResourceManager.GetString("IDS_Min", resourceCulture);
            }
        }
        
        public static string IDS_Minute {
            get {
                return ResourceManager.GetString("IDS_Minute", resourceCulture);
            }
        }
        
        public static string IDS_MSecond {
            get {
                return ResourceManager.GetString("IDS_MSecond", resourceCulture);
            }
        }
        
        public static string IDS_No {
            get {
                return ResourceManager.GetString("IDS_No", resourceCulture);
            }
        }
        
        public static string IDS_Param {
            get {
                return ResourceManager.GetString("IDS_Param", resourceCulture);
            }
        }
        
        public static string IDS_ReportTemplateFilter {
            get {
                return ResourceManager.GetString("IDS_ReportTemplateFilter", resourceCulture);
            }
        }
        
        public static string IDS_Second {
            get {
                return ResourceManager.GetString("IDS_Second", resourceCulture);
            }
        }
        
        public static string IDS_SelectFunction {
            get {
                return ResourceManager.GetString("IDS_SelectFunction", resourceCulture);
            }
        }
        
        public static string IDS_TagComment {
            get {
                return ResourceManager.GetString("IDS_TagComment", resourceCulture);
            }
        }
        
        public static string IDS_TagNo {
            get {
                return ResourceManager.GetString("IDS_TagNo", resourceCulture);
            }
        }
        
        public static string IDS_TestMetrics {
            get {
                return ResourceManager.GetString("IDS_TestMetrics", resourceCulture);
            }
        }
        
        public static string IDS_TestParam {
            get {
                return ResourceManager.GetString("IDS_TestParam", resourceCulture);
            }
        }
        
        public static string IDS_TestPoint {
            get {
                return ResourceManager.GetString("IDS_TestPoint", resourceCulture);
            }
        }
        
        public static string IDS_TestReportTemplate {
            get {
                return ResourceManager.GetString("IDS_TestReportTemplate", resourceCulture);
            }
        }
        
        public static string IDS_TestScript {
            get {
                return ResourceManager.GetString("IDS_TestScript", resourceCulture);
            }
        }
        
        public static string IDS_TestTip {
            get {
                return ResourceManager.GetString("IDS_TestTip", resourceCulture);
            }
        }
        
        public static string IDS_TestTypeName {
            get {
                return ResourceManager.GetString("IDS_TestTypeName", resourceCulture);
            }
        }
        
        public static string IDS_TLOGTime {
            get {
                return ResourceManager.GetString("IDS_TLOGTime", resourceCulture);
            }
        }
        
        public static string IDS_Unit {
            get {
                return ResourceManager.GetString("IDS_Unit", resourceCulture);
            }
        }
        
        public static string IDS_UseOrNot {
            get {
                return ResourceManager.GetString("IDS_UseOrNot", resourceCulture);
            }
        }
        
        public static string IDS_Value {
            get {
                return ResourceManager.GetString("IDS_Value", resourceCulture);
            }
        }
        
        public static string IDS_Variable {
            get {
                return ResourceManager.GetString("IDS_Variable", resourceCulture);
            }
        }
    }
}
