using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Service.Mapping.Lib.Interop
{
    /// <summary>
    /// Functions of ole32.dll (Windows only).
    /// </summary>
    internal static class Ole32
    {
        /// <summary>
        /// Draws an object into a device context. The bounds are a RECT (left, top, right,
        /// bottom), which a Rectangle at (0, 0) matches field by field. Returns an HRESULT.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern int OleDraw(IntPtr pUnk, int dwAspect, IntPtr hdcDraw, ref Rectangle lprcBounds);
    }
}
