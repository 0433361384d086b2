/*
 * Holds trigger settings and keeps Position and DataLength consistent. Each of those two setters
 * clamps its own value. If the pre-trigger span, Position × DataLength / 100, then exceeds 15, it
 * shrinks the other property and raises PropertyChanged for that one. Only these cross-adjustments
 * raise events; the other setters, including the clamping TriggerNum and Hysteresis, change values
 * silently. Order of setting matters, because the property set last keeps its value and the other
 * one yields.
 */
using System;

namespace MelviRix.Test.Base
{
    /// <summary>
    /// 触发设定; 用于测试设定、触发波形显示等
    /// </summary>
    public class TriggerSetting : System.ComponentModel.INotifyPropertyChanged
    {
        #region fields
        /// <summary>
        /// The cap on the pre-trigger span, 15, which both setters compare against Position ×
        /// DataLength / 100.
        /// </summary>
        const double maxPreTriggerDataLength = 1.5 * 10; 
        private double _hysteresis;
        #endregion

        #region properties

        /// <summary>
        /// 触发类型
        /// </summary>
        public Int32 TriggerType { get; set; }

        /// <summary>
        /// 触发通道
        /// </summary>
        public String TriggerCh { get; set; }
        /// <summary>
        /// 触发基准
        /// </summary>
        public Double Level { get; set; }

        private Int32 _triggerNum = 1; // 私有触发计数变量

        /// <summary>
        /// 触发计数
        /// </summary>
        public Int32 TriggerNum
        {
            get
            {
                return _triggerNum;
            }
            set
            {
                // Zero or negative counts become 1, e.g. 0 → 1 and -5 → 1.
                if (value < 1)
                {
                    _triggerNum = 1;
                    return;
                }

                _triggerNum = value;
            }
        }

        private double _position = 50; // 私有触发位置(百分比)
        /// <summary>
        /// 触发位置
        /// </summary>
        public double Position
        {
            get
            {
                return _position;
            }
            set
            {
                // Clamps to 1–99 percent, e.g. 120 → 99 and 0.5 → 1.
                if (value < 1)
                {
                    _position = 1;
                }
                else if(value > 99)
                {
                    _position = 99;
                }
                else
                {
                    _position = value;
                }
                
                // 调整数据长度大小
                if ((_position * _dataLength / 100) > maxPreTriggerDataLength)
                {
                    _dataLength = 1500 / _position;
                    OnPropertyChanged("DataLength");
                }
            }
        }

        private double _dataLength = 1; // 超出最大仅取接受的最大值
        /// <summary>
        /// 数据长度
        /// </summary>
        public double DataLength
        {
            get
            {
                return _dataLength;
            }
            set
            {
                // Clamps to 0.01–120.
                if (value < 0.01)
                {
                    _dataLength = 0.01;
                }
                else if (value > 120)
                {
                    _dataLength = 120;
                }
                else
                {
                    _dataLength = value;
                }
                
                // 调整触发位置
                if ((_position * _dataLength / 100) > maxPreTriggerDataLength)
                {
                    _position = (int)(maxPreTriggerDataLength / _dataLength * 100);
                    OnPropertyChanged("Position");
                }
            }
        }

        /// <summary>
        /// 滞后
        /// </summary>
        public double Hysteresis
        {
            get
            {
                return _hysteresis;
            }
            set
            {
                // Clamps to 0–50.
                if (value < 0)
                {
                    _hysteresis = 0;
                }
                else if (value > 50)
                {
                    _hysteresis = 50;
                }
                else
                {
                    _hysteresis = value;
                }
            }
        }
        #endregion

        #region functions

        /// <summary>
        /// 构造函数
        /// </summary>
        public TriggerSetting()
        {
            TriggerType = 0; // 触发类型

            TriggerCh = "E1:Urms";

            TriggerNum = 1; // 触发计数
            Level = 1; // 触发基准

            Hysteresis = 0; // 滞后
            // Position is set before DataLength; with these defaults the span is 50 × 1 / 100 =
            // 0.5, under the cap, so neither property adjusts the other.
            Position = 50;
            DataLength = 1;
        }

        #endregion


        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            // Copies the handler to a local first, so an unsubscribe on another thread between the
            // null check and the call cannot leave it null.
            System.ComponentModel.PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null)
            {
                changed(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

        #endregion
    }
}
