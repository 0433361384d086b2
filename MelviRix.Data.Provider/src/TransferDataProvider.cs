using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
    /// <summary>
    /// Provider that carries data from one provider to another. Providers that append from it
    /// copy it record by record through their scan path (AppendData(dataNo, scan)), never by
    /// taking its channels' data lists.
    /// </summary>
    public class TransferDataProvider : MemDataProvider
    {
        public TransferDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int maxDataNum = 10000, bool dataStatusExist = true)
            : base(tags, originNo, originTime, interval, maxDataNum, dataStatusExist, false)
        {
        }
    }
}
