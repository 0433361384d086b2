/*
 * Callback signature that receives a Type object and returns nothing.
 */
using System;

namespace MelviRix.Monitor
{
	public delegate void CursorCalcEventHandler(Type calcType);
}
