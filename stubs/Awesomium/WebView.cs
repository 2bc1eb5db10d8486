// Stand-in for Awesomium.Core: WebCore, WebView and RenderBuffer, without an HTML engine.
// A page is only scanned for what a keyboard user can reach (elements with onclick, and <input>s);
// Tab, typing, Backspace and Return work on those, and Return runs the page's calls into objects
// registered with CreateObject/SetObjectCallback. Nothing is laid out or drawn, and no script runs:
// CallJavascriptFunction prints the call on standard output instead.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Awesomium.Core
{
    public static class WebCore
    {
        public static bool IsRunning { get; private set; }

        public static void Initialize(WebCoreConfig config)
        {
            IsRunning = true;
        }

        public static void Shutdown()
        {
            IsRunning = false;
        }

        /// <summary>Pages load the moment WebView.Source is set, so there is nothing left to do here.</summary>
        public static void Update()
        {
        }

        public static WebView CreateWebView(int width, int height)
        {
            if (!IsRunning) throw new InvalidOperationException("WebCore.Initialize must be called before CreateWebView.");
            return new WebView(width, height);
        }
    }

    /// <summary>Width x height pixels of 4 bytes (BGRA), all zero: the stand-in draws nothing.</summary>
    public class RenderBuffer
    {
        private readonly int width;
        private readonly int height;
        private readonly byte[] pixels;

        internal RenderBuffer(int width, int height)
        {
            this.width = width;
            this.height = height;
            this.pixels = new byte[width * height * 4];
        }

        /// <summary>Copies each row to destination + row * rowSpan; a row longer than rowSpan is cut to fit.</summary>
        public void CopyTo(IntPtr destination, int rowSpan, int depth, bool convertToRGBA, bool flipY)
        {
            int rowBytes = width * 4;
            int count = Math.Min(rowBytes, rowSpan);
            byte[] row = new byte[rowBytes];
            for (int y = 0; y < height; y++)
            {
                System.Buffer.BlockCopy(pixels, (flipY ? height - 1 - y : y) * rowBytes, row, 0, rowBytes);
                for (int x = 0; convertToRGBA && x < rowBytes; x += 4)
                {
                    byte blue = row[x];
                    row[x] = row[x + 2];
                    row[x + 2] = blue;
                }
                Marshal.Copy(row, 0, IntPtr.Add(destination, y * rowSpan), count);
            }
        }
    }

    public class WebView
    {
        /// <summary>An element a keyboard user can reach.</summary>
        private sealed class Element
        {
            public string Id;
            public string OnClick;
            public string Value;
            public bool TakesText;
        }

        private const RegexOptions Options = RegexOptions.CultureInvariant | RegexOptions.Singleline;

        // Comments and the insides of <script> and <style> are not markup.
        private static readonly Regex NotMarkup = new Regex(@"<!--.*?-->|<(script|style)\b.*?</\1\s*>", Options | RegexOptions.IgnoreCase);
        private static readonly Regex Tag = new Regex(@"<([a-zA-Z][\w:-]*)((?:[^>""']|""[^""]*""|'[^']*')*)>", Options);
        private static readonly Regex Attribute = new Regex(@"([^\s=/>""']+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>""']+)))?", Options);
        private static readonly Regex Call = new Regex(@"([A-Za-z_$][\w$]*)\s*\.\s*([A-Za-z_$][\w$]*)\s*\(", Options);
        private static readonly Regex NoArguments = new Regex(@"\G\s*\)", Options);
        // One argument and the ',' or ')' after it: 1-2 a quoted string, 3-4 document.getElementById('id').value,
        // 5 the separator.
        private static readonly Regex Argument = new Regex(
            @"\G\s*(?:(['""])(.*?)\1|document\s*\.\s*getElementById\s*\(\s*(['""])(.*?)\3\s*\)\s*\.\s*value\b)\s*([,)])",
            Options);

        private readonly int width;
        private readonly int height;
        private readonly Dictionary<string, Dictionary<string, JSCallback>> objects = new Dictionary<string, Dictionary<string, JSCallback>>();
        private readonly Dictionary<string, KeyValuePair<string, long>> printed = new Dictionary<string, KeyValuePair<string, long>>();
        private Uri source;
        private List<Element> elements = new List<Element>();
        private int focus = -1;

        internal WebView(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Raised when a page has loaded, since it must then be rendered again.</summary>
        public event EventHandler IsDirtyChanged;

        /// <summary>No script runs, so no dialog is ever asked for; handlers are accepted and never called.</summary>
        public event EventHandler<JavascriptDialogEventArgs> ShowJavascriptDialog
        {
            add { }
            remove { }
        }

        public bool FlushAlpha { get; set; }

        public bool IsTransparent { get; set; }

        /// <summary>Always false: a page is loaded as soon as Source is set.</summary>
        public bool IsLoadingPage
        {
            get { return false; }
        }

        /// <summary>Setting a file:// Uri loads that HTML file at once; nothing is focused afterwards.</summary>
        public Uri Source
        {
            get { return source; }
            set
            {
                List<Element> page = Scan(File.ReadAllText(value.LocalPath));
                source = value;
                elements = page;
                focus = -1;
                EventHandler handler = IsDirtyChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public void Focus()
        {
        }

        public void Close()
        {
            elements = new List<Element>();
            focus = -1;
        }

        public RenderBuffer Render()
        {
            return new RenderBuffer(width, height);
        }

        public void InjectMouseDown(MouseButton button)
        {
        }

        public void InjectMouseUp(MouseButton button)
        {
        }

        public void InjectMouseMove(int x, int y)
        {
        }

        public void CreateObject(string objectName)
        {
            if (!objects.ContainsKey(objectName)) objects.Add(objectName, new Dictionary<string, JSCallback>());
        }

        public void SetObjectCallback(string objectName, string callbackName, JSCallback callback)
        {
            objects[objectName][callbackName] = callback;
        }

        /// <summary>
        /// Runs no script: prints Name(arg, ...) on standard output when the arguments differ from the
        /// last ones printed for that function and a second has passed since then.
        /// </summary>
        public void CallJavascriptFunction(string objectName, string function, params JSValue[] arguments)
        {
            string name = string.IsNullOrEmpty(objectName) ? function : objectName + "." + function;
            string[] parts = new string[arguments == null ? 0 : arguments.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = arguments[i] == null ? "null" : arguments[i].Format(true);
            }
            string text = name + "(" + string.Join(", ", parts) + ")";
            long now = Stopwatch.GetTimestamp();
            KeyValuePair<string, long> last;
            if (printed.TryGetValue(name, out last) && (last.Key == text || now - last.Value < Stopwatch.Frequency)) return;
            printed[name] = new KeyValuePair<string, long>(text, now);
            Console.WriteLine(text);
        }

        /// <summary>Tab moves the focus, a Char types into a focused input, Back deletes, Return clicks.</summary>
        public void InjectKeyboardEvent(WebKeyboardEvent keyEvent)
        {
            List<Element> page = elements;
            Element focused = focus >= 0 && focus < page.Count ? page[focus] : null;
            if (keyEvent.Type == WebKeyType.Char)
            {
                char c = keyEvent.Text != null && keyEvent.Text.Length > 0 ? (char)keyEvent.Text[0] : '\0';
                if (focused != null && focused.TakesText && !char.IsControl(c)) focused.Value += c;
            }
            else if (keyEvent.Type == WebKeyType.KeyDown)
            {
                switch (keyEvent.VirtualKeyCode)
                {
                    case Keys.Tab:
                        if (page.Count > 0) focus = (focus + 1) % page.Count;
                        break;
                    case Keys.Back:
                        if (focused != null && focused.TakesText && focused.Value.Length > 0)
                            focused.Value = focused.Value.Substring(0, focused.Value.Length - 1);
                        break;
                    case Keys.Return:
                        if (focused != null && focused.OnClick != null) Click(focused.OnClick, page);
                        break;
                }
            }
        }

        private static List<Element> Scan(string html)
        {
            List<Element> found = new List<Element>();
            foreach (Match tag in Tag.Matches(NotMarkup.Replace(html, " ")))
            {
                Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match a in Attribute.Matches(tag.Groups[2].Value))
                {
                    string value = a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value;
                    if (!attributes.ContainsKey(a.Groups[1].Value)) attributes.Add(a.Groups[1].Value, WebUtility.HtmlDecode(value));
                }
                bool isInput = string.Equals(tag.Groups[1].Value, "input", StringComparison.OrdinalIgnoreCase);
                string onClick = Get(attributes, "onclick");
                if (!isInput && onClick == null) continue;
                found.Add(new Element
                {
                    Id = Get(attributes, "id"),
                    OnClick = onClick,
                    Value = Get(attributes, "value") ?? string.Empty,
                    TakesText = isInput,
                });
            }
            return found;
        }

        private static string Get(Dictionary<string, string> attributes, string name)
        {
            string value;
            return attributes.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Reads every registered Object.Callback(...) call in the onclick text, with its arguments, from
        /// this page first, and only then raises them: a callback may load another page meanwhile.
        /// </summary>
        private void Click(string script, List<Element> page)
        {
            List<KeyValuePair<JSCallback, JSValue[]>> calls = new List<KeyValuePair<JSCallback, JSValue[]>>();
            int at = 0;
            Match call;
            while ((call = Call.Match(script, at)).Success)
            {
                at = call.Index + call.Length;
                Dictionary<string, JSCallback> callbacks;
                JSCallback callback;
                if (!objects.TryGetValue(call.Groups[1].Value, out callbacks) || !callbacks.TryGetValue(call.Groups[2].Value, out callback)) continue;
                List<JSValue> arguments = new List<JSValue>();
                Match m = NoArguments.Match(script, at);
                if (m.Success)
                {
                    at += m.Length;
                }
                else
                {
                    JSValue argument = null;
                    while ((m = Argument.Match(script, at)).Success && (argument = Evaluate(m, page)) != null)
                    {
                        at += m.Length;
                        arguments.Add(argument);
                        if (m.Groups[5].Value == ")") break;
                    }
                    if (!m.Success || argument == null)
                    {
                        Console.Error.WriteLine("Awesomium stand-in: cannot read the arguments of {0} in: {1}", call.Value, script);
                        continue;
                    }
                }
                calls.Add(new KeyValuePair<JSCallback, JSValue[]>(callback, arguments.ToArray()));
            }
            foreach (KeyValuePair<JSCallback, JSValue[]> c in calls)
            {
                if (c.Key != null) c.Key(this, new JSCallbackEventArgs(c.Value));
            }
        }

        /// <summary>The value of one argument matched by Argument, or null if it names no element here.</summary>
        private static JSValue Evaluate(Match m, List<Element> page)
        {
            if (m.Groups[1].Success) return new JSValue(m.Groups[2].Value);
            Element element = page.Find(e => e.Id == m.Groups[4].Value);
            return element == null ? null : new JSValue(element.Value);
        }
    }
}
