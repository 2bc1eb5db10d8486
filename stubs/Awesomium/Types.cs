// Stand-in for Awesomium.Core: the small value, event and enum types the game uses.
// Written from the game's calls only; no HTML engine behind it.
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Awesomium.Core
{
    public enum LogLevel { None, Normal, Verbose }

    public enum MouseButton { Left, Middle, Right }

    public enum WebKeyType { Char, KeyDown, KeyUp }

    [Flags]
    public enum WebKeyModifiers { None = 0 }

    public class WebCoreConfig
    {
        public bool EnableJavascript { get; set; }
        public LogLevel LogLevel { get; set; }
        public string LogPath { get; set; }
        public int AutoUpdatePeriod { get; set; }
    }

    /// <summary>A key as a browser receives it: Text[0] is the character of a Char event.</summary>
    public class WebKeyboardEvent
    {
        public WebKeyType Type { get; set; }
        public ushort[] Text { get; set; }
        public Keys VirtualKeyCode { get; set; }
        public int NativeKeyCode { get; set; }
        public bool IsSystemKey { get; set; }
        public WebKeyModifiers Modifiers { get; set; }
    }

    /// <summary>A JavaScript value: a string, number or array.</summary>
    public class JSValue
    {
        private readonly object value;

        public JSValue(string value) { this.value = value; }
        public JSValue(int value) { this.value = value; }
        public JSValue(JSValue[] value) { this.value = value; }

        /// <summary>The value as JavaScript's String() gives it (an array: its items joined by commas).</summary>
        public override string ToString()
        {
            return Format(false);
        }

        /// <summary>Like ToString, but with brackets an array is shown as [a, b] (for the stdout HUD).</summary>
        internal string Format(bool brackets)
        {
            JSValue[] items = value as JSValue[];
            if (items != null)
            {
                string[] parts = new string[items.Length];
                for (int i = 0; i < items.Length; i++)
                {
                    parts[i] = items[i] == null ? string.Empty : items[i].Format(brackets);
                }
                return brackets ? "[" + string.Join(", ", parts) + "]" : string.Join(",", parts);
            }
            if (value is int) return ((int)value).ToString(CultureInfo.InvariantCulture);
            return value as string ?? string.Empty;
        }
    }

    public delegate void JSCallback(object sender, JSCallbackEventArgs e);

    public class JSCallbackEventArgs : EventArgs
    {
        internal JSCallbackEventArgs(JSValue[] arguments) { Arguments = arguments; }

        public JSValue[] Arguments { get; private set; }
    }

    public class JavascriptDialogEventArgs : EventArgs
    {
        public string Message { get; internal set; }
        public string DefaultPrompt { get; internal set; }
        public bool Handled { get; set; }
        public bool Cancel { get; set; }
    }
}
