using System;
using System.Collections.Generic;
using System.Drawing;

namespace MelviRix.Graph.Control
{
    /// <summary>A part of a display file that takes its settings from the file's lines.</summary>
    public interface IGraph
    {
        void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr);
    }

    /// <summary>Images of a display file, by their file name in the package.</summary>
    public class ResourceManager
    {
        private Dictionary<string, System.Drawing.Image> images = new Dictionary<string, System.Drawing.Image>();

        public void Setup(Dictionary<string, System.Drawing.Image> images)
        {
            this.images = images ?? new Dictionary<string, System.Drawing.Image>();
        }

        /// <summary>The image of that name, or null.</summary>
        public System.Drawing.Image GetImage(string name)
        {
            System.Drawing.Image image;
            return (name != null && images.TryGetValue(name, out image)) ? image : null;
        }
    }

    /// <summary>How a picture fills its rectangle.</summary>
    public enum ImageConfigs
    {
        Normal,
        Center,
        Stretch,
        StretchFixRatio,
        FitWidth,
        FitHeight,
    }

    public enum CornerStatuses
    {
        Straight,
        Round,
    }

    /// <summary>Value format: the channel's own, the user's range and decimals, or dB of the span.</summary>
    public enum ValueDispFormats
    {
        Normal,
        User,
        Db_span,
    }

    public enum GraphShapes
    {
        Rectangle,
        Ellipse,
    }

    public enum CondTypeEnum
    {
        CompValue,
        Alarm,
    }

    /// <summary>Comparisons, in the order of the file's ">", ">=", "=", "<=", "<", "<>".</summary>
    public enum CondCompTypes
    {
        L,
        LE,
        E,
        SE,
        S,
        LS,
    }

    public enum CondAlarmTarget
    {
        Tag,
        Group,
    }

    /// <summary>Alarm levels 1 to 3 (file values "1".."3") or any level.</summary>
    public enum CondAlarmLevel
    {
        L1,
        L2,
        L3,
        All,
    }

    public enum ButtonActions
    {
        None,
        ChangeView,
        MsgDisp,
        ImageDisp,
        WriteConst,
        AddMark,
        CollectBegin,
        CollectEnd,
        RecordBegin,
        RecordEnd,
    }

    public enum BitActions
    {
        None,
        On,
        Off,
        Reverse,
    }

    /// <summary>Effect an action has on its part while its condition holds.</summary>
    public enum ActionTypes
    {
        None,
        Visible,
        Blink,
    }
}
