"""Shared fitting for the SVR predict scripts (LinearSVR, PolySVR, RBFSVR).

x, y and xs come from LibDataPredictImpl as .NET lists of doubles. Both axes are scaled
to zero mean and unit deviation before fitting, because sample numbers and measured values
can be far from the range where SVR's default epsilon and C make sense.
"""
import numpy as np
from sklearn.preprocessing import StandardScaler
from sklearn.svm import SVR


def svr_predict(x, y, xs, **svr_args):
    x_arr = np.array(list(x), dtype=float).reshape(-1, 1)
    y_arr = np.array(list(y), dtype=float).reshape(-1, 1)
    xs_arr = np.array(list(xs), dtype=float).reshape(-1, 1)

    x_scaler = StandardScaler().fit(x_arr)
    y_scaler = StandardScaler().fit(y_arr)

    model = SVR(**svr_args)
    model.fit(x_scaler.transform(x_arr), y_scaler.transform(y_arr).ravel())

    ys = model.predict(x_scaler.transform(xs_arr)).reshape(-1, 1)
    return [float(v) for v in y_scaler.inverse_transform(ys).ravel()]
