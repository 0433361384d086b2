/*
 * Declares one callback that is handed a 64-bit count.
 */
using System;

namespace MelviRix.Data.Engine
{
    public interface IExecutable
    {
        void OnExecute(Int64 count);
    }
}
