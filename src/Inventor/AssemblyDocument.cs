/*
 * Declares a COM dispatch interface for an assembly document. It extends _Document with the object
 * type and the assembly component definition, and each attributed member binds through the
 * dispatch ID it carries.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor
{
    [ComImport()]
    [DefaultMember("Type")]
    [Guid("29F0D465-C114-11D2-B77F-0060B0F159EF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface AssemblyDocument : _Document
    {
        [DispId(0)]
        ObjectTypeEnum Type
        {
            [DispId(0)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            get;
        }

        /// <summary>
        /// Under the runtime's _VtblGap naming rule, this placeholder skips 120 slots so that
        /// ComponentDefinition keeps its position in the interface layout.
        /// </summary>
        void _VtblGap1_120();

        [DispId(100663554)]
        AssemblyComponentDefinition ComponentDefinition
        {
            [DispId(100663554)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
