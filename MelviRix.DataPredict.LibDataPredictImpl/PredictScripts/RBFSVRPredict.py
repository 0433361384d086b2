"""RBFSVR: support vector regression with a radial basis kernel; follows the recent shape and
levels off away from the input data."""
from SVRPredictCommon import svr_predict


def predict(x, y, xs):
    return svr_predict(x, y, xs, kernel="rbf", gamma="scale", C=100.0, epsilon=0.001)
