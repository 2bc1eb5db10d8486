/*
 * Hosts an Awesomium web view that renders an 800×600 HTML page from a folder under the current
 * directory into a byte array, and passes a page script's button calls on as a .NET event. The
 * constructor starts WebCore only if it is not already running, creates the view, loads the start
 * page and pumps WebCore.Update until loading ends, then registers GameCallback.ButtonClick for
 * scripts. Each time the view turns dirty it is rendered and copied into Bitmap, so Bitmap and
 * Buffer hold the latest frame. Script dialogs become yes/no message boxes, and Dispose closes the
 * view and shuts WebCore down.
 */
namespace Solnevex.Dravezo
{
    #region Using directives

    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using Awesomium.Core;
    using System.Windows.Forms;

    #endregion

    public class UserInterface : IDisposable
    {
        #region Private variables

        private WebView webView;

        private RenderBuffer buffer;

        private string path;

        private JSCallback buttonClick;

        /// <summary>
        /// Sized for 800×600 pixels at 4 bytes each (1,920,000 bytes) and reused for every frame
        /// rather than reallocated.
        /// </summary>
        private byte[] bitmap = new byte[1920000];

        #endregion

        #region Constructor

        public UserInterface(Form window, string path, string file, string logFolder)
        {
            if (window == null) throw new ArgumentNullException("window");
            
            #region Awesomium

            // the awesomium service which has to be initialized to display stuff.
            if (!WebCore.IsRunning)
            {
                WebCoreConfig config = new WebCoreConfig();
                config.EnableJavascript = true;
                config.LogLevel = LogLevel.Verbose;
                // Path.Combine throws ArgumentNullException if logFolder is null, but only when
                // WebCore is not yet running.
                config.LogPath = Path.Combine(logFolder, "debug.log");
                config.AutoUpdatePeriod = 10;
                WebCore.Initialize(config);
            }

            // this view makes stuff rendered to a buffer, as large as the bitmap it is copied to.
            webView = WebCore.CreateWebView(800, 600);
            WebView.FlushAlpha = false;
            WebView.IsTransparent = true;

            // set the startpage.
            this.path = "file://" + Path.Combine(Environment.CurrentDirectory, path);
            SetPage(file);
            WebView.IsDirtyChanged += OnWebViewIsDirtyChanged;

            // what should happen when a javascript needs confirmation or dialogues.
            webView.ShowJavascriptDialog += OnShowJavascriptDialog;

            // please wait when the browser is loading the startpage.
            while (WebView.IsLoadingPage)
            {
                // Blocks the calling thread, since loading only advances while WebCore.Update is
                // pumped.
                WebCore.Update();
            }

            // which callbacks can be called by an javascript.
            WebView.CreateObject("GameCallback");
            // Registered only after the loop, once the start page has finished loading.
            WebView.SetObjectCallback("GameCallback", "ButtonClick", OnButtonClick);

            #endregion
        }
        #endregion

        #region Events

        public event JSCallback ButtonClick
        {
            add
            {
                JSCallback current = this.buttonClick;
                JSCallback previous;

                do
                {
                    previous = current;
                    JSCallback combined = (JSCallback)Delegate.Combine(previous, value);
                    // If another thread changed the field after it was read, CompareExchange
                    // returns that newer value and the loop retries with it, so concurrent
                    // subscriptions are not lost.
                    current = System.Threading.Interlocked.CompareExchange<JSCallback>(ref this.buttonClick, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                JSCallback current = this.buttonClick;
                JSCallback previous;

                do
                {
                    previous = current;
                    // Same retry loop; removing a handler that is not in the list leaves it
                    // unchanged.
                    JSCallback combined = (JSCallback)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange<JSCallback>(ref this.buttonClick, combined, previous);
                }
                while (current != previous);
            }
        }
        #endregion

        #region Properties
        
        public byte[] Bitmap
        {
            get { return this.bitmap; }
        }

        public WebView WebView
        {
            get { return this.webView; }
        }

        public RenderBuffer Buffer
        {
            get { return this.buffer; }
        }
        #endregion

        #region Methods

        public void SetPage(string page)
        {
            // set the startpage.
            string url = Path.Combine(path, page);
            // new Uri throws UriFormatException if the combined string is not a valid URI.
            WebView.Source = new Uri(url);
        }

        /// <summary>
        /// Disposes all resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes all resources.
        /// </summary>
        /// <param name="managed">Dispose managed?</param>
        protected virtual void Dispose(bool managed)
        {
            if (managed && webView != null)
            {
                webView.IsDirtyChanged -= OnWebViewIsDirtyChanged;
                webView.Close();
                webView = null;
                // Shuts down the process-wide WebCore as well as this view.
                WebCore.Shutdown();
            }
        }

        private void OnWebViewIsDirtyChanged(object sender, EventArgs e)
        {
            this.buffer = WebView.Render();
            
            // Pinning stops the garbage collector from moving the array while the copy writes
            // through its raw address.
            GCHandle pin = GCHandle.Alloc(Bitmap, GCHandleType.Pinned);
            IntPtr address = pin.AddrOfPinnedObject();
            // Row span 3200 is 800 pixels × 4 bytes, and 600 such rows fill exactly the
            // 1,920,000-byte array.
            Buffer.CopyTo(address, 3200, 4, true, false);
            pin.Free();
        }

        private void OnButtonClick(object sender, JSCallbackEventArgs e)
        {
            if (buttonClick != null)
            {
                buttonClick(sender, e);
            }
        }

        private void OnShowJavascriptDialog(object sender, JavascriptDialogEventArgs e)
        {
            // The script's message is the box text and its default prompt becomes the caption.
            DialogResult result = MessageBox.Show(e.Message, e.DefaultPrompt, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            e.Handled = true;
            // Picking No cancels the dialog and Yes confirms it, and Handled marks the dialog as
            // already shown here.
            e.Cancel = result == DialogResult.No;
        }
        #endregion
    }
}
