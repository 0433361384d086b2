using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Server.Test
{
    /// <summary>
    /// The tests the server holds open, by test id: a test is added when a session opens it (or
    /// when the server recovers or starts it), and leaves when no session uses it and it does not
    /// run (ITest.IsUnused).
    /// </summary>
    public class TestRegistry
    {
        private readonly Dictionary<long, ITest> tests = new Dictionary<long, ITest>();

        public ITest Get(long testID)
        {
            lock (tests)
            {
                ITest test;
                tests.TryGetValue(testID, out test);
                return test;
            }
        }

        /// <summary>
        /// The open test of that id, or the one create makes when there is none; create may give
        /// null.
        /// </summary>
        public ITest GetOrAdd(long testID, Func<ITest> create)
        {
            lock (tests)
            {
                ITest test;
                if (!tests.TryGetValue(testID, out test))
                {
                    test = create();
                    if (test != null)
                    {
                        tests.Add(testID, test);
                    }
                }
                return test;
            }
        }

        public void Add(long testID, ITest test)
        {
            lock (tests)
            {
                tests[testID] = test;
            }
        }

        public ITest Remove(long testID)
        {
            lock (tests)
            {
                ITest test;
                if (tests.TryGetValue(testID, out test))
                {
                    tests.Remove(testID);
                }
                return test;
            }
        }

        /// <summary>
        /// Removes the test of that id when nothing uses it any more
        /// </summary>
        public bool RemoveIfUnused(long testID)
        {
            lock (tests)
            {
                ITest test;
                if (tests.TryGetValue(testID, out test) && test.IsUnused())
                {
                    tests.Remove(testID);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes every test nothing uses any more
        /// </summary>
        public void RemoveUnused()
        {
            lock (tests)
            {
                foreach (long id in tests.Where(t => t.Value.IsUnused()).Select(t => t.Key).ToList())
                {
                    tests.Remove(id);
                }
            }
        }

        public List<ITest> GetAll()
        {
            lock (tests)
            {
                return tests.Values.ToList();
            }
        }
    }
}
