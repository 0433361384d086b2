"""Matching: the value approaches a known target value (param), as y = target - a * exp(b * x).

ln|target - y| is fitted as a line over x. A value that moves away from the target (b >= 0),
or points too few for a fit, give a straight-line continuation instead.
"""
import numpy as np


def predict(x, y, target, xs):
    x_arr = np.array(list(x), dtype=float)
    y_arr = np.array(list(y), dtype=float)
    xs_arr = np.array(list(xs), dtype=float)
    target = float(target)

    diff = target - y_arr
    side = np.sign(np.mean(diff))
    use = (np.sign(diff) == side) & (diff != 0)
    if side != 0 and np.count_nonzero(use) >= 2:
        b, ln_a = np.polyfit(x_arr[use], np.log(np.abs(diff[use])), 1)
        if b < 0:
            ys = target - side * np.exp(ln_a + b * xs_arr)
            return [float(v) for v in ys]

    return _line(x_arr, y_arr, xs_arr)


def _line(x_arr, y_arr, xs_arr):
    if len(x_arr) < 2:
        return [float(y_arr[-1])] * len(xs_arr)
    k, c = np.polyfit(x_arr, y_arr, 1)
    return [float(v) for v in k * xs_arr + c]
