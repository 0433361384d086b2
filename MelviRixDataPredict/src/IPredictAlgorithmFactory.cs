using System.Collections.Generic;

namespace MelviRix.DataPredict.LibDataPredict
{
    /// <summary>
    /// Factory that makes predict algorithm instances by name.
    /// </summary>
    public interface IPredictAlgorithmFactory
    {
        /// <summary>
        /// Initialize the factory's environment; false when it cannot be used.
        /// </summary>
        bool Initialize();

        /// <summary>
        /// Deinitialize the factory's environment.
        /// </summary>
        void Deinitialize();

        /// <summary>
        /// Get predict algorithm names.
        /// </summary>
        List<string> GetAlgorithmNames();

        /// <summary>
        /// Create algorithm instance, or null for an unknown name.
        /// </summary>
        IDataPredict CreatePredictAlgorithmInstance(string algorithmName, string param);
    }
}
