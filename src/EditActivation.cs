/*
 * Subclasses the browser's top-level window and, on a WM_ACTIVATE whose low word shows
 * deactivation while editing, posts an exit from edit mode to the UI thread, rechecking the state
 * there.
 */
using System;
using System.Windows.Forms;
using Avalonia.Threading;

namespace AetherWall;

/// Watches the Chromium top-level window and leaves edit mode once it is deactivated.
internal sealed class EditActivation : NativeWindow, IDisposable
{
    private readonly BrowserHost browser;
    public EditActivation(BrowserHost browser, nint handle) { this.browser = browser; AssignHandle(handle); }
    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        if (message.Msg == 0x0006 && (message.WParam.ToInt64() & 0xffff) == 0 && browser.IsEditing)
            Dispatcher.UIThread.Post(async () => { try { if (browser.IsEditing) await browser.SetEditMode(false); } catch { } });
    }
    /// <summary>
    /// Releasing the handle ends the subclassing.
    /// </summary>
    public void Dispose() => ReleaseHandle();
}
