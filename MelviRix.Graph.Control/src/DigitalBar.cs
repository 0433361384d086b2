/*
 * Draws a channel's current value as text, with a horizontal bar under it whose length is
 * proportional to where the value sits between min and max, and the channel's unit in a band along
 * the bottom. DrawPrivate reads value, status and unit, fits the unit font, and splits the area
 * into unit, bar and value rectangles in CalcDrawRect. It then draws unit, bar and value in that
 * order, offset by the object's location. ArrangePrivate fits the value font once against a
 * worst-case-length sample string so the text size stays steady as values change. Range, decimal
 * places, channel and format are set through the Set methods and read on each draw.
 */
using System;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Graph.Monitor;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;
using FontStyle = MelviRix.Platform.FontStyle;

namespace MelviRix.Graph.Control
{
    /// <summary>
    /// DigitalBar
    /// </summary>
    public class DigitalBar : GraphObj
    {
        #region Struct
        /// <summary>
        /// Colors for the value text, the unit text and the bar; the skin field below sets all
        /// three to white.
        /// </summary>
        public struct SkDigital
        {
            public PColor valueFontColor;
            public PColor unitFontColor;
            public PColor valueBarColor;
        }
        #endregion
        #region Field
        public const int margin = 4;
        public const int valueBarMargin = 5;

        public const float barsMarginRatio = 0.2F;
        /// <summary>
        /// widthHeightRatio caps the layout height at half the width. unitHeightRatio and
        /// barHeightRatio take fractions of that capped height for the unit band and the bar
        /// thickness.
        /// </summary>
        public const float widthHeightRatio = 2.0F;
        public const float unitHeightRatio = 0.25F;
        public const float valueHeightRatio = 0.5F;
        public const float barHeightRatio = 0.0625F;

        /// <summary>
        /// Sample strings for the widest expected value. The 11-character exponential sample is
        /// used as is, while the 8-character fixed sample only sets a minimum length in
        /// GetMaxLenDispValue.
        /// </summary>
        public const string eMaxLenDispValue = "-8.8888E-16";
        public const string fMaxLenDispValue = "-8.88888";

        private double max;
        private double min;
        private int deciPos;
        /// <summary>
        /// Last status read from the channel in GetValueAndUnitStr; until a channel is set it keeps
        /// the constructor value.
        /// </summary>
        private DataStatus statu;
        private IChannel channel;

        /// <summary>
        /// Pixel height of the measured unit text, written by CalcSuitableUnitFontSize and used by
        /// CalcDrawRect as the unit band height; it stays 1 until a non-empty unit has been
        /// measured.
        /// </summary>
        private int unitFontHeight;

        /// <summary>
        /// Both sizes start at 1 and are replaced when the fonts are fitted to the layout in
        /// ArrangePrivate and DrawPrivate.
        /// </summary>
        private int unitFontSize;
        private int valueFontSize;

        //데이터포멧 T/F에 따라 표시되는 소숫점이 달라짐
        private DigitFormat valueFormatType;

        //표시 단위를 자동 변환하는지에 대한 여부
        private bool dimensionAutoConvert;

        // Skin ----------------------- 
        private SkDigital skin = new SkDigital
        {
            unitFontColor = PColor.White,
            valueBarColor = PColor.White,
            valueFontColor = PColor.White
        };
        #endregion

        #region Method
        public DigitalBar(GraphObj parent = null, int x = 0, int y = 0, int width = 0, int height = 0, double min = -10, double max = 10, DataStatus statu = DataStatus.NotDefined, int deciPos = 4, string unit = "", IChannel channel = null)
            : base(parent, x, y, width, height)
        {
            this.channel = channel;
            this.max = max;
            this.min = min;
            this.statu = statu;
            this.unitFontHeight = 1;
            this.valueFontSize = 1;
            this.unitFontSize = 1;
            this.dimensionAutoConvert = false;
        }

        /// <summary>
        /// 프라이빗 드로우 렌더링 부분 그리기
        /// </summary>
        /// <param name="drawContext">캔버스 드로우 컨텍스트</param>
        public override void DrawPrivate(object drawContext)
        {
            //전체를 Value부분과 Unit부분으로 나누어서 처리
            //Unit부분 먼저 그리기
            Rectangle valueRect;
            Rectangle unitRect;
            Rectangle barRect;
            double value;
            DataStatus statu;
            string valueStr;
            string unitStr;

            // Value, status and unit are read before layout because the bar length depends on
            // value and status, and the unit band height depends on whether the unit string is
            // empty.
            GetValueAndUnitStr(out value, out statu, out valueStr, out unitStr);

            // The unit font must be fitted before CalcDrawRect, which takes the unit band height
            // from the unitFontHeight this call measures.
            CalcSuitableUnitFontSize(drawContext, unitStr);

            CalcDrawRect(value, statu, unitStr, out valueRect, out unitRect, out barRect);

            Rectangle imageRect = new Rectangle();
            // CalcDrawRect works in local coordinates from 0,0, so each rectangle is shifted by
            // this object's location before drawing.
            GetLocation(out imageRect);
            DrawUnit(drawContext, new Rectangle(imageRect.Left + unitRect.Left, imageRect.Top + unitRect.Top, unitRect.Width, unitRect.Height), unitStr);
            DrawValueBars(drawContext, new Rectangle(imageRect.Left + barRect.Left, imageRect.Top + barRect.Top, barRect.Width, barRect.Height));
            DrawValue(drawContext, new Rectangle(imageRect.Left + valueRect.Left, imageRect.Top + valueRect.Top, valueRect.Width, valueRect.Height), valueStr);
        }

        private void CalcDrawRect(double value, DataStatus status, string unit, out Rectangle valueRect, out Rectangle unitRect, out Rectangle barRect)
        {
            // The layout height is the full height when the area is wider than twice its height,
            // otherwise half the width. Example: Width 200 and Height 60 give 60, a 15-pixel
            // default unit band and a 3-pixel bar (3.75 truncated). With a measured unit height of
            // 14, the unit rect is (0,46,200,14), the bar sits at y 43 with height 3, and the
            // value rect is (0,0,200,43).
            int heightRect = Width > (Height * widthHeightRatio) ? Height : (int)(Width / widthHeightRatio);
            int unitHeight = (int)(heightRect * unitHeightRatio);

            //단위가 없을경우엔 높이는 반만..
            if (unit.Length > 0) unitHeight = unitFontHeight;
            unitRect = new Rectangle(0, Height - unitHeight, Width, unitHeight);

            //Value와 Bar가 그려지는 Rect는 유닛이 그려지는 자리만 뺀 만큼의 높이를 갖게 된다.
            Rectangle valueBarRect = new Rectangle(0, 0, Width, Height - unitHeight);
            // The bar runs horizontally, so its length is computed against the full width.
            int barHeight = GetBarPos(valueBarRect.Width, this.min, this.max, status, value);

            int barBarHeight = (int)(heightRect * barHeightRatio);
            // The bar is anchored at the left edge along the bottom of the value area, and the
            // value text takes the space above it.
            barRect = new Rectangle(valueBarRect.Left, valueBarRect.Bottom - barBarHeight, barHeight, barBarHeight);
            valueRect = new Rectangle(valueBarRect.Left, valueBarRect.Top, valueBarRect.Width, valueBarRect.Bottom - barBarHeight);
        }
        public override void ArrangePrivate()
        {
            // Font fitting needs a back drawing context; without one the sizes stay as they were.
            if (BackDC() != null)
            {
                SetSuitableFont();
            }
        }

        public void SetMinMax(double min, double max)
        {
            this.max = max;
            this.min = min;
        }

        public void SetDeciPos(int deciPos)
        {
            this.deciPos = deciPos;
        }

        public void SetChannel(IChannel channel)
        {
            this.channel = channel;
        }

        public virtual void SetFormat(DigitFormat format)
        {
            this.valueFormatType = format;
        }

        /// <summary>
        /// 표시 단위 자동 변환 여부 설정
        /// </summary>
        public void SetDimensionAutoConvert(bool autoConvert)
        {
            this.dimensionAutoConvert = autoConvert;
        }

        /// <summary>
        /// 폰트 설정
        /// </summary>
        private void SetSuitableFont()
        {
            object backDC = BackDC();
            if (backDC != null)
            {
                string unit = GetOriginalUnit();
                CalcSuitableUnitFontSize(backDC, GetOriginalUnit());

                Rectangle valueRect;
                Rectangle unitRect;
                Rectangle barRect;
                // Layout is computed with a zero in-range value; only the value rectangle is
                // needed here.
                CalcDrawRect(0, DataStatus.InRange, unit, out valueRect, out unitRect, out barRect);

                string valueStr = GetMaxLenDispValue();
                
                //밸류를 표시하기 위한 formatter가 있을 경우 밸류에 대한 포맷이 달라지기 때문에 보정치 계산 시 참고해야됨
                if (DataHelper.MeasValueFormater != null && channel != null)
                {
                    // When a measurement formatter exists, the sample becomes what that formatter
                    // makes of zero with the channel's decimals and unit, replacing the worst-case
                    // sample.
                    string str1 = "";
                    DataHelper.MeasValueFormater(0, DataStatus.InRange, channel.GetDeciPos(), channel.GetUnit(), out valueStr, out str1);
                }

                // The value font is fitted once to the value rectangle, and DrawValue keeps this
                // size unless a longer string appears.
                valueFontSize = Drawer.DrawIF.CaclSuitableFontSize(backDC, valueRect, valueStr, FontStyle.Normal, null);
            }
        }

        private void CalcSuitableUnitFontSize(object drawContext, string unit)
        {
            if (drawContext != null)
            {
                // Repeats CalcDrawRect's height rule on Rect so the unit font is fitted to the
                // default band: a quarter of the layout height across the full width.
                int heightRect = Rect.Width > Rect.Height * widthHeightRatio ? Rect.Height : (int)(Rect.Width / widthHeightRatio);
                Rectangle preErrorRect = new Rectangle(0, Rect.Height - (int)(heightRect * unitHeightRatio), Rect.Width, (int)(heightRect * unitHeightRatio));
                int unitHeight = (int)(heightRect * unitHeightRatio);

                //단위가 있을경우엔
                if (unit.Length > 0)
                {
                    // Only a non-empty unit changes anything. The size is fitted to the band, then
                    // the actual text height is measured and kept for CalcDrawRect.
                    unitFontSize = Drawer.DrawIF.CaclSuitableFontSize(drawContext, preErrorRect, unit, FontStyle.Normal, null);
                    unitHeight = Drawer.DrawIF.MeasureString(drawContext, unit, unitFontSize, FontStyle.Normal, null).Height;
                    unitFontHeight = unitHeight;
                }
            }

        }
        /// <summary>
        /// Format에 따른 최대값 문자열 길이 설정
        /// </summary>
        /// <returns>Format에 기반한 최대 길이 문자열</returns>
        private string GetMaxLenDispValue()
        {
            // Any format other than Floating is treated as fixed. Example with a channel, deciPos
            // 4, min -10 and max 12345.6789: "-10.0000" is 8 long and "12345.6789" is 10, so the
            // result is ten O characters.
            string maxDispValue = eMaxLenDispValue;
            // Format이 지수표기이면 eMaxLenDispValue로, 아니면 fMaxLenDispValue 길이를 가진 문자열로 선택하고
            // 보정치가 최소값, 최대값 문자열 길이보다 작으면 보정
            if (valueFormatType != DigitFormat.Floating)
            {
                maxDispValue = fMaxLenDispValue;
                // 실수형일때에는 min, max값을 소수점 5자리로 표현했을때와 eMaxLenDispValue의 길이를 비교해서
                // min, max값의 길이가 긴쪽으로 보정한다.
                string minStr = min.ToString(GetValueFormat());
                string maxStr = max.ToString(GetValueFormat());

                if (maxDispValue.Length < minStr.Length)
                    maxDispValue = minStr;
                if (maxDispValue.Length < maxStr.Length)
                    maxDispValue = maxStr;

                // 실수형일 경우는 소수형 자리를 없애고 빈문자로 바꿔준다.
                int len = maxDispValue.Length;
                // The text is replaced by one repeated character, so the fitted font depends on
                // length alone and not on which digits appear.
                maxDispValue = "";
                for (int i = 0; i < len; i++)
                    maxDispValue += "O";
            }
            return maxDispValue;
        }

        /// <summary>
        /// 값이 변경될 경우 폰트크기가 달라짐을 방지하기 위해..
        /// .....주먹구구 수치 보정으로 인한 폰트 크기 오차 차단
        /// </summary>
        /// <param name="drawContext"></param>
        /// <param name="rect"></param>
        /// <param name="valueStr"></param>
        private void GetValueFontSize(object drawContext, Rectangle rect, string valueStr)
        {
            //값의 길이가 현재의 최대값을 넘어설 경우 폰트를 다시 계산한다.
            if (GetMaxLenDispValue().Length < valueStr.Length)
            {
                // Refitting happens only for strings longer than the sample, so shorter values
                // keep the font fitted in ArrangePrivate and the text size does not jump between
                // frames.
                valueFontSize = Drawer.DrawIF.CaclSuitableFontSize(drawContext, rect, valueStr, FontStyle.Normal, null);
            }
        }
        /// <summary>
        /// Value부분을 그림
        /// </summary>
        /// <param name="drawContext">드로우 컨텍스트</param>
        /// <param name="rect">그려질 위치</param>
        /// <param name="valueStr">값String</param>
        private void DrawValue(object drawContext, Rectangle rect, string valueStr)
        {
            //밸류를 표시하기 위한 formatter가 있을 경우 밸류 폰트에 대한 크기를 위해서 처리가 필요함
            if (DataHelper.MeasValueFormater == null)
            {
                // With a measurement formatter present, the font fitted in SetSuitableFont is kept
                // unchanged.
                GetValueFontSize(drawContext, rect, valueStr);
            }
            Size valueStrSize = Drawer.DrawIF.MeasureString(drawContext, valueStr, valueFontSize, FontStyle.Normal, null);
            // Shrinks the rectangle vertically to the text height around its center. Example:
            // height 43 and text height 20 give an inset of 21 - 10 = 11 on each side, leaving 21
            // pixels.
            rect.Inflate(0, -((rect.Height / 2) - (valueStrSize.Height / 2)));
            if (valueStr.Length > 0)
                Drawer.DrawIF.DrawText(drawContext, rect, valueFontSize, valueStr, skin.valueFontColor, Alignment.CenterCenter, null);
        }

        #region 단위 그리기
        /// <summary>
        /// 단위를 그림
        /// </summary>
        /// <param name="drawContext">드로우 컨텍스트</param>
        /// <param name="rect">그려질 위치</param>
        /// <param name="unitStr">단위String</param>
        private void DrawUnit(object drawContext, Rectangle rect, string unitStr)
        {
            if (unitStr.Length > 0)
                Drawer.DrawIF.DrawText(drawContext, rect, unitFontSize, unitStr, skin.unitFontColor, Alignment.CenterCenter, null);
        }
        #endregion
        #region 바 그리기
        /// <summary>
        /// ValueBars 그림
        /// </summary>
        /// <param name="drawContext">드로우 컨텍스트</param>
        /// <param name="rect">그려질 위치</param>
        private void DrawValueBars(object drawContext, Rectangle rect)
        {
            if (drawContext != null)
            {
                Drawer.DrawIF.DrawLine(drawContext, rect, skin.valueBarColor);
            }
        }
        /// <summary>
        /// 바의 위치값을 반환
        /// </summary>
        /// <param name="barHeight">바의 최대 길이</param>
        /// <param name="min">최소값</param>
        /// <param name="max">최대값</param>
        /// <param name="statu">상태</param>
        /// <param name="value">현재 값</param>
        /// <returns>바의 길이</returns>
        private int GetBarPos(int barHeight, double min, double max, DataStatus statu, double value)
        {
            int resultBarHeight = 0;

            // Bounds are ordered and the value clamped first, so reversed bounds such as 10..-10
            // behave like -10..10.
            LimitValue(ref min, ref max, ref value);

            switch (statu)
            {
                case DataStatus.InRange:
                    resultBarHeight = (int)GetPositionFromMin(barHeight, min, max, value);
                    break;
                case DataStatus.OverRange:
                    // Once LimitValue has ordered finite bounds, OverRange fills the whole bar and
                    // UnderRange leaves it empty; any other status gives 0.
                    resultBarHeight = (min <= max) ? barHeight : 0;
                    break;
                case DataStatus.UnderRange:
                    resultBarHeight = (min <= max) ? 0 : barHeight;
                    break;
                default:
                    resultBarHeight = 0;
                    break;
            }
            return resultBarHeight;
        }

        /// <summary>
        /// 상한과 하한값 저장
        /// </summary>
        /// <param name="min">최소값</param>
        /// <param name="max">최대값</param>
        /// <param name="value">현재값</param>
        private void LimitValue(ref double min, ref double max, ref double value)
        {
            if (min > max)
                ConstFuntion<double>.Swap(ref min, ref max);
            if (value > max)
                value = max;
            if (value < min)
                value = min;
        }
        /// <summary>
        /// 바의 위치값을 반환
        /// </summary>
        /// <param name="distance">바의 최대 길이</param>
        /// <param name="min">최소값</param>
        /// <param name="max">최대값</param>
        /// <param name="value">현재 값</param>
        /// <returns>바의 길이</returns>
        private double GetPositionFromMin(int distance, double min, double max, double value)
        {
            double result = 0;

            double gab = max - min;
            if (gab != 0)
            {
                // Rounds half up to whole pixels. Example: min -10, max 10, value 2.5 and distance
                // 200 give 12.5 / 20 × 200 = 125, while value 0.03 gives 100.3, rounded to 100. A
                // zero range or a bound rejected by IsValid gives 0.
                if (IsValid(max) && IsValid(min))
                    result = Math.Floor((((value - min) / (max - min)) * distance) + 0.5);
            }
            else
                result = 0;

            return result;
        }

        /// <summary>
        /// 바의 위치값을 반환
        /// </summary>
        /// <param name="distance">바의 최대 길이</param>
        /// <param name="min">최소값</param>
        /// <param name="max">최대값</param>
        /// <param name="value">현재 값</param>
        /// <returns>바의 길이</returns>
        private double GetPositionFromMax(int distance, double min, double max, double value)
        {
            double result = 0;

            double gab = max - min;
            if (gab != 0)
            {
                // Measures from max toward min instead. Example: min -10, max 10, value 5 and
                // distance 200 give (5 - 10) / (-10 - 10) × 200 = 50.
                if (IsValid(max) && IsValid(min))
                    result = Math.Floor((((value - max) / (min - max)) * distance) + 0.5);
            }
            else
                result = 0;

            return result;
        }

        /// <summary>
        /// 최대값과 최소값이 적합한지 체크
        /// </summary>
        /// <param name="value">체크할 값</param>
        /// <returns>유효성</returns>
        private bool IsValid(double value)
        {
            // double.MaxValue and double.MinValue are rejected along with NaN and infinities, so a
            // range set to either extreme gives a zero-length bar.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value != double.MaxValue && value != double.MinValue;
        }

        #endregion

        /// <summary>
        /// value, valueStr, unitStr 획득
        /// </summary>
        private void GetValueAndUnitStr(out double value, out DataStatus status, out string valueStr, out string unitStr)
        {
            value = 0;
            byte sourceType = 0;
            // The out argument below is the statu field, not the status parameter, so each read
            // stores the channel's status on the object. Without a channel, the last stored status
            // and a value of 0 are used.
            if (this.channel != null)
                this.channel.GetData(out value, out statu, out sourceType);

            status = this.statu;
            valueStr = "";
            unitStr = GetOriginalUnit();

            string preMersureUnit = null;
            //상태가 값이 표시된다거나 자동 단위변환이 들어간다면...
            if (status == DataStatus.InRange)
            {
                // Unit conversion applies only to in-range values in fixed format, with auto
                // conversion on and a channel set; the prefix string it returns is put in front of
                // the unit.
                if ((valueFormatType == DigitFormat.Fixed) && this.dimensionAutoConvert && this.channel != null)
                {
                    DataHelper.ConvertValueToString(value, status, channel.GetDeciPos(), unitStr, out valueStr, out preMersureUnit);
                    // For a unit of "s" with a value formatter registered, the unit is dropped and
                    // the converted value string is kept as is.
                    if (unitStr == "s" && DataHelper.ValueFormater != null)
                    {
                        unitStr = "";
                        return;
                    }

                    unitStr = preMersureUnit + unitStr;
                }
                else
                    valueStr = value.ToString(GetValueFormat());
            }
            else
                valueStr = DataStatusHelper.GetStatusLabel(status);
        }

        private string GetValueFormat()
        {
            string format = "";

            // Decimal places come from the deciPos field set through SetDeciPos, and "F" or "E"
            // follows the format type. Example: deciPos 2 gives "F2", showing 3.14159 as 3.14.
            // Without a channel, four fixed decimals are used.
            if (this.channel != null)
            {
                if (valueFormatType == DigitFormat.Fixed)
                    format = "F" + this.deciPos.ToString();
                else
                    format = "E" + this.deciPos.ToString();
            }
            else
                format = "F4";

            return format;
        }

        private string GetOriginalUnit()
        {
            string unit = "";
            if (this.channel != null)
                unit = this.channel.GetUnit();
            return unit;
        }
        #endregion
    }
}
