/*
 * Declares native entry points in HSPCSDK.dll, all using the cdecl convention, for an OLE drag
 * source and an OLE drop target. Each side is used through the IntPtr that its Init call returns.
 * That handle goes to SetText and StartDrag, or to SetTarget and SetTextFunc, and finally to the
 * matching Destroy.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

namespace MelbeFen.GarvoZo
{
    public class OLEDragdrop
    {
        /* OLE Drop Source object */
        [DllImport("HSPCSDK.dll", CallingConvention = CallingConvention.Cdecl)] 
        public static extern IntPtr HSDK_DragDropSourceInit();
        [DllImport("HSPCSDK.dll", CallingConvention = CallingConvention.Cdecl)] 
        public static extern void HSDK_DragDropSourceStartDrag(IntPtr dsObject);
        /// <summary>
        /// No CharSet is given, so the marshaler converts Text to an ANSI string for the native
        /// call.
        /// </summary>
        [DllImport("HSPCSDK.dll", CallingConvention = CallingConvention.Cdecl)] 
        public static extern void HSDK_DragDropSourceSetText(IntPtr dsObject, string Text);
        [DllImport("HSPCSDK.dll", CallingConvention = CallingConvention.Cdecl)] 
        public static extern void HSDK_DragDropSourceDestroy(IntPtr dsObject);

        /* OLE Drop Target object */
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public delegate void CB_ProcessText(IntPtr TargetHandle, string AText, UInt32 KeyState, Point pt);

        /// <summary>
        /// Returns the handle that the other Target calls take as dtObject.
        /// </summary>
        [DllImport("HSPCSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr HSDK_DragDropTargetInit();

        [DllImport("HSPCSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void HSDK_DragDropTargetSetTarget(IntPtr dtObject, IntPtr targetHandle);

        /// <summary>
        /// The native side keeps only the function pointer, so the caller must hold a reference to
        /// the delegate for as long as the target can call it; otherwise the garbage collector may
        /// collect it.
        /// </summary>
        [DllImport("HSPCSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void HSDK_DragDropTargetSetTextFunc(IntPtr dtObject, CB_ProcessText func);

        [DllImport("HSPCSDK.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void HSDK_DragDropTargetDestroy(IntPtr dtObject);
    }
}
