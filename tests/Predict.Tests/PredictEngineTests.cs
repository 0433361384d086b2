/*
 * Tests the prediction manager and engine. xUnit builds a new instance for each test, so the
 * constructor calls Initialize before every test. SetupAndExecute makes a two-channel slope source
 * and sets channel 0 to a named algorithm and channel 1 to an unknown one. It runs the engine once
 * and returns the destination provider whose channels hold the predictions. The Matching test
 * calls an algorithm instance directly on points of an exponential approach.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.DataPredict.LibDataPredict;
using MelviRix.DataPredict.LibDataPredictImpl;
using MelviRix.Server.LibPredictEngine;
using Xunit;

namespace Predict.Tests
{
    public class PredictEngineTests
    {
        public PredictEngineTests()
        {
            // The server start does this once; Python stays up for the whole test process.
            PredictAlgorithmManager.Instance.Initialize();
        }

        [Fact]
        public void InitializeListsTheAlgorithmNames()
        {
            Assert.Equal(new List<string> { "GeneralMatching", "LinearSVR", "Matching", "PolySVR", "RBFSVR" }, PredictAlgorithmManager.Instance.GetAlgorithmNames());
        }

        // Two channels rising by 0.01 per scan (the generator's slope, far from its wrap):
        // channel 0 with the given algorithm, channel 1 with an unknown one.
        private static PredictMemDataProvider SetupAndExecute(string algorithm)
        {
            IDataProvider src = new DataProviderGenerator().GenerateData(DataProviderGenerator.WaveType.Slope, 2, true, false,
                0, DateTime.Now, 200, 0, 100, 0.001);
            var engine = new PredictEngine(1);
            var settings = new List<ChannelPredictSetting>
            {
                new ChannelPredictSetting(true, algorithm, 0.01, ""),
                new ChannelPredictSetting(true, "NoSuchAlgorithm", 0.01, ""),
            };
            var dst = (PredictMemDataProvider)engine.Setup(src, settings);
            engine.Execute();
            // After one Execute the engine's predict data id is expected to be 0.
            Assert.Equal(0, engine.GetPredictDataId());
            return dst;
        }

        [Fact]
        public void LinearSVRContinuesARisingLine()
        {
            var dst = SetupAndExecute("LinearSVR");

            ((IPredictChannel)dst.GetChannel(0)).GetPredictDatas(out long startNo, out List<double> values);
            Assert.Equal(200, startNo);
            Assert.Equal(10, values.Count);
            for (int i = 0; i < values.Count; ++i)
            {
                // The line's own value 0.01 per scan, plus or minus 0.02. Example: i = 0 expects
                // 1.98 to 2.02.
                Assert.InRange(values[i], 0.01 * (startNo + i) - 0.02, 0.01 * (startNo + i) + 0.02);
            }
        }

        [Fact]
        public void UnknownAlgorithmGivesNoInstanceAndNoPrediction()
        {
            Assert.Null(PredictAlgorithmManager.Instance.CreateDataPredictInstance("NoSuchAlgorithm", ""));

            var dst = SetupAndExecute("LinearSVR");
            // The unknown algorithm on channel 1 leaves it with no predicted points, while channel
            // 0 still runs.
            Assert.Equal(0, ((IPredictChannel)dst.GetChannel(1)).GetPredictDataNum());
        }

        [Fact]
        public void MatchingApproachesTheTargetValue()
        {
            // The Matching script takes the target from the param.
            IDataPredict matching = PredictAlgorithmManager.Instance.CreateDataPredictInstance("Matching", "50");
            var points = new List<Point>();
            for (int x = 0; x < 100; ++x)
            {
                // y = 50 - 40 e^(-0.03x). At x = 150 this is about 49.556, and at x = 300 about
                // 49.995.
                points.Add(new Point(x, 50 - 40 * System.Math.Exp(-0.03 * x)));
            }

            Assert.True(matching.GeneratePredictData(points, new List<double> { 150, 300 }, out List<double> ys));
            Assert.InRange(ys[0], 50 - 40 * System.Math.Exp(-4.5) - 0.01, 50 - 40 * System.Math.Exp(-4.5) + 0.01);
            Assert.InRange(ys[1], 49.99, 50.0);
        }
    }
}
