/*
 * Extension helpers on IApp: Bounce hands BeginBackground a delegate that sleeps for the given
 * span and then passes the action to BeginForeground, and each Is* predicate compares
 * UserInterfaceIdiom with one value.
 */
using System;

namespace Circuit
{
    public static class AppEx
    {
        /// <summary>
        /// Sleep for the specified TimeSpan, switch to the foreground, and call action.
        /// </summary>
        public static void Bounce(this IApp app, TimeSpan sleep, Action action)
        {
            app.BeginBackground(delegate {
                System.Threading.Thread.Sleep(sleep);
                // The action runs only after the sleep, through BeginForeground rather than inside
                // the sleeping delegate.
                app.BeginForeground(() =>
                {
                    action();
                });
            });
        }
		
        public static bool IsPhone (this IApp app)
        {
            return app.UserInterfaceIdiom == UserInterfaceIdiom.Phone;
        }
		
        public static bool IsPad (this IApp app)
        {
            return app.UserInterfaceIdiom == UserInterfaceIdiom.Pad;
        }
		
        public static bool IsDesktop (this IApp app)
        {
            return app.UserInterfaceIdiom == UserInterfaceIdiom.Desktop;
        }
    }
}
