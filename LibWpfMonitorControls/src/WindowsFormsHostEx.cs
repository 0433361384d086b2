/*
 * Adds explicit release of a WindowsFormsHost: the non-public HostContainerInternal property is
 * read by reflection and disposed when it is IDisposable, and the host's own Dispose runs
 * afterwards.
 */
using System;
using System.Reflection;
using System.Windows.Forms.Integration;

namespace MelviRix.WPF.Controls.Monitor
{
    public class WindowsFormsHostEx : WindowsFormsHost
    {
        public WindowsFormsHostEx() : base() { }

        public void DisposeManually()
        {
            IDisposable disposableHost = typeof(WindowsFormsHost).GetProperty("HostContainerInternal", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty).GetValue(this, null) as IDisposable;

            if (disposableHost != null)
            {
                disposableHost.Dispose();
            }

            base.Dispose();
        }
    }
}
