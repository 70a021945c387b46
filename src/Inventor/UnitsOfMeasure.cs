/*
 * Reads and sets length units and formats numeric values as strings through COM.
 */
namespace Inventor;

using System;
using System.Reflection;
using System.Runtime.InteropServices;


[ComImport()]
[DefaultMemberAttribute("Type")]
[Guid("D007B6F9-71BB-48FF-B14C-EE5D633CB0C3")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface UnitsOfMeasure
{
    [DispId(0)]
    ObjectTypeEnum Type
    {
        [PreserveSig()]
        get;
    }

    /// <summary>
    /// LengthUnits has both a getter and a setter, so assigning it changes the units held by the
    /// COM object.
    /// </summary>
    [DispId(50346241)]
    UnitsTypeEnum LengthUnits
    {
        [PreserveSig()]
        get;
        [PreserveSig()]
        set;
    }

    /// <summary>
    /// UnitsSpecifier is marshaled as a VARIANT, so it can carry values of different types; the
    /// formatted text comes back as a BSTR.
    /// </summary>
    [DispId(50346249)]
    [PreserveSig()]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetStringFromValue([In()] double Value, [In(), MarshalAs(UnmanagedType.Struct)] object UnitsSpecifier);
}
