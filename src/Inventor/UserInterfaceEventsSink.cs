/*
 * Declares the user interface event sink as a COM dual interface, its managed event interface, and
 * the delegate type for the environment change event, so .NET handlers can subscribe to
 * environment changes and ribbon resets.
 */
namespace Inventor;
using System;
using System.Runtime.InteropServices;

[ComImport()]
[Guid("9BC9A7EC-A0AD-433B-BB3C-9AC30C9030E4")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
[TypeIdentifier()]
public interface UserInterfaceEventsSink
{
    /// <summary>
    /// HandlingCode is an out parameter, so every implementation must assign it before returning;
    /// BeforeOrAfter tells which timing the notification is for.
    /// </summary>
    [DispId(50401795)]
    [PreserveSig()]
    void OnEnvironmentChange([In(), MarshalAs(UnmanagedType.Interface)] Environment Environment, [In()] EnvironmentStateEnum EnvironmentState, [In()] EventTimingEnum BeforeOrAfter, [In(), MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);

    [DispId(50401797)]
    [PreserveSig()]
    void OnResetRibbonInterface([In(), MarshalAs(UnmanagedType.Interface)] NameValueMap Context);
}

/// <summary>
/// ComEventInterface ties these events to the sink interface, so += on an event connects a handler
/// to the COM event source.
/// </summary>
[TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.UserInterfaceEventsSink_Event")]
[ComEventInterface(typeof(UserInterfaceEventsSink), typeof(UserInterfaceEventsSink))]
public interface UserInterfaceEventsSink_Event
{
    event UserInterfaceEventsSink_OnEnvironmentChangeEventHandler OnEnvironmentChange;

    event UserInterfaceEventsSink_OnResetRibbonInterfaceEventHandler OnResetRibbonInterface;
}

[TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.UserInterfaceEventsSink_OnEnvironmentChangeEventHandler")]
public delegate void UserInterfaceEventsSink_OnEnvironmentChangeEventHandler([In(), MarshalAs(UnmanagedType.Interface)] Environment Environment, [In()] EnvironmentStateEnum EnvironmentState, [In()] EventTimingEnum BeforeOrAfter, [In(), MarshalAs(UnmanagedType.Interface)] NameValueMap Context, out HandlingCodeEnum HandlingCode);
