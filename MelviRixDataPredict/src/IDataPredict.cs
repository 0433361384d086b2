using System.Collections.Generic;
using System.Windows;

namespace MelviRix.DataPredict.LibDataPredict
{
    /// <summary>
    /// One predict algorithm instance.
    /// </summary>
    public interface IDataPredict
    {
        /// <summary>
        /// Predict the y values at the given x coordinates from the base points.
        /// </summary>
        /// <returns>true when one y was made for each x.</returns>
        bool GeneratePredictData(List<Point> baseDatas, List<double> toPredictXCoordinates, out List<double> predictYCoordinates);
    }
}
