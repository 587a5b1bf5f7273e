using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MinoVio.Platforms.Windows;

/// <summary>
/// One running copy per user: a named mutex decides the primary copy, and a second copy asks the
/// running copy's window to show itself, then exits. Under Mono a named mutex does not span
/// processes, so there every copy is primary.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// A message in the WM_APP range, a plain value so WndProc can compare it on every message.
    /// </summary>
    public const uint ActivationMessageId = 0x8000 + 0x0E40;
    private const string WindowTitle = "EvnoNo.Connect";
    private readonly Mutex mutex;

    public SingleInstance(string? name)
    {
        mutex = new Mutex(true, name ?? "EvnoNo.Connect.Instance." + Environment.UserName, out bool created);
        IsPrimary = created;
    }

    public bool IsPrimary { get; }

    public void ActivateExisting()
    {
        var window = FindWindow(null, WindowTitle);
        if (window != IntPtr.Zero) PostMessage(window, ActivationMessageId, IntPtr.Zero, IntPtr.Zero);
    }

    public void Dispose()
    {
        if (IsPrimary) mutex.ReleaseMutex();
        mutex.Dispose();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? className, string windowName);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
}
