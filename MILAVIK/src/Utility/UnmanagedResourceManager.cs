/*
 * Loads every RT_RCDATA resource from a native module, decodes each one as a Bitmap and caches it
 * by name in a static dictionary. LoadResource(string) loads a library by path, enumerates it and
 * frees it. LoadResource(IntPtr) enumerates a module the caller already holds and leaves it
 * loaded. For each resource, EnumRes finds, loads and locks the data, copies it into managed
 * memory and stores the decoded image. GetImage hands out copies looked up by upper-cased name,
 * and FreeResource disposes the cache, which the static Destructor also does when it is finalized.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;

namespace MILAVIK.Utility
{
    public class UnmanagedResourceManager
    {
        // http://msdn.microsoft.com/en-us/library/ms648009.aspx
        private const uint RT_CURSOR = 1;
        private const uint RT_BITMAP = 2;
        private const uint RT_ICON = 3;
        private const uint RT_MENU = 4;
        private const uint RT_DIALOG = 5;
        private const uint RT_STRING = 6;
        private const uint RT_FONTDIR = 7;
        private const uint RT_FONT = 8;
        private const uint RT_ACCELERATOR = 9;
        private const uint RT_RCDATA = 10;      // Application-defined resource (raw data.)
        private const uint RT_MESSAGETABLE = 11;

        /// <summary>
        /// The static field keeps one Destructor alive with the type; its finalizer is what clears
        /// the image cache.
        /// </summary>
        private static readonly Destructor Finalise = new Destructor();
        private sealed class Destructor
        {
            ~Destructor()
            {
                // With no arguments this binds to the public FreeResource(), not the native
                // FreeResource(IntPtr).
                FreeResource();
            }
        }

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/ms648072.aspx
        /// BOOL CALLBACK EnumResNameProc(HMODULE,  LPCTSTR lpType,  LPTSTR lpName,  LONG_PTR lParam);
        /// </summary>
        private delegate bool EnumResNameDelegate(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);

        /// <summary>
        /// http://msdn.microsoft.com/en-us/library/ms648026.aspx
        /// BOOL EnumResourceTypes(HMODULE hModule, ENUMRESTYPEPROC lpEnumFunc, LONG_PTR lParam)
        /// </summary>
        private delegate bool EnumResTypeDelegate(IntPtr hModule, [MarshalAs(UnmanagedType.LPTStr)] string type, int param);


        [DllImport("kernel32.dll", SetLastError = true)]
        private extern static IntPtr LoadLibrary(string funcname);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", EntryPoint = "EnumResourceNamesW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool EnumResourceNamesWithName(IntPtr hModule, string lpszType, EnumResNameDelegate lpEnumFunc, IntPtr lParam);

        [DllImport("kernel32.dll", EntryPoint = "EnumResourceNamesW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumResourceNamesWithID(IntPtr hModule, uint lpszType, EnumResNameDelegate lpEnumFunc, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern long EnumResourceTypes(IntPtr hModule, EnumResTypeDelegate callback, int lParam);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr FindResource(IntPtr hModule, string pName, IntPtr pType);

        [DllImport("Kernel32.dll")]
        static extern IntPtr LockResource(IntPtr hGlobal);

        [DllImport("Kernel32.dll")]
        static extern IntPtr UnlockResource(IntPtr hGlobal, int nn);

        [DllImport("Kernel32.dll", SetLastError = true)]
        static extern uint SizeofResource(IntPtr hModule, IntPtr hResource);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr FreeResource(IntPtr hResInfo);



        private static bool IS_INTRESOURCE(IntPtr value)
        {
            // Values up to 0xFFFF are integer IDs, not string pointers; a value of 10 counts as an
            // ID.
            if ((ulong)value.ToInt64() > ushort.MaxValue)
            {
                return false;
            }
            return true;
        }

        private static uint GET_RESOURCE_ID(IntPtr value)
        {
            if (IS_INTRESOURCE(value))
            {
                return (uint)value.ToInt64();
            }
            throw new NotSupportedException("value is not an ID!");
        }

        private static string GET_RESOURCE_NAME(IntPtr value)
        {
            if (IS_INTRESOURCE(value))
            {
                // An integer ID comes back as decimal text, so ID 101 becomes "101"; anything
                // larger is read as a UTF-16 string at that address.
                return value.ToString();
            }

            // returns a "unicode" BSTR
            return Marshal.PtrToStringUni(value);
        }


        /// <summary>
        /// EnumRes uses this field rather than its hModule argument, so it must hold the module
        /// being enumerated for the whole enumeration.
        /// </summary>
        private static IntPtr ResDLLHandle = IntPtr.Zero;
        /// <summary>
        /// Keys are stored exactly as GET_RESOURCE_NAME returns them, but GetImage looks them up
        /// upper-cased, so only names that are already upper case or numeric can be found.
        /// </summary>
        private static Dictionary<string, Bitmap> mImageList = new Dictionary<string, Bitmap>();

        private static void LoadNativeResource()
        {
            // The EnumRes method group becomes the callback for this call; SetLastError on the
            // import makes GetLastWin32Error report this call's failure.
            if (!EnumResourceNamesWithID(ResDLLHandle, RT_RCDATA, EnumRes, IntPtr.Zero))
            {
                System.Console.WriteLine("gle: {0}", Marshal.GetLastWin32Error());
            }
        }

        static private bool EnumRes(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam)
        {
            string szType = GET_RESOURCE_NAME(lpszType);
            string szName = GET_RESOURCE_NAME(lpszName);

            // The name goes in as text, and the type pointer is passed through exactly as the
            // enumeration supplied it.
            IntPtr hResource = FindResource(ResDLLHandle, szName, lpszType);

            if (hResource != IntPtr.Zero)
            {
                IntPtr hMem = LoadResource(ResDLLHandle, hResource);
                if (hMem != IntPtr.Zero)
                {
                    // 回傳指標
                    IntPtr pResource = LockResource(hMem);
                    if (pResource == IntPtr.Zero)
                    {
                        // Returning false stops the enumeration, so any remaining resources are
                        // not loaded.
                        return false;
                    }

                    uint resSize = SizeofResource(ResDLLHandle, hResource);

                    byte[] dest = new byte[resSize];
                    // 拷貝(複製)記憶體資訊
                    System.Runtime.InteropServices.Marshal.Copy(pResource, dest, 0, (int)resSize);

                    // The image reads its stream for its whole life, so the stream stays open
                    MemoryStream ms = new MemoryStream(dest);
                    // Each RCDATA resource must hold image data that Bitmap can decode; FromStream
                    // throws otherwise.
                    Bitmap newResBitmap = (Bitmap)Bitmap.FromStream(ms);

                    // Add throws on a name that is already cached, for example when the same
                    // module is loaded twice with no FreeResource() in between.
                    mImageList.Add(szName, newResBitmap);

                    FreeResource(hMem);
                }
            }

            return true;
        }

        public static Bitmap GetImage(string resName)
        {
            if (mImageList.ContainsKey(resName.ToUpper()))
                return new Bitmap(mImageList[resName.ToUpper()]);
            else
                return null;
        }


        /// <summary>
        /// ps. use X86/X64 DLL
        /// Unmanaged resource DLL
        /// </summary>
        /// <param name="name"></param>
        public static void LoadResource(string name)
        {
            ResDLLHandle = LoadLibrary(name);
            if (ResDLLHandle != IntPtr.Zero)
            {
                LoadNativeResource();
                // The library is released right after enumeration; the cached images survive
                // because their bytes were copied.
                FreeLibrary(ResDLLHandle);
                ResDLLHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Managed resource DLL(enbed into resource file.)
        /// </summary>
        /// <param name="ResourceHandle"></param>
        public static void LoadResource(IntPtr ResourceHandle)
        {
            if (ResourceHandle != IntPtr.Zero)
            {
                // This overload never frees the handle, because the caller owns it; the field
                // keeps referring to it afterwards.
                ResDLLHandle = ResourceHandle;
                LoadNativeResource();
            }
        }

        public static void FreeResource()
        {
            // Afterwards GetImage returns null for every name until resources are loaded again,
            // while copies already handed out stay usable.
            foreach (var bmp in mImageList.Values)
                bmp.Dispose();
            mImageList.Clear();
        }
    }
}
