/*
 * Holds mail alert switches and their thresholds. By default every check is off, SpaceAlert is 10
 * and both alert counts are 5.
 */
namespace MelviRix.Test.Base
{
    public class MailAlertSetting
    {
        public bool KeyCheck { get; set; }

        public bool DiskSpaceCheck { get; set; }

        public double SpaceAlert { get; set; }

        public bool ClientCheck { get; set; }

        public int ClientAlertCount { get; set; }

        public bool TestCheck { get; set; }

        public int TestAlertCount { get; set; }

        public MailAlertSetting()
        {
            KeyCheck = false;
            DiskSpaceCheck = false;
            SpaceAlert = 10.00D;
            ClientCheck = false;
            ClientAlertCount = 5;
            TestCheck = false;
            TestAlertCount = 5;
        }

        /// <summary>
        /// MemberwiseClone gives an independent copy here, since every property is a bool, int or
        /// double.
        /// </summary>
        public MailAlertSetting Clone()
        {
            return this.MemberwiseClone() as MailAlertSetting;
        }
    }
}
