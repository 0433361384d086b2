/*
 * Shows a background picture, loaded from the Image folder beside the running executable, as a
 * work panel. It is offered only for the root node in Work mode and only when that file exists.
 * Its other panel methods do nothing or accept every request.
 */
using MelviRix.Test.Base;

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MelviRix.Test.Panel
{
    /// <summary>
    /// WorkPanelDisplayPicture.xaml 的交互逻辑
    /// </summary>
    public partial class WorkPanelDisplayPicture : UserControl, IWorkPanel
    {
        /// <summary>
        /// Looked up in the Image folder under the executable's directory.
        /// </summary>
        private static string bgPicFile = "MainBackGround.jpg";
        public WorkPanelDisplayPicture()
        {
            InitializeComponent();
            // With no file, the image source stays unset and the control is blank.
            if (IsExistBackGroundPic())
            {
                picBg.Source = (ImageSource)new BitmapImage(new Uri(GetMainProcessPath() + "\\Image\\" + bgPicFile));
            }
        }

        #region IWorkPanel 接口

        public void Close()
        {
            // Do nothing.
        }
        
        public bool IsSupportedNodeType(long nodeType)
        {
            // Tying support to the file's presence keeps this panel from being chosen when it
            // would have nothing to show.
            return nodeType == (long)NodeType.Root && IsExistBackGroundPic();
        }
        
        public bool IsSupportedPanelMode(WorkPanelMode mode)
        {
            return mode == WorkPanelMode.Work;
        }

        public void Open()
        {
            // Do nothing.
        }
        
        public void Setup(Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
        }

        public void Setup(IServerDataModel serverDataModel, Node node, List<Node> subNodes, WorkPanelMode mode, PanelEventHandler panelEvent = null)
        {
        }

        public bool IsSupportedSubType(string subType)
        {
            return true;
        }

        #endregion

        public bool CanClose()
        {
            return true;
        }

        public static bool IsExistBackGroundPic()
        {
            return File.Exists(GetMainProcessPath() + "\\Image\\" + bgPicFile);
        }

        private static string GetMainProcessPath()
        {
            // Uses the directory of the process's main module, not the current working directory,
            // so the path holds however the program was started.
            return System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }
    }
}
