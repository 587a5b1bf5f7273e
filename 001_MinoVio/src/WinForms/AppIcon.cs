/*
 * Loads the application icon from an embedded resource once, on first access to Value, and throws
 * if the resource is missing. The clone outlives the stream and the disposed original.
 */
using System;

namespace MinoVio.WinForms;

internal static class AppIcon
{
    public static System.Drawing.Icon Value { get; } = Load();
    private static System.Drawing.Icon Load()
    {
        using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream("EvnoNo.AppIcon.ico")
            ?? throw new InvalidOperationException("Pictograma EvnoNo lipsește din aplicație.");
        using var icon = new System.Drawing.Icon(stream);
        return (System.Drawing.Icon)icon.Clone();
    }
}
