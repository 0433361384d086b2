/*
 * Keeps a process-wide registry that maps predict algorithm names to the factory that creates
 * them. The constructor fills a fixed list of factories. Initialize must be called before any
 * lookup: it initializes each factory and registers that factory's algorithm names. When two
 * factories offer the same name, the first one keeps it. CreateDataPredictInstance then resolves a
 * name to its factory and returns null, with a log entry, when the name is not registered.
 * Deinitialize passes the call on to every factory in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.DataPredict.LibDataPredict;
using MelviRix.DataPredict.LibDataPredictImpl;
using MelviRix.Log;

namespace MelviRix.Server.LibPredictEngine
{
    public class PredictAlgorithmManager
    {
        /// <summary>
        /// Shared single instance; the constructor is private, so all callers go through this one
        /// registry.
        /// </summary>
        public static PredictAlgorithmManager Instance = new PredictAlgorithmManager();

        private List<IPredictAlgorithmFactory> _factorys;
        private Dictionary<string, IPredictAlgorithmFactory> _algorithmFactoryDict;

        private PredictAlgorithmManager()
        {//理论上每次添加新Predict Algorithm后需更改此处
            _factorys = new List<IPredictAlgorithmFactory>() { new PredictAlgorithmFactory() };
            _algorithmFactoryDict = new Dictionary<string, IPredictAlgorithmFactory>();
        }

        public void Initialize()
        {
            foreach (var f in _factorys)
            {
                try
                {
                    // A factory whose Initialize returns false contributes no names, so its
                    // algorithms cannot be created.
                    if (f.Initialize())
                    {
                        foreach (var n in f.GetAlgorithmNames())
                        {
                            // Duplicate names keep the factory registered first and only log the
                            // factory that was skipped.
                            if (!_algorithmFactoryDict.ContainsKey(n))
                            {
                                _algorithmFactoryDict.Add(n, f);
                            }
                            else
                            {
                                LogWriter.Instance.WriteToLog(EventLogEntryType.Information,
                                    string.Format("Predict algorithm name {0} is duplicated, inuse factory type: {1}, unused factory type: {2}.",
                                        n, _algorithmFactoryDict[n].GetType(), f.GetType()));
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Predict algorithm factory initialize failed, factory type: {0}.", f.GetType()));
                    }
                }
                catch (Exception ex)
                {
                    // An exception is logged and the loop moves on to the next factory; any names
                    // already added before the throw stay registered.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("GetAlgorithmNames failed."));
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
        }
        public void Deinitialize()
        {
            // Called on every factory in the list, including any whose Initialize failed or threw.
            foreach (var f in _factorys)
            {
                f.Deinitialize();
            }
        }

        public List<string> GetAlgorithmNames()
        {
            // Returns a sorted copy, so callers cannot change the registry through it.
            return _algorithmFactoryDict.Keys.OrderBy(n => n).ToList();
        }

        public IDataPredict CreateDataPredictInstance(string algorithmName, string param)
        {
            IDataPredict inst = null;
            IPredictAlgorithmFactory factory;
            if (_algorithmFactoryDict.TryGetValue(algorithmName, out factory) && factory != null)
            {
                inst = factory.CreatePredictAlgorithmInstance(algorithmName, param);
            }
            else
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format("Unsupport predict algorithm name: {0}.", algorithmName));
            }

            return inst;
        }
    }
}
