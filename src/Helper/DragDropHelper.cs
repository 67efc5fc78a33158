using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using POINT = ObroLio.Resources.Helper.DataObjectUtilities.POINT;

namespace ObroLio.Resources.Helper
{
    /// <summary>
    /// Shell drop-target helper (shobjidl.h): draws the drag image over a drop target.
    /// </summary>
    [ComImport, Guid("4657278B-411B-11D2-839A-00C04FD918D0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropTargetHelper
    {
        [PreserveSig]
        int DragEnter(IntPtr hwndTarget, IDataObject pDataObject, ref POINT ppt, int dwEffect);

        [PreserveSig]
        int DragLeave();

        [PreserveSig]
        int DragOver(ref POINT ppt, int dwEffect);

        [PreserveSig]
        int Drop(IDataObject pDataObject, ref POINT ppt, int dwEffect);

        [PreserveSig]
        int Show([MarshalAs(UnmanagedType.Bool)] bool fShow);
    }

    /// <summary>
    /// Shell drag-source helper (shobjidl.h): attaches a drag image to a data object.
    /// </summary>
    [ComImport, Guid("DE5BF786-477A-11D2-839D-00C04FD918D0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDragSourceHelper
    {
        [PreserveSig]
        int InitializeFromBitmap(ref DataObjectUtilities.SHDRAGIMAGE pshdi, IDataObject pDataObject);

        [PreserveSig]
        int InitializeFromWindow(IntPtr hwnd, ref POINT ppt, IDataObject pDataObject);
    }

    /// <summary>
    /// CLSID_DragDropHelper, the shell object behind both helpers. Its IDropTargetHelper calls go
    /// to the COM object; cast it to IDragSourceHelper for the source side.
    /// </summary>
    [ComImport, Guid("4657278A-411B-11D2-839A-00C04FD918D0"), ClassInterface(ClassInterfaceType.None)]
    public class DragDropHelper : IDropTargetHelper
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        public virtual extern int DragEnter(IntPtr hwndTarget, IDataObject pDataObject, ref POINT ppt, int dwEffect);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        public virtual extern int DragLeave();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        public virtual extern int DragOver(ref POINT ppt, int dwEffect);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        public virtual extern int Drop(IDataObject pDataObject, ref POINT ppt, int dwEffect);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), PreserveSig]
        public virtual extern int Show([MarshalAs(UnmanagedType.Bool)] bool fShow);
    }
}
