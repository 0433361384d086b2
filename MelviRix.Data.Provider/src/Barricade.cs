/*
 * Keeps a set of registrations, each under an id handed out by AddBarricade and holding a data
 * number, and reports the smallest data number currently set among them. INVALID_DATANO marks a
 * registration with no number yet, and it is also the result when no registration has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Data.Provider
{
    class Barricade
    {
        public const long INVALID_DATANO = -1;

        // 一组Barricade的键是该组Barricade的唯一Id，值是该Barricade的当前数据编号
        private Dictionary<long, long> barricadeDict;

        private long nextBarricadeId;

        public Barricade()
        {
            barricadeDict = new Dictionary<long, long>();
            nextBarricadeId = 0;
        }

        /// <summary>
        /// 添加一个新的Barricade
        /// </summary>
        public long AddBarricade()
        {
            // Ids count up from 0 and are not handed out again after removal; a new entry starts
            // unset.
            long id = nextBarricadeId;
            nextBarricadeId++;
            barricadeDict[id] = INVALID_DATANO;
            return id;
        }

        /// <summary>
        /// 更新指定Barricade的数据编号，不存在该Barricade时返回false
        /// </summary>
        public bool UpdateBarricade(long id, long dataNo)
        {
            bool ret = false;
            // An unknown id is reported with false and no entry is added for it.
            if (barricadeDict.ContainsKey(id))
            {
                barricadeDict[id] = dataNo;
                ret = true;
            }
            return ret;
        }

        public bool RemoveBarricade(long id)
        {
            return barricadeDict.Remove(id);
        }

        /// <summary>
        /// 获取当前所有Barricade值中最小值，无值则返回INVALID_DATANO
        /// </summary>
        public long GetBarricadeDataNo()
        {
            long firstNo = INVALID_DATANO;
            // Unset entries are skipped; e.g. values -1, 120 and 80 give 80, while an empty set or
            // one holding only -1 values gives -1.
            foreach (var pair in barricadeDict)
            {
                if (pair.Value != INVALID_DATANO)
                {
                    if (firstNo == INVALID_DATANO)
                    {
                        firstNo = pair.Value;
                    }
                    else
                    {
                        firstNo = Math.Min(pair.Value, firstNo);
                    }
                }
            }
            return firstNo;
        }
    }
}
