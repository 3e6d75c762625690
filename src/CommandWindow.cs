/*
 * Passes a text command from one process to another instance's hidden window. Send finds the
 * window by its fixed caption, copies the string into unmanaged memory and sends it as a copy-data
 * message. The receiving window checks the tag and size, then raises Received with the text. Both
 * sides must agree on Title, tag 1 and UTF-16 text with a terminating null.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace IxleVel;

internal sealed class CommandWindow : NativeWindow, IDisposable
{
    const int CopyData = 0x004A;
    internal const string Title = "IxleVel.Commands.1";
    public event Action<string>? Received;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? cls, string title);
    [DllImport("user32.dll")]
    private static extern nint SendMessageTimeout(nint h, int msg, nint w, ref Copy data, int flags, int timeout, out nint result);
    public CommandWindow() => CreateHandle(new CreateParams { Caption = Title });

    public static void Send(string command)
    {
        nint target = 0;
        // Tries up to 40 times, 50 ms apart, so a starting instance has about two seconds to
        // create its window.
        for (int i = 0; i < 40 && target == 0; i++)
        {
            target = FindWindow(null, Title);
            if (target == 0) Thread.Sleep(50);
        }
        // A command is dropped silently when no window is found or it is over 4096 characters;
        // 4096 gives (4096 + 1) * 2 = 8194 bytes, the receiver's upper bound.
        if (target == 0 || command.Length > 4096) return;
        nint data = Marshal.StringToHGlobalUni(command);
        try
        {
            // Size counts bytes including the terminator: "abc" gives (3 + 1) * 2 = 8.
            var copy = new Copy { Tag = 1, Data = data, Size = (command.Length + 1) * 2 };
            // The call is synchronous, so the buffer is freed only after the receiver has handled
            // it or the 2000 ms timeout passes; the result is ignored.
            SendMessageTimeout(target, CopyData, 0, ref copy, 0x2, 2000, out _);
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == CopyData)
        {
            var data = (Copy)Marshal.PtrToStructure(m.LParam, typeof(Copy))!;
            // Size 8 reads 8 / 2 - 1 = 3 characters, leaving out the terminator.
            if (data.Tag == 1 && data.Data != 0 && data.Size >= 2 && data.Size <= 8194 && data.Size % 2 == 0)
                Received?.Invoke(Marshal.PtrToStringUni(data.Data, data.Size / 2 - 1) ?? "");
            // Every copy-data message is answered with 1, including rejected ones.
            m.Result = new IntPtr(1);
        }
        else base.WndProc(ref m);
    }
    // Mono's DestroyHandle throws for a window that belongs to no control; there it is only released.
    public void Dispose()
    {
        try { DestroyHandle(); }
        catch (InvalidCastException) { ReleaseHandle(); }
    }
    private struct Copy { public nint Tag; public int Size; public nint Data; }
}
