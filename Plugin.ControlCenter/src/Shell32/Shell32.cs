/*
 * Declares Shell COM interfaces that the runtime matches to existing shell objects by their GUIDs,
 * exposing a folder's title, its own item, and an item's name and path.
 */
namespace Shell32
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// TypeIdentifier lets these local declarations count as equivalent to the same interfaces
    /// embedded elsewhere.
    /// </summary>
    [ComImport, TypeIdentifier, DefaultMember("Title"), Guid("F0D2D8EF-3890-11D2-BF8B-00C04FB93661")]
    public interface Folder2 : Folder
    {
        [DispId(0)]
        string Title { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// Returns the FolderItem standing for this folder.
        /// </summary>
        [DispId(0x60030000)]
        FolderItem Self { [DispId(0x60030000), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; }
    }

    [ComImport, TypeIdentifier, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), DefaultMember("Title")]
    public interface Folder
    {
        [DispId(0)]
        string Title { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    [ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), DefaultMember("Name"), TypeIdentifier]
    public interface FolderItem
    {
        /// <summary>
        /// Name can be set as well as read; Path is read-only.
        /// </summary>
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(0x60020004)]
        string Path { [DispId(0x60020004), MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
    }
}
