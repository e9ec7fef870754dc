/*
 * Produces a square shell thumbnail for a file path as a WPF bitmap without blocking the caller.
 * GetAsync runs Get on its own STA background thread, where the shell COM objects are created. It
 * completes the task with the bitmap, or with null on any failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace NordeTra;

internal static class ThumbnailProvider
{
    public static Task<BitmapSource?> GetAsync(string path, int px)
    {
        var tcs = new TaskCompletionSource<BitmapSource?>();
        var t = new System.Threading.Thread(() =>
        {
            // Any exception, including a failing HRESULT that the import turns into an exception,
            // completes the task with null rather than faulting it.
            try { tcs.SetResult(Get(path, px)); } catch { tcs.SetResult(null); }
        });
        t.SetApartmentState(System.Threading.ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
        return tcs.Task;
    }

    static BitmapSource? Get(string path, int px)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        // PreserveSig is false on this import, so a failing HRESULT throws instead of leaving
        // factory unset.
        SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory);
        try
        {
            var size = new NativeSize { cx = px, cy = px };
            if (factory.GetImage(size, 0, out var hbmp) != 0 || hbmp == IntPtr.Zero) return null;
            try
            {
                var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hbmp, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing lets the bitmap be used on the UI thread after this worker thread ends.
                src.Freeze();
                return src;
            }
            finally { DeleteObject(hbmp); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, IntPtr pbc,
        ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);

    [StructLayout(LayoutKind.Sequential)] struct NativeSize { public int cx, cy; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(NativeSize size, int flags, out IntPtr hbitmap);
    }
}
