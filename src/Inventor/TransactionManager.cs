/*
 * Starts transactions on a document through COM; StartTransaction returns the Transaction that the
 * caller must later end or abort.
 */
namespace Inventor;

using System;
using System.Reflection;
using System.Runtime.InteropServices;


[ComImport()]
[DefaultMemberAttribute("Type")]
[Guid("AE277672-2FDC-11D3-B78F-0060B0F159EF")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface TransactionManager
{
    [DispId(0)]
    ObjectTypeEnum Type
    {
        [PreserveSig()]
        get;
    }

    /// <summary>
    /// Document is passed as a COM interface pointer and DisplayName as a BSTR.
    /// </summary>
    [DispId(50341380)]
    [PreserveSig()]
    [return: MarshalAs(UnmanagedType.Interface)]
    Transaction StartTransaction([In(), MarshalAs(UnmanagedType.Interface)] _Document Document, [In(), MarshalAs(UnmanagedType.BStr)] string DisplayName);
}
