using System;

namespace MelviRix.Server.Base
{
    /// <summary>
    /// Told that the test record testID changed (GlobalDBContext.TBTestChanged)
    /// </summary>
    public delegate void NotifyTBTestChangedHandler(object sender, Guid contextID, long testID);
}
