/*
 * Stand-in for the Windows API functions (user32.dll, gdi32.dll, kernel32.dll) that the add-in and its modules
 * import through [DllImport]. Under Mono on Linux those libraries do not exist, so each call would throw
 * EntryPointNotFoundException / DllNotFoundException, some of them while controls are being created (the
 * property panel's keyboard hooks). This library exports each imported entry point under its exact name with the
 * same arguments and does what a desktop without Win32 windows would: nothing, reporting success where the
 * caller needs a handle or a TRUE. No keyboard hook is ever called back; no brush or icon exists.
 *
 * Mapped in by stubs/native/dllmap.config (<dllmap dll="user32.dll" target="libwin32stub.so"/> ...), which
 * Win32Stub.targets places next to each assembly as <assembly file name>.config.
 *
 * Names: for CharSet.Ansi/Auto imports Mono 6.8 on Linux probes the plain name first and then the name + "A";
 * for CharSet.Unicode it probes the name + "W" first and then the plain name (seen with MONO_LOG_MASK=dll:
 * "SetWindowTextWW", then "SetWindowTextW"). Exporting the exact declared names is therefore enough.
 * Windows types on x86-64 Linux (LP64): HWND/HANDLE/HHOOK/HBRUSH = void*, WPARAM = uintptr_t,
 * LPARAM/LRESULT = intptr_t, BOOL = int32_t, UINT/DWORD/COLORREF = uint32_t, SHORT = int16_t.
 * The calling convention (stdcall on Win32) is ignored on x86-64.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

#define EXPORT __attribute__((visibility("default")))

typedef void *HANDLE;
typedef int32_t BOOL;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

/* Dummy handles: non-zero, distinct, never dereferenced by anyone. */
static uintptr_t next_handle = 0x10000;

static HANDLE new_dummy_handle(void)
{
    return (HANDLE)__atomic_add_fetch(&next_handle, 4, __ATOMIC_RELAXED);
}

/* ---------------- user32.dll ---------------- */

/* No window receives messages here; 0 is the "nothing happened" result (e.g. WM_SETREDRAW, EM_SETSEL). */
EXPORT intptr_t SendMessage(HANDLE hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

EXPORT BOOL RedrawWindow(HANDLE hWnd, const void *lprcUpdate, HANDLE hrgnUpdate, uint32_t flags)
{
    (void)hWnd; (void)lprcUpdate; (void)hrgnUpdate; (void)flags;
    return 1;
}

EXPORT BOOL DestroyIcon(HANDLE hIcon)
{
    (void)hIcon;
    return 1;
}

/* Reports the hook as installed (callers treat 0 as "not installed"); the hook procedure is never called. */
EXPORT HANDLE SetWindowsHookEx(int idHook, HOOKPROC lpfn, HANDLE hMod, uint32_t dwThreadId)
{
    (void)idHook; (void)lpfn; (void)hMod; (void)dwThreadId;
    return new_dummy_handle();
}

EXPORT BOOL UnhookWindowsHookEx(HANDLE hhk)
{
    (void)hhk;
    return 1;
}

EXPORT intptr_t CallNextHookEx(HANDLE hhk, int nCode, uintptr_t wParam, intptr_t lParam)
{
    (void)hhk; (void)nCode; (void)wParam; (void)lParam;
    return 0;
}

EXPORT BOOL ShowScrollBar(HANDLE hWnd, int wBar, BOOL bShow)
{
    (void)hWnd; (void)wBar; (void)bShow;
    return 1;
}

EXPORT HANDLE GetFocus(void)
{
    return 0;
}

EXPORT BOOL IsChild(HANDLE hWndParent, HANDLE hWnd)
{
    (void)hWndParent; (void)hWnd;
    return 0;
}

EXPORT BOOL HideCaret(HANDLE hWnd)
{
    (void)hWnd;
    return 1;
}

EXPORT HANDLE GetWindow(HANDLE hWnd, uint32_t uCmd)
{
    (void)hWnd; (void)uCmd;
    return 0;
}

EXPORT BOOL SetWindowTextW(HANDLE hWnd, const uint16_t *lpString)
{
    (void)hWnd; (void)lpString;
    return 1;
}

/* 96 DPI: 100% scale. */
EXPORT uint32_t GetDpiForWindow(HANDLE hwnd)
{
    (void)hwnd;
    return 96;
}

/* No key is reported down. */
EXPORT int16_t GetAsyncKeyState(int vKey)
{
    (void)vKey;
    return 0;
}

/* ---------------- gdi32.dll ---------------- */

EXPORT HANDLE CreateSolidBrush(uint32_t color)
{
    (void)color;
    return new_dummy_handle();
}

EXPORT BOOL DeleteObject(HANDLE hObject)
{
    (void)hObject;
    return 1;
}

/* Previous colour: black. */
EXPORT uint32_t SetTextColor(HANDLE hdc, uint32_t color)
{
    (void)hdc; (void)color;
    return 0;
}

EXPORT uint32_t SetBkColor(HANDLE hdc, uint32_t color)
{
    (void)hdc; (void)color;
    return 0;
}

/* ---------------- kernel32.dll ---------------- */

/* The calling thread's kernel thread id (what a Win32 thread id is to the caller: a per-thread number). */
EXPORT uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}
