/*
 * Host services: device idiom, app name and address, and running an action in the background or
 * foreground.
 */
using System;

namespace Circuit
{
    public enum UserInterfaceIdiom
    {
        Phone,
        Pad,
        Desktop
    }

    public interface IApp
    {
        UserInterfaceIdiom UserInterfaceIdiom { get; }
        string FullName { get; }
        string Url { get; }
        void BeginBackground(Action action);
        void BeginForeground(Action action);
    }
}
