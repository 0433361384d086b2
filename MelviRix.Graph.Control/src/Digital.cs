/*
 * Shows one channel's value as a digital readout by configuring an inner DigitalMeterSetEx and
 * then calling the base Draw. SetSetting parses the item's settings and pushes color and number
 * format into the meter once. ArrangePrivate sizes the meter to this item and attaches the channel
 * found for Tag. Draw resolves that channel again on every frame to refresh decimal places and
 * range before drawing. ValDispFmt decides whether those come from ScaleLower/ScaleUpper and
 * DecimalPos or from the data provider's channel info.
 */
using System.Collections.Generic;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Trend;
using MelviRix.Platform;

namespace MelviRix.Graph.Control
{
    /// <summary>
    /// 디지탈 캐릭터
    /// 1개의 채널 디지탈 표시
    /// </summary>
    public class Digital : GraphItem
    {
        #region Field
        /// <summary>
        /// Built in the constructor with this item passed in and kept for the item's lifetime;
        /// every setting, size and channel reaches the readout only through calls on it.
        /// </summary>
        private DigitalMeterSetEx meter = null;
        #endregion

        #region 프로퍼티
        /// <summary>
        /// 대상 태그
        /// </summary>
        public int Tag
        {
            get;
            set;
        } = 1;
        /// <summary>
        /// 지수표기법 여부
        /// </summary>
        public DigitFormat Format
        {
            get;
            set;
        }
        /// <summary>
        /// 값, 단위, 태그 출력 색
        /// </summary>
        public PColor TagColor
        {
            get;
            set;
        } = PColor.Red;
        /// <summary>
        /// 값 표현의 소수점 자리 설정 범위
        /// </summary>
        public int DecimalPos
        {
            get;
            set;
        } = 4;
        /// <summary>
        /// 값 표시형식
        /// </summary>
        public ValueDispFormats ValDispFmt
        {
            get;
            set;
        }
        /// <summary>
        /// 하한
        /// </summary>
        public double ScaleLower
        {
            get;
            set;
        }
        /// <summary>
        /// 상한
        /// </summary>
        public double ScaleUpper
        {
            get;
            set;
        } = 100.0;
        #endregion 프로퍼티

        #region 함수
        public Digital()
        {
            this.meter = new DigitalMeterSetEx(this);
        }

        /// <summary>
        /// 설정 정보 등록. Xml에 명시된 Name이 매칭되는 필드에 값을 넣는다.
        /// </summary>
        public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
        {
            base.SetSetting(setting, resMgr, eventMgr);
            Tag = (int)ParamHelper.GetParamValue(setting, "Tag", typeof(int));                           // 대상 태그
            // Only the exact string "F" selects Fixed; any other value, including an empty one,
            // yields Floating.
            Format = ((string)ParamHelper.GetParamValue(setting, "Format", typeof(string)) == "F") ?
                     DigitFormat.Fixed : DigitFormat.Floating;   // 지수표시
            TagColor = (PColor)ParamHelper.GetParamValue(setting, "TagColor", typeof(PColor));                // 값, 단위, 태그 출력 색
            ValDispFmt = (ValueDispFormats)ParamHelper.GetParamValue(setting, "ValDispFmt", typeof(ValueDispFormats));                // 값 표시형식
            DecimalPos = (int)ParamHelper.GetParamValue(setting, "DecimalPlace", typeof(int));                          // 소수점 자리
            ScaleUpper = (double)ParamHelper.GetParamValue(setting, "ScaleUpper", typeof(double));                        // 상한
            ScaleLower = (double)ParamHelper.GetParamValue(setting, "ScaleLower", typeof(double));                        // 하한

            // Color and format are pushed only here, so later changes to TagColor or Format reach
            // the meter only when SetSetting runs again.
            meter.SetTitelWaveColor(TagColor);
            meter.SetDigitalFormat(Format);
        }

        /// <summary>
        /// 하드코딩 부분
        /// </summary>
        public override void ArrangePrivate()
        {
            base.ArrangePrivate();

            ((GraphObj)this.meter).X = 0;
            ((GraphObj)this.meter).Y = 0;
            ((GraphObj)this.meter).Width = Width;
            ((GraphObj)this.meter).Height = Height;
            // The meter is placed at the local origin with this item's size. The channel is
            // attached only when the tag resolves, so an unknown tag leaves whatever channel the
            // meter already had.
            IChannel channel = DataAccess.GetChannel(dataProvider, Tag);
            if (channel != null)
                this.meter.SetChannel(channel);
        }

        #region Draw
        public override void Draw(object dc)
        {
            // An invisible item returns before touching the meter or calling the base Draw.
            if (!IsVisible()) return;

            // Resolving the channel on each draw picks up data-provider changes made after
            // ArrangePrivate. When it fails, the meter keeps its previous channel, precision and
            // range.
            IChannel channel = DataAccess.GetChannel(dataProvider, Tag);
            if (channel != null)
            {
                meter.SetChannel(channel);
                // In User mode, DecimalPos and ScaleLower/ScaleUpper drive the meter. In any other
                // mode, the channel's own decimal position and the min and max from GetChannelInfo
                // replace them on every draw.
                if (ValDispFmt == ValueDispFormats.User)
                {
                    meter.SetDigitalDeciPos(DecimalPos);
                    meter.SetDigitalMinMax(ScaleLower, ScaleUpper);
                }
                else
                {
                    string unit = "";
                    double min = 0;
                    double max = 100;
                    DataAccess.GetChannelInfo(dataProvider, Tag, out min, out max, out unit);

                    meter.SetDigitalDeciPos(channel.GetDeciPos());
                    meter.SetDigitalMinMax(min, max);
                }
            }

            // The base Draw runs whether or not a channel was found.
            base.Draw(dc);
        }
        #endregion
        #endregion
    }
}
