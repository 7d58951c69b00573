/*
 * Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (Windows only): a control that opens a
 * Chromium page through the stand-in Core, shows it as a screenshot refreshed while its form is
 * visible, and passes clicks, the wheel and typed keys on to the page. Disposing it closes the page.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        CoreWebView2Environment environment;
        Bitmap frame;
        bool refreshing;
        readonly System.Windows.Forms.Timer refresh = new System.Windows.Forms.Timer { Interval = 500 };

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public WebView2()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint, true);
            refresh.Tick += async delegate { await RefreshFrameAsync(); };
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            try
            {
                environment = environment ?? await CoreWebView2Environment.CreateAsync();
                CoreWebView2 = await CoreWebView2.CreateAsync(environment, SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext(), ClientSize);
                this.environment = environment;
                environment.Views++;
            }
            catch (Exception e)
            {
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { InitializationException = e });
                throw;
            }
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { IsSuccess = true });
            refresh.Start();
        }

        async Task RefreshFrameAsync()
        {
            Form form = FindForm();
            if (refreshing || CoreWebView2 == null || CoreWebView2.Closed || form == null || !form.Visible || form.Opacity == 0) return;
            refreshing = true;
            try
            {
                byte[] png = await CoreWebView2.ScreenshotAsync();
                if (IsDisposed) return;
                frame?.Dispose();
                frame = new Bitmap(new MemoryStream(png));
                Invalidate();
            }
            finally { refreshing = false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
            else e.Graphics.Clear(DefaultBackgroundColor);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            CoreWebView2?.Resize(ClientSize);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Focus();
            // Every mouse button reaches the page as a left click, and moves and drags are not
            // passed on, unlike WebView2, where the page gets the mouse as the user moves it.
            CoreWebView2?.Mouse.ClickAsync(e.X, e.Y).ContinueWith(t => t.Exception);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            CoreWebView2?.Mouse.WheelAsync(0, -e.Delta).ContinueWith(t => t.Exception);
        }

        protected override bool IsInputKey(Keys keyData) { return true; }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Only these keys and the printable characters sent from OnKeyPress reach the page, so
            // Home, End, the function keys and chords such as Ctrl+C do not, as they would in
            // WebView2.
            string key = e.KeyCode == Keys.Enter ? "Enter" : e.KeyCode == Keys.Back ? "Backspace" : e.KeyCode == Keys.Escape ? "Escape" : e.KeyCode == Keys.Delete ? "Delete" :
                e.KeyCode == Keys.Tab ? "Tab" : e.KeyCode == Keys.Left ? "ArrowLeft" : e.KeyCode == Keys.Right ? "ArrowRight" : e.KeyCode == Keys.Up ? "ArrowUp" : e.KeyCode == Keys.Down ? "ArrowDown" : null;
            if (key != null) CoreWebView2?.Keyboard.PressAsync(key).ContinueWith(t => t.Exception);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!char.IsControl(e.KeyChar)) CoreWebView2?.Keyboard.SendCharacterAsync(e.KeyChar.ToString()).ContinueWith(t => t.Exception);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null && !CoreWebView2.Closed)
            {
                refresh.Dispose();
                CoreWebView2.Close();
                environment.Release();
                frame?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
