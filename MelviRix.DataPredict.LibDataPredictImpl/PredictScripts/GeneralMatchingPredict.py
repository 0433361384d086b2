"""GeneralMatching: the value approaches a level that is not known beforehand, as
y = c + a * exp(b * x), with c, a and b fitted to the data (least squares).

A fit that fails or does not settle (b >= 0) gives a straight-line continuation instead.
"""
import numpy as np
from scipy.optimize import curve_fit


def predict(x, y, xs):
    x_arr = np.array(list(x), dtype=float)
    y_arr = np.array(list(y), dtype=float)
    xs_arr = np.array(list(xs), dtype=float)

    if len(x_arr) >= 4:
        # Fit over x shifted to start at 0 and scaled to span 1, so exp() stays in range.
        x0 = x_arr[0]
        span = (x_arr[-1] - x0) or 1.0
        u = (x_arr - x0) / span

        def curve(t, c, a, b):
            return c + a * np.exp(b * t)

        try:
            guess = (y_arr[-1], y_arr[0] - y_arr[-1], -1.0)
            (c, a, b), _ = curve_fit(curve, u, y_arr, p0=guess, maxfev=5000)
            if b < 0:
                return [float(v) for v in curve((xs_arr - x0) / span, c, a, b)]
        except (RuntimeError, ValueError):
            pass

    if len(x_arr) < 2:
        return [float(y_arr[-1])] * len(xs_arr)
    k, c = np.polyfit(x_arr, y_arr, 1)
    return [float(v) for v in k * xs_arr + c]
