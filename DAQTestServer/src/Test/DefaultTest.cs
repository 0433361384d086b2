/*
 * A recoverable test that only adds a recording path: its trend data file is placed in the temp
 * subfolder of DataFolder and named by the test setting, while all construction is left to the
 * base class.
 */
using MelviRix.Log;
using MelviRix.Data.Core;
using MelviRix.Data.Engine;
using MelviRix.Driver;
using MelviRix.Message;
using MelviRix.Server.Base;
using MelviRix.Test.Base;
using MelviRix.Test.DBAccess;
using MelviRix.Test.Logic;

namespace MelviRix.Server.Test
{
    public class DefaultTest : RecoverableTest
    {
        #region Constructor
        public DefaultTest(DataEngine engine, string dataFolder,
                           DeviceSetting[] devices = null, bool trialMode = false)
            : base(engine, dataFolder, devices, trialMode)
        {
        }
        #endregion

        #region External Data

        public override string FileFullPath
        {
            get
            {
                return DataFolder + "/temp/" + Setting.MakeTrendDataFileName();
            }
        }

        #endregion
    }
}
