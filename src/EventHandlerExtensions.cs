/*
 * Extension methods that invoke a plain or generic event handler only when it has subscribers.
 */
using System;

namespace TemplateBackup
{
    public static class EventHandlerExtensions
    {
        public static void RaiseEvent(this EventHandler eventHandler, object sender, EventArgs e)
        {
            // A null delegate means nobody subscribed, and calling it would throw
            // NullReferenceException.
            if (eventHandler != null)
            {
                eventHandler(sender, e);
            }
        }

        public static void RaiseEvent<T>(this EventHandler<T> eventHandler, object sender, T e) where T : EventArgs
        {
            if (eventHandler != null)
            {
                eventHandler(sender, e);
            }
        }
    }
}
