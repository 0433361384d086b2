/*
 * Stores the GraphCanvas it is created for; the canvas passes it on to SetSetting.
 */
using MelviRix.Graph.Core;
using MelviRix.Platform;

namespace MelviRix.Graph.Control
{
	//
	//	显示界面画布事件
	//
	public class GraphEventManager
	{
		private GraphCanvas canvas;

		public GraphEventManager(GraphCanvas canvas)
		{
			this.canvas = canvas;
		}
	}
}
