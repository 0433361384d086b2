namespace MelviRix.WPF.Controls.Monitor {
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
                    resourceMan = new global::System.Resources.ResourceManager("MelviRix.WPF.Controls.Monitor.Resource", typeof(Resource).Assembly);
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
        ///   Looks up a localized string similar to Average.
        /// </summary>
        public static string IDS_Averate {
            get {
                return ResourceManager.GetString("IDS_Averate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Calculation range.
        /// </summary>
        public static string IDS_CALCRANGE {
            get {
                return ResourceManager.GetString("IDS_CALCRANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group No..
        /// </summary>
        public static string IDS_CURRENTGROUPNO {
            get {
                return ResourceManager.GetString("IDS_CURRENTGROUPNO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Channel No..
        /// </summary>
        public static string IDS_ChannalNo {
            get {
                return ResourceManager.GetString("IDS_ChannalNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Channel.
        /// </summary>
        public static string IDS_Channel {
            get {
                return ResourceManager.GetString("IDS_Channel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Channel mark.
        /// </summary>
        public static string IDS_ChannelMark {
            get {
                return ResourceManager.GetString("IDS_ChannelMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Channel mark setting.
        /// </summary>
        public static string IDS_ChannelMarkSetting {
            get {
                return ResourceManager.GetString("IDS_ChannelMarkSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cursor A.
        /// </summary>
        public static string IDS_CursorA {
            get {
                return ResourceManager.GetString("IDS_CursorA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cursor B.
        /// </summary>
        public static string IDS_CursorB {
            get {
                return ResourceManager.GetString("IDS_CursorB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Device No..
        /// </summary>
        public static string IDS_DEVICENO {
            get {
                return ResourceManager.GetString("IDS_DEVICENO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data count.
        /// </summary>
        public static string IDS_DataCount {
            get {
                return ResourceManager.GetString("IDS_DataCount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data No..
        /// </summary>
        public static string IDS_DataNo {
            get {
                return ResourceManager.GetString("IDS_DataNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Data time.
        /// </summary>
        public static string IDS_DataTime {
            get {
                return ResourceManager.GetString("IDS_DataTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Delete.
        /// </summary>
        public static string IDS_Delete {
            get {
                return ResourceManager.GetString("IDS_Delete", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Edit.
        /// </summary>
        public static string IDS_Edit {
            get {
                return ResourceManager.GetString("IDS_Edit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to End time.
        /// </summary>
        public static string IDS_EndTime {
            get {
                return ResourceManager.GetString("IDS_EndTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File information.
        /// </summary>
        public static string IDS_FILEINFO {
            get {
                return ResourceManager.GetString("IDS_FILEINFO", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to File name.
        /// </summary>
        public static string IDS_FileName {
            get {
                return ResourceManager.GetString("IDS_FileName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Group mark.
        /// </summary>
        public static string IDS_GroupMark {
            get {
                return ResourceManager.GetString("IDS_GroupMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hide cursor.
        /// </summary>
        public static string IDS_HideCurosr {
            get {
                return ResourceManager.GetString("IDS_HideCurosr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Image files (*.bmp;*.png;*.jpg)|*.bmp;*.png;*.jpg|All files (*.*)|*.*.
        /// </summary>
        public static string IDS_ImageFileFilter {
            get {
                return ResourceManager.GetString("IDS_ImageFileFilter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Image mark.
        /// </summary>
        public static string IDS_ImageMark {
            get {
                return ResourceManager.GetString("IDS_ImageMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Legend.
        /// </summary>
        public static string IDS_LEGEND {
            get {
                return ResourceManager.GetString("IDS_LEGEND", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LVRT mark.
        /// </summary>
        public static string IDS_LVRTMark {
            get {
                return ResourceManager.GetString("IDS_LVRTMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LVRT mark setting.
        /// </summary>
        public static string IDS_LVRTMarkSetting {
            get {
                return ResourceManager.GetString("IDS_LVRTMarkSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LVRT statistic mark.
        /// </summary>
        public static string IDS_LVRTStatisticMark {
            get {
                return ResourceManager.GetString("IDS_LVRTStatisticMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Mark setting.
        /// </summary>
        public static string IDS_MarkSetting {
            get {
                return ResourceManager.GetString("IDS_MarkSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Max.
        /// </summary>
        public static string IDS_Max {
            get {
                return ResourceManager.GetString("IDS_Max", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Measurement count.
        /// </summary>
        public static string IDS_MeasNum {
            get {
                return ResourceManager.GetString("IDS_MeasNum", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Min.
        /// </summary>
        public static string IDS_Min {
            get {
                return ResourceManager.GetString("IDS_Min", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Print range start.
        /// </summary>
        public static string IDS_PRINTSTARTRANGE {
            get {
                return ResourceManager.GetString("IDS_PRINTSTARTRANGE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to P-P.
        /// </summary>
        public static string IDS_PeakToPeak {
            get {
                return ResourceManager.GetString("IDS_PeakToPeak", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 95%.
        /// </summary>
        public static string IDS_Percent95 {
            get {
                return ResourceManager.GetString("IDS_Percent95", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RMS.
        /// </summary>
        public static string IDS_RMS {
            get {
                return ResourceManager.GetString("IDS_RMS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Range mark.
        /// </summary>
        public static string IDS_RangeMark {
            get {
                return ResourceManager.GetString("IDS_RangeMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Range mark setting.
        /// </summary>
        public static string IDS_RangeMarkSetting {
            get {
                return ResourceManager.GetString("IDS_RangeMarkSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sample rate.
        /// </summary>
        public static string IDS_SampleRate {
            get {
                return ResourceManager.GetString("IDS_SampleRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Failed to save the image file..
        /// </summary>
        public static string IDS_SaveImageFileFailed {
            get {
                return ResourceManager.GetString("IDS_SaveImageFileFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single mark.
        /// </summary>
        public static string IDS_SingleMark {
            get {
                return ResourceManager.GetString("IDS_SingleMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Single mark setting.
        /// </summary>
        public static string IDS_SingleMarkSetting {
            get {
                return ResourceManager.GetString("IDS_SingleMarkSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start time.
        /// </summary>
        public static string IDS_StartTime {
            get {
                return ResourceManager.GetString("IDS_StartTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time mark.
        /// </summary>
        public static string IDS_TimeMark {
            get {
                return ResourceManager.GetString("IDS_TimeMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value A.
        /// </summary>
        public static string IDS_ValueA {
            get {
                return ResourceManager.GetString("IDS_ValueA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value B.
        /// </summary>
        public static string IDS_ValueB {
            get {
                return ResourceManager.GetString("IDS_ValueB", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical mark.
        /// </summary>
        public static string IDS_VerticalMark {
            get {
                return ResourceManager.GetString("IDS_VerticalMark", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical mark setting.
        /// </summary>
        public static string IDS_VerticalMarkSetting {
            get {
                return ResourceManager.GetString("IDS_VerticalMarkSetting", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to X axis zoom out.
        /// </summary>
        public static string IDS_XAixsZoomOut {
            get {
                return ResourceManager.GetString("IDS_XAixsZoomOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to X axis zoom to cursors.
        /// </summary>
        public static string IDS_XAxisZoomCursor {
            get {
                return ResourceManager.GetString("IDS_XAxisZoomCursor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to X axis full range.
        /// </summary>
        public static string IDS_XAxisZoomFull {
            get {
                return ResourceManager.GetString("IDS_XAxisZoomFull", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to X axis zoom in.
        /// </summary>
        public static string IDS_XAxisZoomIn {
            get {
                return ResourceManager.GetString("IDS_XAxisZoomIn", resourceCulture);
            }
        }
    }

    namespace Properties {
        /// <summary>
        ///   The same strings under the name Properties.Resource, which some callers use.
        /// </summary>
        public class Resource : MelviRix.WPF.Controls.Monitor.Resource {
        }
    }
}
