/*
 * Shows a tag's current value, optionally followed by its unit, as left-aligned text in a box with
 * optional border and fill, and lets the user replace that value. SetSetting loads colors, border,
 * range and format options, and ArrangePrivate picks a fixed or fitted font size. DrawPrivate
 * reads the channel through DataAccess on each draw, renders it and records the last in-range text
 * in Text. A mouse release inside the item calls Activate. OnActivated asks for a new value
 * through either the canvas's input dialog or its inline text editor, clamps it to a span and
 * hands it to the canvas's write action. DigitalOutputExtAction carries four colors read from
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MelviRix.Data.Core;
using MelviRix.Graph.Core;
using MelviRix.Platform;
using Drawer = MelviRix.Platform.Drawer;
using FontStyle = MelviRix.Platform.FontStyle;

namespace MelviRix.Graph.Control
{
    /// <summary>
    /// 디지탈 아웃풋 캐릭터
    /// </summary>
    public class DigitalOutput : GraphItem
    {
        #region Field
        /// <summary>
        /// Inset in pixels on every side of the area the auto-fitted font must fit.
        /// </summary>
        private const int margin = 4;
        private const float widthHeightRatio = 2.0f;
        private const string eMaxLenDispValue = "-8.8888E-16";
        private const string fMaxLenDispValue = "-8.88888";

        /// <summary>
        /// Font size used for drawing, set from FontSize or fitted in ArrangePrivate.
        /// GetValueFontSize may refit it during a draw, and the new size persists.
        /// </summary>
        private int drawFontSize = 1;

        private GraphEventManager eventMgr = null;

        #endregion Field

        #region Property
        /// <summary>
        /// 지수표기법 여부
        /// </summary>
        public DigitFormat Format { get; private set; }
        /// <summary>
        /// 선 굵기
        /// </summary>
        public int BorderWidth
        {
            get;
            set;
        }
        /// <summary>
        /// Border를 표시 여부 (Border를 표시하려면 true로 해야함)
        /// </summary>
        public bool BorderOn
        {
            get;
            set;
        }
        /// <summary>
        /// 단위 표시 여부
        /// </summary>
        public bool DisplayUnit
        {
            get;
            set;
        }
        /// <summary>
        /// 당대값 표시형식
        /// </summary>
        public ValueDispFormats ValDispFmt
        {
            get;
            set;
        }
        /// <summary>
        /// 최소값
        /// </summary>
        public double Min
        {
            get;
            set;
        }
        /// <summary>
        /// 최대값
        /// </summary>
        public double Max
        {
            get;
            set;
        }

        /// <summary>
        /// Output으로 입력되는 값
        /// </summary>
        public string Text { get; set; } = "";

        /// <summary>
        /// 폰트 종류
        /// </summary>
        public string FontName
        {
            get;
            set;
        } = "Arial";

        /// <summary>
        /// 활성화시 글꼴색
        /// </summary>
        public PColor EnableTextClr
        {
            get;
            set;
        } = PColor.White;

        /// <summary>
        /// 비활성화시 글꼴색
        /// </summary>
        public PColor DisableTextClr
        {
            get;
            set;
        } = PColor.Gray;

        /// <summary>
        /// 선색
        /// </summary>
        public PColor BorderColor
        {
            get;
            set;
        } = PColor.Black;

        /// <summary>
        /// Fill을 표시 여부 (Fill을 표시하려면 true로 해야함)
        /// </summary>
        public bool Fill
        {
            get;
            set;
        } = true;

        /// <summary>
        /// 활성화시 배경색
        /// </summary>
        public PColor EnableFillClr
        {
            get;
            set;
        } = PColor.Gray;

        /// <summary>
        /// 비활성화시 배경색
        /// </summary>
        public PColor DisableFillClr
        {
            get;
            set;
        } = PColor.Black;

        /// <summary>
        /// 대상 태그
        /// </summary>
        public int Tag
        {
            get;
            set;
        } = 1;

        /// <summary>
        /// 소수점 자리 (0-10)
        /// </summary>
        public int DecimalPos
        {
            get;
            set;
        } = 4;

        /// <summary>
        /// 확인 다이얼로그 
        /// </summary>
        public bool ConfirmDlg { get; set; } = true;
        #endregion Property

        #region Method
        public DigitalOutput()
        {
            // Assigns OnActivated as the base item's Activated handler, replacing any handler set
            // before.
            base.Activated = new EventHandler(this.OnActivated);
        }

        /// <summary>
        /// 설정정보등록하기
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="resMgr"></param>
        /// <param name="eventMgr"></param>
        public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
        {
            base.SetSetting(setting, resMgr, eventMgr);

            this.eventMgr = eventMgr;
            FontName = (string)ParamHelper.GetParamValue(setting, "FontType", typeof(string));      // 폰트 종류
            int fontSize = (int)ParamHelper.GetParamValue(setting, "FontSize", typeof(int));        // 폰트 크기
            // The setting is in pixels and stored in points. A FontSize of zero or less makes
            // ArrangePrivate fit the font to the area instead.
            FontSize = (int)ParamHelper.PixelsToPoints(fontSize);

            EnableTextClr = (PColor)ParamHelper.GetParamValue(setting, "EnableTextClr", typeof(PColor)); // 활성화시 글꼴색
            DisableTextClr = (PColor)ParamHelper.GetParamValue(setting, "DisableTextClr", typeof(PColor));       // 비활성화시 글꼴색

            BorderWidth = (int)ParamHelper.GetParamValue(setting, "LineWidth", typeof(int));           // 선 굵기
            // Border and fill are each on only when their setting is exactly the string
            // "SelectColor"; the colors are read regardless.
            BorderOn = (string)ParamHelper.GetParamValue(setting, "LineColor", typeof(string)) == "SelectColor"; // Border를 표시할 것인가
            BorderColor = (PColor)ParamHelper.GetParamValue(setting, "LineColorDef", typeof(PColor));       // 선색
            Fill = (string)ParamHelper.GetParamValue(setting, "Fill", typeof(string)) == "SelectColor";   // Fill을 표시할 것인가
            EnableFillClr = (PColor)ParamHelper.GetParamValue(setting, "EnableFillClr", typeof(PColor));     // 활성화시 배경색
            DisableFillClr = (PColor)ParamHelper.GetParamValue(setting, "DisableFillClr", typeof(PColor));    // 비활성화시 배경색
            Tag = (int)ParamHelper.GetParamValue(setting, "Tag", typeof(int));              // 대상 태그
            DisplayUnit = (bool)ParamHelper.GetParamValue(setting, "DisplayUnit", typeof(bool));          // 단위 표시 여부
            ValDispFmt = (ValueDispFormats)ParamHelper.GetParamValue(setting, "ValDispFmt", typeof(ValueDispFormats));    // 당대값 표시형식
            DecimalPos = (int)ParamHelper.GetParamValue(setting, "DecimalPlace", typeof(int));    // 소수점 자리
            Min = (double)ParamHelper.GetParamValue(setting, "Min", typeof(double));         // 최소값
            Max = (double)ParamHelper.GetParamValue(setting, "Max", typeof(double));          // 최대값
            ConfirmDlg = (bool)ParamHelper.GetParamValue(setting, "ConfirmDlg", typeof(bool));           // 확인 다이얼로그
        }
                
        #region Draw
        public override void MouseUp(MouseButtons button, Point point, Gesture gesture = null)
        {
            // A disabled item ignores clicks; an enabled one calls Activate only when the release
            // point hits it.
            if (!Enable) return;
            
            if (IsSelected(point))
            {
                Activate();
            }
        }

        public override void MouseDoubleClick(MouseButtons button, Point point)
        {
            // A double click is forwarded as a mouse-down.
            this.MouseDown(button, point);
        }

        /// <summary>
        /// 하드코딩 부분
        /// </summary>
        /// <param name="dc"></param>
        public override void DrawPrivate(object dc)
        {
            if (!IsVisible()) return;

            Rectangle rect = new Rectangle();
            GetLocation(out rect);

            // Colors default to the item's fore, border and back colors; a SimpleDigitalExtAction
            // returned by GetValidAction overrides all three.
            PColor fontColor = this.ForeColor;
            PColor borderColor = BorderColor;
            PColor backColor = this.BackColor;

            SimpleDigitalExtAction attr = GetValidAction() as SimpleDigitalExtAction;
            if (attr != null)
            {
                fontColor = attr.FontColor;
                borderColor = attr.BorderColor;
                backColor = attr.BackColor;
            }

            // With BorderOn false, the border is drawn with width 0.
            DrawBorder(dc, rect, borderColor, BorderOn ? BorderWidth : 0, backColor, Fill);

            double value = 0;
            DataStatus status = DataStatus.NotDefined;
            byte sourceType = 0;
            DataAccess.GetChannelData(dataProvider, Tag, out value, out status, out sourceType);

            string unit = "";
            double min = 0;
            double max = 100;
            // Only the unit is used here; the channel's min and max do not affect drawing.
            DataAccess.GetChannelInfo(dataProvider, Tag, out min, out max, out unit);

            DrawString(dc, rect, fontColor, value, status, unit);
        }

        #endregion
        #endregion Method


        #region Method
        #region 그리기 함수
        public override void ArrangePrivate()
        {
            // A positive FontSize is used as is. Otherwise the font is fitted when a back context
            // exists; without one, drawFontSize keeps its previous value, initially 1.
            if (FontSize <= 0)
            {
                if (BackDC() != null)
                {
                    this.drawFontSize = CalcSuitableFont();
                }
            }
            else
            {
                this.drawFontSize = FontSize;
            }
        }

        private int CalcSuitableFont()
        {
            int drawFontSize = 12;
            object backDC = BackDC();
            if (backDC != null)
            {
                // Example: a 120 × 40 area gives a fit rectangle of (4, 4, 112, 32).
                Rectangle preErrorRect = new Rectangle(margin, margin, Rect.Width - (2 * margin), Rect.Height - (2 * margin));
                
                string valueStr = GetMaxLenDispString();
                drawFontSize = Drawer.DrawIF.CaclSuitableFontSize(backDC, preErrorRect, valueStr, FontStyle.Normal, null);
            }
            return drawFontSize;
        }

        /// <summary>
        /// 최대 길이 문자열 얻기
        /// </summary>
        /// <returns></returns>
        private string GetMaxLenDispString()
        {
            string unit = "";
            double min = 0;
            double max = 100;
            DataAccess.GetChannelInfo(dataProvider, Tag, out min, out max, out unit);

            // Same worst-case sample rule as the value text, but only for DigitFormat.Fixed, with
            // the unit appended when shown. Example: Fixed, two decimals and range 0..100 give
            // "0.00" and "100.00", both shorter than the 8-character sample. The result is eight O
            // characters, plus "V" for a unit of V.
            string maxDispValue = eMaxLenDispValue;
            // Format이 지수표기이면 eMaxLenDispValue로, 아니면 fMaxLenDispValue 길이를 가진 문자열로 선택하고
            // 보정치가 최소값, 최대값 문자열 길이보다 작으면 보정
            if (Format == DigitFormat.Fixed)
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
                maxDispValue = "";
                for (int i = 0; i < len; i++)
                    maxDispValue += "O";
            }
            if (DisplayUnit)
            {
                maxDispValue += unit;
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
            if (GetMaxLenDispString().Length < valueStr.Length)
            {
                // Refits only when the drawn text is longer than the sample, so shorter values
                // keep a steady font size.
                drawFontSize = Drawer.DrawIF.CaclSuitableFontSize(drawContext, rect, valueStr, FontStyle.Normal, null);
            }
        }

        private void DrawString(object dc, Rectangle rect, PColor fontColor, double value, DataStatus status, string unit)
        {
            string text = "";

            // In-range values are formatted and remembered in Text. Any other status shows its
            // label and clears Text, so the inline editor starts empty.
            if (status == DataStatus.InRange)
            {
                text = value.ToString(GetValueFormat());
                this.Text = text;
            }
            else
            {
                text = DataStatusHelper.GetStatusLabel(status);
                this.Text = "";
            }
            if (DisplayUnit)
                text += unit;

            // The font may be refitted before measuring, so the centering below uses the size
            // actually drawn.
            this.GetValueFontSize(dc, rect, text);
            Size SIZE = Drawer.DrawIF.MeasureString(dc, text, drawFontSize, FontStyle.Normal, FontName);
            // Shrinks the rectangle to the text height around its center. Example: height 40 and
            // text height 18 give an inset of 20 - 9 = 11 per side, leaving 18.
            rect.Inflate(0, -(rect.Height / 2 - SIZE.Height / 2));
            if (text.Length > 0)
                Drawer.DrawIF.DrawText(dc, rect, drawFontSize, text, fontColor, Alignment.LeftCenter, FontName);
        }
        #endregion

        private string GetValueFormat()
        {
            string format = "";

            IChannel channel = DataAccess.GetChannel(dataProvider, Tag);
            if (channel != null)
            {
                // Decimals follow the channel unless ValDispFmt is User, which uses DecimalPos.
                // Example: User, DecimalPos 3 and Fixed give "F3", so 12.34567 shows as 12.346;
                // Floating gives "E3". Without a channel the format is "F4".
                int DeciPos = channel.GetDeciPos();
                if (ValDispFmt == ValueDispFormats.User)
                    DeciPos = this.DecimalPos;

                if (Format == DigitFormat.Fixed)
                    format = "F" + DeciPos.ToString();
                else
                    format = "E" + DeciPos.ToString();
            }
            else
                format = "F4";

            return format;
        }

        #endregion

        #region Action
        private void OnActivated(object sender, EventArgs e)
        {
            // 팝업 - 데이터 입력
            GraphCanvas canvas = GetParent(typeof(GraphCanvas)) as GraphCanvas;
            // Nothing happens unless the item sits under a GraphCanvas, which supplies the input
            // and write callbacks.
            if (canvas != null)
            {
                double spanLower = Min;
                double spanUpper = Max;

                // The span is the configured Min..Max unless ValDispFmt is Db_span, which takes
                // the channel's range from the data provider.
                if (ValDispFmt == ValueDispFormats.Db_span)
                {
                    double min, max;
                    string unit;
                    DataAccess.GetChannelInfo(dataProvider, Tag, out min, out max, out unit);
                    spanLower = min;
                    spanUpper = max;
                }
                if (ConfirmDlg)                
                {
                    // With ConfirmDlg on but no InputValueAction on the canvas, activation does
                    // nothing.
                    if (canvas.InputValueAction != null)
                    {
                        // 팝업창 띄우기
                        double val;
                        DataStatus status;
                        byte sourceType;
                        DataAccess.GetChannelData(dataProvider, this.Tag, out val, out status, out sourceType);

                        // The dialog gets the current channel value and the span; a null result
                        // means nothing is written.
                        double? newVal = canvas.InputValueAction(val, spanLower, spanUpper);
                        if (newVal != null)
                        {
                            // The upper clamp runs first, then the lower. With a span of 0..100,
                            // an entry of 150 writes 100 and -5 writes 0. If the lower bound
                            // exceeds the upper, the lower bound wins: span 10..0 turns 5 into 10.
                            if (newVal > spanUpper)
                                newVal = spanUpper;
                            if (newVal < spanLower)
                                newVal = spanLower;

                            if (canvas.WriteConstAction != null)
                                canvas.WriteConstAction(Tag, (double)newVal);
                        }
                    }
                }
                else
                {
                    Rectangle loca = new Rectangle();
                    // The inline editor is placed over the item, starts with the last displayed
                    // text and uses the current drawing font size.
                    this.GetLocation(out loca);

                    // 입력란 띄우기
                    canvas.TextEditEvent?.Invoke(loca, Text, drawFontSize, str =>
                    {
                        double newVal;
                        // double.TryParse uses the current culture; text that does not parse is
                        // dropped without writing anything.
                        if (double.TryParse(str, out newVal))
                        {
                            // Clamped the same way as dialog input before the optional write
                            // action runs.
                            if (newVal > spanUpper)
                            {
                                newVal = spanUpper;
                            }
                            if (newVal < spanLower)
                            {
                                newVal = spanLower;
                            }
                            canvas.WriteConstAction?.Invoke(Tag, newVal);
                        }
                    });
                }
            }
        }
        #endregion Action
    }

    /// <summary>
    /// DigitalOutput 확장 액션 정보
    /// </summary>
    public class DigitalOutputExtAction : GraphExtAction
    {
        /// <summary>
        /// 활성화시 글꼴색
        /// </summary>
        public PColor EnableTextClr
        {
            get;
            set;
        } = PColor.White;

        /// <summary>
        /// 비활성화시 글꼴색
        /// </summary>
        public PColor DisableTextClr
        {
            get;
            set;
        } = PColor.Gray;

        /// <summary>
        /// 활성화시 배경색
        /// </summary>
        public PColor EnableFillClr
        {
            get;
            set;
        } = PColor.Gray;

        /// <summary>
        /// 비활성화시 배경색
        /// </summary>
        public PColor DisableFillClr
        {
            get;
            set;
        } = PColor.Black;

        public DigitalOutputExtAction() : base()
        {
        }

        /// <summary>
        /// The four colors are read after the base settings, overwriting the initializer defaults.
        /// </summary>
        public override void SetSetting(List<string> setting, ResourceManager resMgr, GraphEventManager eventMgr)
        {
            base.SetSetting(setting, resMgr, eventMgr);

            EnableTextClr = (PColor)ParamHelper.GetParamValue(setting, "EnableTextClr", typeof(PColor)); // 활성화시 글꼴색
            DisableTextClr = (PColor)ParamHelper.GetParamValue(setting, "DisableTextClr", typeof(PColor));       // 비활성화시 글꼴색
            EnableFillClr = (PColor)ParamHelper.GetParamValue(setting, "EnableFillClr", typeof(PColor));     // 활성화시 배경색
            DisableFillClr = (PColor)ParamHelper.GetParamValue(setting, "DisableFillClr", typeof(PColor));    // 비활성화시 배경색
        }
    }

}
