using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Inventor
{
    /// <summary>
    /// Handles notification of changes to a document.
    /// </summary>
    [TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.ApplicationEventsSink_OnDocumentChangeEventHandler")]
    public delegate void ApplicationEventsSink_OnDocumentChangeEventHandler(
        [In] [MarshalAs(UnmanagedType.Interface)] _Document DocumentObject,
        [In] EventTimingEnum BeforeOrAfter,
        [In] CommandTypesEnum ReasonsForChange,
        [In] [MarshalAs(UnmanagedType.Interface)] NameValueMap Context,
        out HandlingCodeEnum HandlingCode);
}
