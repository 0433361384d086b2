/*
 * Static helpers that order, clamp, limit and count the sample range between two cursor indexes,
 * where both ends are inclusive.
 */
using MelviRix.Data.Core;

namespace MelviRix.Monitor {
    public static class CursorHelper {
        /// <summary>
        /// Swaps the two so that cursorA is the smaller: (9, 4) becomes (4, 9).
        /// </summary>
        public static void CheckCursor(ref long cursorA, ref long cursorB) {
            if (cursorA > cursorB) {
                long tmp = cursorA;
                cursorA = cursorB;
                cursorB = tmp;
            }
        }

        public static void CheckCursor(IDataProvider provider, ref long cursorA, ref long cursorB, bool compareAB = true) {
            if (compareAB) {
                CheckCursor(ref cursorA, ref cursorB);
            }

            // Clamps both cursors into the provider's readable range, OriginNo to NextNo - 1. With
            // OriginNo 10 and NextNo 50, (5, 70) becomes (10, 49). When compareAB is false the
            // order is kept and only the range is enforced.
            if (cursorA < provider.OriginNo) {
                cursorA = provider.OriginNo;
            }
            if (cursorA > provider.NextNo - 1) {
                cursorA = provider.NextNo - 1;
            }

            if (cursorB < provider.OriginNo) {
                cursorB = provider.OriginNo;
            }
            if (cursorB > provider.NextNo - 1) {
                cursorB = provider.NextNo - 1;
            }
        }

        /// <summary>
        /// check the curster data number and modify the end cursor to ensure the maximum data number
        /// </summary>
        /// <param name="cursorA"></param>
        /// <param name="cursorB"></param>
        /// <param name="maxDataNum"></param>
        public static bool LimitCursor(ref long cursorA, ref long cursorB, int maxDataNum = 100000000) {
            // Shortens the range from its later end so it holds at most maxDataNum samples, and
            // returns false when it had to. A=0, B=199 with max 100 gives B=99.
            bool ret = true;
            if(cursorB >= cursorA) {
                if (cursorB - cursorA + 1 > maxDataNum) {
                    cursorB = cursorA + maxDataNum - 1;
                    ret = false;
                }
            }
            else {
                if (cursorA - cursorB + 1 > maxDataNum) {
                    cursorA = cursorB + maxDataNum - 1;
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Calculate the data number between two cursors; [A, B]
        /// </summary>
        /// <param name="cursorA"></param>
        /// <param name="cursorB"></param>
        /// <returns></returns>
        public static int CalcCursorDataNum(long cursorA, long cursorB) {
            CheckCursor(ref cursorA, ref cursorB);

            // Inclusive count: (4, 9) gives 6. The cursors are ordered first, so the order they
            // are passed in does not matter.
            return (int)(cursorB - cursorA + 1);
        }
    }
}
