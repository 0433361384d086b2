using System.Reflection;
using System.Resources;

namespace MelviRix.Message
{
	public static class MessageRegister
	{
		public static void Register()
		{
			// Base name must match the embedded resource's namespace-qualified name in this
			// assembly.
			ResourceManager manager = new ResourceManager("MelviRix.Message.Resource", typeof(MessageRegister).Assembly);
			// Alias names differing only in case (None, NONE) share one resource entry.
			manager.IgnoreCase = true;

			// All three code enums share one resource set, so their names must not clash.
			MessageHelper.AddMessage(typeof(ErrorCode), manager);
			MessageHelper.AddMessage(typeof(WarningCode), manager);
			MessageHelper.AddMessage(typeof(MessageCode), manager);
		}
	}
}
