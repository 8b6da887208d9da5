// Stand-in for Telerik UI for WPF: the routed event arguments and handler its controls raise.
using System;
using System.Windows;

namespace Telerik.Windows
{
    /// <summary>
    /// Arguments of the routed events the stand-in controls raise.
    /// </summary>
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs(RoutedEvent routedEvent, object source)
            : base(routedEvent, source)
        {
        }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            RadRoutedEventHandler handler = genericHandler as RadRoutedEventHandler;
            if (handler != null)
            {
                handler(genericTarget, this);
            }
            else
            {
                base.InvokeEventHandler(genericHandler, genericTarget);
            }
        }
    }

    /// <summary>
    /// Handles a <see cref="RadRoutedEventArgs"/> event.
    /// </summary>
    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);
}
