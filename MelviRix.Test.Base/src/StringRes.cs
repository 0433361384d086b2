/*
 * One localized text entry keyed by ID and LCID, both -1 until set, with empty text.
 */
using System;

namespace MelviRix.Test.Base
{
    public class StringRes
    {
        public Int64 ID { get; set; }
        public Int64 LCID { get; set; }
        public string Text { get; set; }

        public StringRes()
        {
            ID = -1;
            LCID = -1;
            Text = "";
        }
    }
}
