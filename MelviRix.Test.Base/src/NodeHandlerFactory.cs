/*
 * Finds the registered handler for a node type in a static list that other code must fill.
 */
using System.Collections.Generic;

namespace MelviRix.Test.Base
{
	public class NodeHandlerFactory
	{
		public static List<INodeHandler> NodeHandlerList;

		/// <summary>
		/// Returns null when the list is unset or no handler reports this type; otherwise the first
		/// match wins.
		/// </summary>
		public static INodeHandler GetHandler( long type )
		{
			INodeHandler handler = null;
			if ( NodeHandlerList != null )
			{
				handler = NodeHandlerList.Find( n => n.GetNodeType() == type );
			}
			return handler;
		}
	}
}
