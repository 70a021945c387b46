/*
 * COM dual interface that joins interaction graphics together. GraphicsDataSets creates coordinate
 * and color sets, and PreviewClientGraphics returns the ClientGraphics used for previews.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Inventor {
    [Guid("691AF5CB-83DC-4AF2-B689-F70AFB0D5020")]
    [DefaultMember("Type")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface InteractionGraphics {

        /// <summary>
        /// DispId 0 makes Type the default member, which agrees with the DefaultMember attribute.
        /// </summary>
        [DispId(0)]
        ObjectTypeEnum Type { get; }


        [DispId(50387201)]
        GraphicsDataSets GraphicsDataSets {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        [DispId(50387203)]
        ClientGraphics PreviewClientGraphics {
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
