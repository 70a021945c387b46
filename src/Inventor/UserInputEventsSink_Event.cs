/*
 * Declares the managed event form of the UserInputEventsSink COM source interface, so handlers for
 * pre-select, select and unselect can be attached with +=.
 */
namespace Inventor;

using System.Runtime.InteropServices;


[ComEventInterface(typeof(UserInputEventsSink), typeof(UserInputEventsSink))]
[TypeIdentifier("D98A091D-3A0F-4C3E-B36E-61F62068D488", "Inventor.UserInputEventsSink_Event")]
public interface UserInputEventsSink_Event
{
    event UserInputEventsSink_OnPreSelectEventHandler OnPreSelect;
    event UserInputEventsSink_OnSelectEventHandler OnSelect;
    event UserInputEventsSink_OnUnSelectEventHandler OnUnSelect;
}
