using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using MelviRix.DataPredict.LibDataPredict;
using Python.Runtime;

namespace MelviRix.DataPredict.LibDataPredictImpl
{
    /// <summary>
    /// Standard data predict class.
    /// </summary>
    class DataPredict : IDataPredict
    {
        #region Constructors.

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="algorithmName"></param>
        public DataPredict(string algorithmName)
        {
            _algorithmName = algorithmName;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="algorithmName"></param>
        public DataPredict(string algorithmName, double targetValue)
        {
            _algorithmName = algorithmName;
            _targetValue = targetValue;
        }
        #endregion


        #region Public methods.

        /// <summary>
        /// Initialize py env.
        /// </summary>
        /// <param name="pythonDllPath"></param>
        /// <returns></returns>
        public static bool Initialize(string pythonDllPath)
        {
            // The engine is process-wide. Later calls return true and ignore the given DLL path.
            if (PythonEngine.IsInitialized)
            {
                return true;
            }

            try
            {
                // The DLL path must be set before the engine starts.
                Runtime.PythonDLL = pythonDllPath;
                // pythonnet scans the public types of the loaded assemblies, and in an AssemblyLoad
                // handler those of every assembly loaded later, and lets the error of an assembly
                // whose public types cannot load (WPF types on Mono) escape that handler. Mono runs
                // the handler under its loader lock and keeps the lock when it throws, so every other
                // thread then hangs. So what the loaded assemblies' public types need is loaded here
                // first, and after the start the handler runs inside one that drops its error.
                int loadedCount;
                do
                {
                    Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                    loadedCount = loaded.Length;
                    foreach (Assembly assembly in loaded)
                    {
                        try
                        {
                            assembly.GetExportedTypes();
                        }
                        catch (Exception)
                        {
                        }
                    }
                } while (AppDomain.CurrentDomain.GetAssemblies().Length != loadedCount);
                PythonEngine.Initialize();
                FieldInfo scanField = typeof(PythonEngine).Assembly.GetType("Python.Runtime.AssemblyManager")?.GetField("lhandler", BindingFlags.NonPublic | BindingFlags.Static);
                if (scanField?.GetValue(null) is AssemblyLoadEventHandler scan)
                {
                    AppDomain.CurrentDomain.AssemblyLoad -= scan;
                    AppDomain.CurrentDomain.AssemblyLoad += (sender, args) => { try { scan(sender, args); } catch (Exception) { } };
                }
                // This releases the GIL held by this thread, so every later call into Python must
                // take it through Py.GIL(), as the methods below do.
                PythonEngine.BeginAllowThreads();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Finalize.
        /// </summary>
        public new static void Finalize()
        {
            // This hides Object.Finalize with a static method. It runs only when called explicitly
            // and shuts down the engine for the whole process.
            PythonEngine.Shutdown();
        }

        /// <summary>
        /// Predict.
        /// </summary>
        public bool GeneratePredictData(List<Point> baseDatas, List<double> toPredictXCoordinates, out List<double> predictYCoordinates)
        {
            if (baseDatas != null && toPredictXCoordinates != null && baseDatas.Count > 0 
                && toPredictXCoordinates.Count > 0 && PythonEngine.IsInitialized)
            {
                // Filter out NaN and Inf values.
                List<double> xAxis = new List<double>();
                List<double> yAxis = new List<double>();
                for (int i = 0; i < baseDatas.Count; ++i)
                {
                    // Only Y is checked and X is passed as is. A point is kept or dropped as a
                    // pair, so xAxis and yAxis always keep the same length.
                    if (!double.IsNaN(baseDatas[i].Y) && !double.IsInfinity(baseDatas[i].Y))
                    {
                        xAxis.Add(baseDatas[i].X);
                        yAxis.Add(baseDatas[i].Y);
                    }
                }
                predictYCoordinates = new List<double>();

                // Every Python call below runs under the GIL, because Initialize released it.
                using (Py.GIL())
                {
                    try
                    {
                        // The module is imported once per instance and then reused.
                        if (_predictPy == null)
                        {
                            LoadScript();
                        }

                        // The Matching script takes the target value as an extra argument. Every
                        // other name uses the three-argument form.
                        if (_algorithmName == "Matching")
                        {
                            // The dynamic result is converted to double[]. If the script returns
                            // something that cannot convert, this throws and is handled as a
                            // failure below.
                            double[] predictTemp = _predictPy.predict(xAxis, yAxis, _targetValue, toPredictXCoordinates);
                            predictYCoordinates = predictTemp.ToList();
                        }
                        else
                        {
                            double[] predictTemp = _predictPy.predict(xAxis, yAxis, toPredictXCoordinates);
                            predictYCoordinates = predictTemp.ToList();
                        }

                        // Success requires exactly one y for each requested x.
                        return predictYCoordinates != null && predictYCoordinates.Count == toPredictXCoordinates.Count;
                    }
                    catch (Exception e)
                    {
                        MelviRix.Log.LogWriter.Instance.WriteToLog(e);
                        predictYCoordinates = null;
                        return false;
                    }
                }
            }

            predictYCoordinates = null;
            return false;
        }

        /// <summary>
        /// This imports the script ahead of time, so the first prediction does not pay for loading
        /// the module.
        /// </summary>
        internal bool WarmUp()
        {
            bool bOk = false;
            using (Py.GIL())
            {
                try
                {
                    LoadScript();
                    bOk = true;
                }
                catch (Exception e)
                {
                    MelviRix.Log.LogWriter.Instance.WriteToLog(e);
                }
            }

            return bOk;
        }
        #endregion


        #region Private methods.

        /// <summary>
        /// Load script file.
        /// </summary>
        private void LoadScript()
        {
            if (_predictPy == null)
            {
                dynamic sys = Py.Import("sys");
                // Scripts load from PredictScripts beside this assembly.
                string curDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PredictScripts");
                string[] sysPaths = (string[])sys.path;
                // The path is appended only when missing, so repeated loads do not grow sys.path.
                if (sysPaths != null && !sysPaths.Contains(curDir))
                {
                    sys.path.append(curDir);
                }

                // The module name is the algorithm name plus "Predict", for example "LinearSVR"
                // gives LinearSVRPredict.
                _predictPy = Py.Import(_algorithmName + "Predict");
            }
        }
        #endregion


        #region Private members.

        /// <summary>
        /// Predict Algorithm name.
        /// </summary>
        private string _algorithmName;

        /// <summary>
        /// Target value.
        /// </summary>
        private double _targetValue;

        /// <summary>
        /// Python predict instance.
        /// </summary>
        private dynamic _predictPy = null;
        #endregion
    }

    /// <summary>
    /// Class for predict algorithm factory.
    /// </summary>
    public class PredictAlgorithmFactory : IPredictAlgorithmFactory
    {
        #region Constructors.

        /// <summary>
        /// Constructor.
        /// </summary>
        public PredictAlgorithmFactory()
        {
        }
        #endregion


        #region Public methods.

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            // In principle only need to init for each process once.
            bool retVal = false;
            string pythonDllPath = PythonPathHelper.FindPythonDllPath();
            if (!string.IsNullOrEmpty(pythonDllPath))
            {
                retVal = DataPredict.Initialize(pythonDllPath);
                _initSucceed = retVal;
                MelviRix.Log.LogWriter.Instance.WriteToLog(retVal ? MelviRix.Log.EventLogEntryType.Information : MelviRix.Log.EventLogEntryType.Error, string.Format("Predict initialize python env ret: {0}, python dll: {1}.", retVal, pythonDllPath));

                // Warm up by run some algorithm.
                IDataPredict predict = CreatePredictAlgorithmInstance("LinearSVR", "");
                // The warm-up result is ignored, so a script that fails to load here still leaves
                // Initialize returning true.
                if (retVal && predict != null && predict is DataPredict)
                {
                    (predict as DataPredict).WarmUp();
                }
            }
            else
            {
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, "Can't find python dll.");
            }

            return retVal;
        }

        /// <summary>
        /// Deinitialize.
        /// </summary>
        public void Deinitialize()
        {
            // Shutdown runs only when this factory's own initialization succeeded.
            if (_initSucceed)
            {
                DataPredict.Finalize();
                MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, "Standard dataPredict finalized.");
            }
        }

        /// <summary>
        /// Get predict algorithm names.
        /// </summary>
        /// <returns></returns>
        public List<string> GetAlgorithmNames()
        {
            return new List<string> { "LinearSVR", "PolySVR", "RBFSVR", "Matching", "GeneralMatching" };
        }

        /// <summary>
        /// Create algorithm instance.
        /// </summary>
        /// <param name="algorithmName"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public IDataPredict CreatePredictAlgorithmInstance(string algorithmName, string param)
        {
            IDataPredict retVal = null;
            if (algorithmName == "LinearSVR")
            {
                retVal = new DataPredict("LinearSVR");
            }
            else if (algorithmName == "PolySVR")
            {
                retVal = new DataPredict("PolySVR");
            }
            else if (algorithmName == "RBFSVR")
            {
                retVal = new DataPredict("RBFSVR");
            }
            else if (algorithmName == "Matching")
            {
                retVal = new DataPredict("Matching", Convert.ToDouble(param));
            }
            else if (algorithmName == "GeneralMatching")
            {
                retVal = new DataPredict("GeneralMatching");
            }

            // An unknown name returns null.
            return retVal;
        }
        #endregion


        #region Private members.

        /// <summary>
        /// Whether python env initialized successfully.
        /// </summary>
        private bool _initSucceed;
        #endregion
    }
}
