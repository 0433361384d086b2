"""PolySVR: support vector regression with a polynomial kernel (degree 2); follows a bending trend."""
from SVRPredictCommon import svr_predict


def predict(x, y, xs):
    return svr_predict(x, y, xs, kernel="poly", degree=2, coef0=1.0, C=100.0, epsilon=0.001)
