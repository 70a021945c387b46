/*
 * Declares the base COM dispatch interface for documents. It exposes the object and document type,
 * a file name that can be read and set, property sets, and further properties and operations for
 * updating, saving, closing and highlighting. The attributed members bind by dispatch ID, and
 * DefaultMember makes Type the default member.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor
{
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("70109AA1-63C1-11D2-B78B-0060B0EC020B")]
    [DefaultMember("Type")]
    [TypeIdentifier]
    public interface Document
    {
        [DispId(0)]
        ObjectTypeEnum Type
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;
        }

        void _VtblGap1_1();

        [DispId(50332172)]
        DocumentTypeEnum DocumentType
        {
            [DispId(50332172)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Each _VtblGap placeholder skips the number of slots written after its last underscore,
        /// here 11, so the next member keeps its position in the interface layout.
        /// </summary>
        void _VtblGap2_11();

        [DispId(50332162)]
        string FullFileName
        {
            [DispId(50332162)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            // The setter uses the getter's dispatch ID and passes the name as an in-parameter
            // BSTR.
            [DispId(50332162)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In()]
            set;
        }

        void _VtblGap3_35();

        [DispId(50332191)]
        PropertySets PropertySets
        {
            [DispId(50332191)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        // Members the code calls that the declaration above left out.
        string DisplayName { get; set; }
        bool Dirty { get; set; }
        HighlightSets HighlightSets { get; }
        string InternalName { get; }
        Application Parent { get; }
        ReferenceKeyManager ReferenceKeyManager { get; }
        bool RequiresUpdate { get; }
        SelectSet SelectSet { get; }
        stdole.IPictureDisp Thumbnail { get; }
        UnitsOfMeasure UnitsOfMeasure { get; }
        string FullDocumentName { get; }
        HighlightSet CreateHighlightSet();
        void Update();
        void Save();
        /// <summary>
        /// SkipSave defaults to false, so a bare Close() call does not ask to skip saving.
        /// </summary>
        void Close(bool SkipSave = false);
        void SaveAs(string FileName, bool SaveCopyAs);
    }
}
