"""LinearSVR: support vector regression with a linear kernel; continues the trend as a line."""
from SVRPredictCommon import svr_predict


def predict(x, y, xs):
    return svr_predict(x, y, xs, kernel="linear", C=100.0, epsilon=0.001)
