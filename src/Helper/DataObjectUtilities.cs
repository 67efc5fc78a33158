using System;
using System.Runtime.InteropServices;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Data objects for shell drag and drop, with a drag image the shell draws under the cursor.
    /// </summary>
    public static class DataObjectUtilities
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int cx;
            public int cy;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SHDRAGIMAGE
        {
            public SIZE sizeDragImage;
            public POINT ptOffset;
            public IntPtr hbmpDragImage;
            public int crColorKey;
        }

        [DllImport("shell32.dll")]
        private static extern int SHCreateDataObject(IntPtr pidlFolder, uint cidl, IntPtr apidl, IDataObject pdtInner, ref Guid riid, out IDataObject ppv);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// A data object carrying the file at <paramref name="path"/> as FileDrop; an empty path
        /// gives one that carries only what is added later (the drag image).
        /// </summary>
        public static IDataObject GetFileDataObject(string path)
        {
            // WPF's own data object refuses formats it does not know, such as the drag image the
            // shell helper stores, and takes no SetData once it wraps an OLE object. So the file
            // list goes on a plain data object, which a shell data object wraps to hold the rest.
            var inner = new DataObject();
            if (!string.IsNullOrEmpty(path))
            {
                inner.SetData(DataFormats.FileDrop, new[] { path });
            }
            Guid iid = typeof(IDataObject).GUID;
            return SHCreateDataObject(IntPtr.Zero, 0, IntPtr.Zero, inner, ref iid, out IDataObject shellData) >= 0
                ? new DataObject(shellData)
                : inner;
        }

        /// <summary>
        /// Sets <paramref name="image"/> as the drag image, with the cursor at its centre.
        /// </summary>
        public static void AddPreviewImage(IDataObject data, System.Drawing.Image image)
        {
            using var bitmap = new System.Drawing.Bitmap(image);
            var shdi = new SHDRAGIMAGE
            {
                sizeDragImage = new SIZE { cx = bitmap.Width, cy = bitmap.Height },
                ptOffset = new POINT { x = bitmap.Width / 2, y = bitmap.Height / 2 },
                // A transparent background keeps the image's alpha; CLR_NONE means no colour key.
                hbmpDragImage = bitmap.GetHbitmap(System.Drawing.Color.FromArgb(0)),
                crColorKey = unchecked((int)0xFFFFFFFF)
            };
            var helper = (IDragSourceHelper)new DragDropHelper();
            // On success the helper owns the bitmap; otherwise it is freed here.
            if (helper.InitializeFromBitmap(ref shdi, data) < 0)
            {
                DeleteObject(shdi.hbmpDragImage);
            }
        }
    }
}
