// Stand-in for SlimDX: DXGI formats, factory and a swap chain that presents nothing.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SlimDX.DXGI
{
    public enum Format
    {
        Unknown = 0,
        R32G32B32A32_Float = 2,
        R32G32B32_Float = 6,
        R16G16B16A16_Float = 10,
        R32G32_Float = 16,
        R8G8B8A8_UNorm = 28,
        R32_UInt = 42,
        D24_UNorm_S8_UInt = 45
    }

    [Flags]
    public enum Usage
    {
        RenderTargetOutput = 32
    }

    [Flags]
    public enum SwapChainFlags
    {
        None = 0,
        AllowModeSwitch = 2
    }

    public enum SwapEffect
    {
        Discard = 0
    }

    [Flags]
    public enum PresentFlags
    {
        None = 0
    }

    [Flags]
    public enum WindowAssociationFlags
    {
        None = 0,
        IgnoreAltEnter = 2
    }

    public struct Rational
    {
        public Rational(int numerator, int denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public int Numerator { get; private set; }
        public int Denominator { get; private set; }
    }

    public struct SampleDescription
    {
        public SampleDescription(int count, int quality)
        {
            Count = count;
            Quality = quality;
        }

        public int Count { get; private set; }
        public int Quality { get; private set; }
    }

    public struct ModeDescription
    {
        public ModeDescription(int width, int height, Rational refreshRate, Format format)
        {
            Width = width;
            Height = height;
            RefreshRate = refreshRate;
            Format = format;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public Rational RefreshRate { get; private set; }
        public Format Format { get; private set; }
    }

    public struct SwapChainDescription
    {
        public int BufferCount { get; set; }
        public Usage Usage { get; set; }
        public IntPtr OutputHandle { get; set; }
        public bool IsWindowed { get; set; }
        public ModeDescription ModeDescription { get; set; }
        public SampleDescription SampleDescription { get; set; }
        public SwapChainFlags Flags { get; set; }
        public SwapEffect SwapEffect { get; set; }
    }

    /// <summary>Accepts window associations; it creates nothing.</summary>
    public class Factory : ComObject
    {
        /// <summary>
        /// Here the flags are ignored and nothing watches the window, so Alt+Enter never switches
        /// modes. Real DXGI toggles full screen on Alt+Enter unless IgnoreAltEnter is given.
        /// </summary>
        public void SetWindowAssociation(IntPtr handle, WindowAssociationFlags flags)
        {
        }
    }

    /// <summary>A swap chain for a window. Present shows nothing and succeeds until disposed.</summary>
    public class SwapChain : ComObject
    {
        readonly SwapChainDescription description;

        public SwapChain(Factory factory, ComObject device, SwapChainDescription description)
        {
            this.description = description;
            Device = device;
            // This assignment goes through the setter, so a description with IsWindowed false
            // prints the full-screen message during construction.
            IsFullScreen = !description.IsWindowed;
        }

        private bool isFullScreen;

        /// <summary>Nothing is shown on a screen, so each change is printed on standard output.</summary>
        public bool IsFullScreen
        {
            get { return isFullScreen; }
            set
            {
                if (value != isFullScreen)
                    Console.WriteLine("SwapChain.IsFullScreen = " + value);
                isFullScreen = value;
            }
        }

        public Result Present(int syncInterval, PresentFlags flags)
        {
            // DXGI_ERROR_INVALID_CALL once the swap chain has been released.
            return new Result(Disposed ? unchecked((int)0x887A0001) : 0);
        }

        /// <summary>Each call hands out a new parent object, which the caller disposes.</summary>
        public T GetParent<T>() where T : ComObject
        {
            // Whatever T is, a new Factory comes back, so any T other than Factory or ComObject
            // throws InvalidCastException. The real call returns the parent that was asked for.
            return (T)(ComObject)new Factory();
        }

        internal ComObject Device { get; private set; }

        internal Format BackBufferFormat
        {
            get { return description.ModeDescription.Format; }
        }

        /// <summary>The output window's current client size, or the mode size if the window is gone.</summary>
        internal Size BackBufferSize
        {
            get
            {
                Control window = description.OutputHandle == IntPtr.Zero ? null : Control.FromHandle(description.OutputHandle);
                if (window != null)
                {
                    return window.ClientSize;
                }

                return new Size(description.ModeDescription.Width, description.ModeDescription.Height);
            }
        }
    }
}
