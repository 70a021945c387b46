/*
 * Declares a COM dual-interface view of the theme manager, so managed code can read the active
 * theme and look up a component's theme color by its name.
 */
namespace Inventor;

using System;
using System.Runtime.InteropServices;


[ComImport()]
[Guid("388C8482-AC37-4E41-8B59-DC4A2F6BFE45")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface ThemeManager
{
    [DispId(50388225)]
    [PreserveSig()]
    [return: MarshalAs(UnmanagedType.Interface)]
    Color GetComponentThemeColor([In(), MarshalAs(UnmanagedType.BStr)] string ComponentName);

    [DispId(50388226)]
    Theme ActiveTheme
    {
        [PreserveSig()]
        [return: MarshalAs(UnmanagedType.Interface)]
        get;
    }
}
