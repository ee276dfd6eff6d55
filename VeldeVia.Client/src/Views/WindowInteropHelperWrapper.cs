using System;
using System.Windows;
using System.Windows.Interop;

namespace VeldeVia.Client.Views;

/// <summary>A WPF window as the owner a Windows Forms dialog takes, so the dialog opens over it.</summary>
internal sealed class WindowInteropHelperWrapper(Window window) : System.Windows.Forms.IWin32Window
{
    public IntPtr Handle => new WindowInteropHelper(window).Handle;
}
