using MelviRix.DriverEx;

namespace MelviRix.Driver
{
    partial class ZGX15DCPower : IDevCommon
    {
        #region 公共方法

        #endregion

        #region 公共属性

        #endregion

        #region 私有方法

        #endregion
    }
}
