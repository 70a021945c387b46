/*
 * Represents a transaction object that TransactionManager.StartTransaction hands back; the caller
 * closes it by calling either End or Abort.
 */
namespace Inventor;

using System;
using System.Reflection;
using System.Runtime.InteropServices;


[ComImport()]
[DefaultMemberAttribute("Type")]
[Guid("AE277674-2FDC-11D3-B78F-0060B0F159EF")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface Transaction
{
    /// <summary>
    /// DispId 0 makes Type the default member, matching DefaultMemberAttribute.
    /// </summary>
    [DispId(0)]
    ObjectTypeEnum Type
    {
        [PreserveSig()]
        get;
    }

    [DispId(50341640)]
    [PreserveSig()]
    void End();

    [DispId(50341641)]
    [PreserveSig()]
    void Abort();
}
