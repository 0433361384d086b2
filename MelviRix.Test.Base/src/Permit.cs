/*
 * Holds a permission's ID and names; GetDisplayName returns Name for LCID 2052 and otherwise
 * builds a spaced form of innerName.
 */
using System;
using System.Text;

namespace MelviRix.Test.Base
{
    public class Permit
    {
        public Int64 id;
        public string innerName;
        public string name;
        public string Name { get { return name; } set { name = value; } }

        public Permit()
        {
            id = -1;
            name = "permission01";
            innerName = "permission01";
        }

        public string GetDisplayName(Int64 lcid)
        {
            string displayName = "";

            // 2052 is 0x804, the value SystemSetting.GetSystemLCID returns when the language is
            // not English.
            if (lcid == 2052)
            {
                displayName = Name;
            }
            else
            {
                if (innerName.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();

                    sb.Append(innerName[0]);

                    // A space goes before each uppercase letter after the first, so "ViewReport"
                    // gives "View Report" and "ABC" gives "A B C"; an empty innerName gives "".
                    for (int i = 1; i < innerName.Length; i++)
                    {
                        char ch = innerName[i];
                        if (char.IsUpper(ch))
                        {
                            sb.Append(' ');
                        }

                        sb.Append(ch);
                    }
                    displayName = sb.ToString();
                }
            }

            return displayName;
        }        
    }
}
