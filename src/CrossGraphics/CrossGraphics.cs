/*
 * Shared drawing types: flag sets for modifier keys and font options, choices for text alignment
 * and line breaking, and a canvas that holds its content.
 */
using System;

namespace CrossGraphics
{
    [Flags]
    public enum CanvasKeys
    {
        None = 0,
        Command = 1 << 0,
        Shift = 1 << 1
    }

    public interface ICanvas
    {
        CanvasContent Content { get; set; }
    }

    [Flags]
    public enum FontOptions
    {
        None = 0,
        Bold = 1 << 0
    }

    public enum TextAlignment
    {
        Left,
        Center,
        Right,
        Justified
    }

    public enum LineBreakMode
    {
        None,
        Clip,
        WordWrap
    }
}
