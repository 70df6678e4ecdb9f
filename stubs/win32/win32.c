/* Stand-in for the Windows DLLs the program P/Invokes (user32, kernel32, winmm, dwmapi, wintrust,
 * mfplat, mfreadwrite, ole32) when it runs under Mono on Linux. App.config's <dllmap> entries
 * point each DLL at this library. It answers as a desktop with no foreground window, no focus and
 * no key held, and as a machine with no sound device, no Media Foundation and no signed files.
 * Build: gcc -shared -fPIC -O2 -o libdraranexwin32.so stubs/win32/win32.c (tests/run does this).
 * Microphones: DRARANEX_STUB_MICROPHONES="Name one;Name two" lists stand-in input devices; none of
 * them can be opened.
 * Windows types are spelled out (DWORD = 32 bits, BOOL = int, WCHAR = UTF-16 unit); x86-64 has a
 * single calling convention, so WINAPI needs no attribute. Win32 last errors go to errno, which
 * is what Mono reads for SetLastError = true. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef int32_t HRESULT;
typedef intptr_t LRESULT;

#define EXPORT __attribute__((visibility("default")))
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INSUFFICIENT_BUFFER 122
#define APPMODEL_ERROR_NO_PACKAGE 15700
#define E_NOTIMPL ((HRESULT)0x80004001)
#define TRUST_E_NOSIGNATURE ((HRESULT)0x800B0100)
#define DRIVE_FIXED 3
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_INVALPARAM 11

static BOOL fail(DWORD error) { errno = (int)error; return 0; }

/* Handles for hooks and job objects: distinct, never zero, owning nothing. */
static HANDLE new_handle(void) {
    static intptr_t next = 0x1000;
    return (HANDLE)__atomic_add_fetch(&next, 4, __ATOMIC_SEQ_CST);
}

/* ---- user32: windows, focus, messages ---- */

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct {
    DWORD cbSize, flags;
    HANDLE hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
    RECT rcCaret;
} GUITHREADINFO;
_Static_assert(sizeof(GUITHREADINFO) == 72, "GUITHREADINFO");

EXPORT HANDLE GetForegroundWindow(void) { return NULL; }
EXPORT BOOL IsWindow(HANDLE hwnd) { (void)hwnd; return 0; }
EXPORT BOOL IsWindowVisible(HANDLE hwnd) { (void)hwnd; return 0; }
EXPORT BOOL SetForegroundWindow(HANDLE hwnd) { (void)hwnd; return 0; }
EXPORT HANDLE GetFocus(void) { return NULL; }
EXPORT HANDLE GetAncestor(HANDLE hwnd, UINT flags) { (void)hwnd; (void)flags; return NULL; }

EXPORT DWORD GetWindowThreadProcessId(HANDLE hwnd, DWORD *processId) {
    (void)hwnd;
    if (processId) *processId = 0;
    return fail(ERROR_INVALID_WINDOW_HANDLE);
}

/* Thread 0 means the foreground thread; there is none, so every window field is empty. */
EXPORT BOOL GetGUIThreadInfo(DWORD threadId, GUITHREADINFO *info) {
    (void)threadId;
    if (!info || info->cbSize != sizeof(GUITHREADINFO)) return fail(ERROR_INVALID_PARAMETER);
    memset((char *)info + sizeof(DWORD), 0, sizeof(GUITHREADINFO) - sizeof(DWORD));
    return 1;
}

EXPORT BOOL GetWindowRect(HANDLE hwnd, RECT *rect) {
    (void)hwnd;
    if (rect) memset(rect, 0, sizeof(RECT));
    return fail(ERROR_INVALID_WINDOW_HANDLE);
}

EXPORT int GetClassNameW(HANDLE hwnd, WCHAR *name, int capacity) {
    (void)hwnd;
    if (name && capacity > 0) name[0] = 0;
    return fail(ERROR_INVALID_WINDOW_HANDLE);
}

EXPORT int GetWindowTextW(HANDLE hwnd, WCHAR *text, int capacity) { return GetClassNameW(hwnd, text, capacity); }
EXPORT int GetWindowTextLengthW(HANDLE hwnd) { (void)hwnd; return fail(ERROR_INVALID_WINDOW_HANDLE); }

/* Window styles: no window is found, so nothing is read or changed. */
static intptr_t no_window_long(void) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
EXPORT int32_t GetWindowLongW(HANDLE h, int index) { (void)h; (void)index; return (int32_t)no_window_long(); }
EXPORT int32_t GetWindowLongA(HANDLE h, int index) { (void)h; (void)index; return (int32_t)no_window_long(); }
EXPORT intptr_t GetWindowLongPtrW(HANDLE h, int index) { (void)h; (void)index; return no_window_long(); }
EXPORT intptr_t GetWindowLongPtrA(HANDLE h, int index) { (void)h; (void)index; return no_window_long(); }
EXPORT int32_t SetWindowLongW(HANDLE h, int index, int32_t v) { (void)h; (void)index; (void)v; return (int32_t)no_window_long(); }
EXPORT int32_t SetWindowLongA(HANDLE h, int index, int32_t v) { (void)h; (void)index; (void)v; return (int32_t)no_window_long(); }
EXPORT intptr_t SetWindowLongPtrW(HANDLE h, int index, intptr_t v) { (void)h; (void)index; (void)v; return no_window_long(); }
EXPORT intptr_t SetWindowLongPtrA(HANDLE h, int index, intptr_t v) { (void)h; (void)index; (void)v; return no_window_long(); }

/* Moving and showing windows is left to Mono's own window system; these report success. */
EXPORT BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, UINT flags) {
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}
EXPORT BOOL ShowWindow(HANDLE hwnd, int command) { (void)hwnd; (void)command; return 0; }
EXPORT BOOL ReleaseCapture(void) { return 1; }
/* Icons come from Mono's Bitmap.GetHicon and belong to libgdiplus, which is left to keep them. */
EXPORT BOOL DestroyIcon(HANDLE icon) { return icon ? 1 : fail(1402); /* ERROR_INVALID_CURSOR_HANDLE */ }

/* Messages reach no window here: sends answer 0 and posts fail. */
EXPORT LRESULT SendMessageW(HANDLE h, UINT m, uintptr_t w, intptr_t l) { (void)h; (void)m; (void)w; (void)l; return 0; }
EXPORT LRESULT SendMessageA(HANDLE h, UINT m, uintptr_t w, intptr_t l) { (void)h; (void)m; (void)w; (void)l; return 0; }
EXPORT BOOL PostMessageW(HANDLE h, UINT m, uintptr_t w, intptr_t l) { (void)h; (void)m; (void)w; (void)l; return fail(ERROR_INVALID_WINDOW_HANDLE); }
EXPORT BOOL PostMessageA(HANDLE h, UINT m, uintptr_t w, intptr_t l) { return PostMessageW(h, m, w, l); }

EXPORT LRESULT SendMessageTimeoutW(HANDLE h, UINT m, uintptr_t w, intptr_t l, UINT flags, UINT timeout, uintptr_t *result) {
    (void)h; (void)m; (void)w; (void)l; (void)flags; (void)timeout;
    if (result) *result = 0;
    return fail(ERROR_INVALID_WINDOW_HANDLE);
}

/* ---- user32: keyboard ---- */

typedef struct {
    DWORD type;
    union {
        struct { int32_t dx, dy; DWORD mouseData, dwFlags, time; uintptr_t dwExtraInfo; } mi;
        struct { uint16_t wVk, wScan; DWORD dwFlags, time; uintptr_t dwExtraInfo; } ki;
        struct { DWORD uMsg; uint16_t wParamL, wParamH; } hi;
    } u;
} INPUT;
_Static_assert(sizeof(INPUT) == 40, "INPUT");

EXPORT int16_t GetAsyncKeyState(int key) { (void)key; return 0; }
EXPORT int16_t GetKeyState(int key) { (void)key; return 0; }

/* Reports every event it was handed as inserted, after the size check Windows makes. */
EXPORT UINT SendInput(UINT count, INPUT *inputs, int size) {
    if (!inputs || size != (int)sizeof(INPUT)) return fail(ERROR_INVALID_PARAMETER);
    return count;
}

/* The hook is set but never called: there are no key events to report. */
EXPORT HANDLE SetWindowsHookExW(int id, void *proc, HANDLE module, DWORD threadId) {
    (void)id; (void)module; (void)threadId;
    if (!proc) return (HANDLE)(intptr_t)fail(ERROR_INVALID_PARAMETER);
    return new_handle();
}
EXPORT HANDLE SetWindowsHookExA(int id, void *proc, HANDLE module, DWORD threadId) { return SetWindowsHookExW(id, proc, module, threadId); }
EXPORT BOOL UnhookWindowsHookEx(HANDLE hook) { return hook ? 1 : fail(ERROR_INVALID_PARAMETER); }
EXPORT LRESULT CallNextHookEx(HANDLE hook, int code, uintptr_t w, intptr_t l) { (void)hook; (void)code; (void)w; (void)l; return 0; }

EXPORT BOOL RegisterHotKey(HANDLE hwnd, int id, UINT modifiers, UINT key) { (void)hwnd; (void)id; (void)modifiers; (void)key; return 1; }
EXPORT BOOL UnregisterHotKey(HANDLE hwnd, int id) { (void)hwnd; (void)id; return 1; }

/* ---- dwmapi ---- */

EXPORT HRESULT DwmSetWindowAttribute(HANDLE hwnd, DWORD attribute, const void *value, DWORD size) {
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return 0;
}

/* ---- kernel32 ---- */

EXPORT DWORD GetCurrentProcessId(void) { return (DWORD)getpid(); }
EXPORT DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }
EXPORT DWORD GetLastError(void) { return (DWORD)errno; }
EXPORT void SetLastError(DWORD error) { errno = (int)error; }
EXPORT HANDLE GetModuleHandleW(const WCHAR *name) { (void)name; return (HANDLE)(intptr_t)0x400000; }
EXPORT HANDLE GetModuleHandleA(const char *name) { (void)name; return (HANDLE)(intptr_t)0x400000; }

/* Every root is a fixed disk. */
EXPORT UINT GetDriveTypeW(const WCHAR *root) { (void)root; return DRIVE_FIXED; }

/* An unpackaged program: no package identity, nothing written. */
EXPORT int32_t GetCurrentPackageFullName(UINT *length, WCHAR *name) {
    (void)name;
    if (length) *length = 0;
    return APPMODEL_ERROR_NO_PACKAGE;
}

/* Job objects are created and accepted, but hold no processes: children are not ended with
 * the program here. */
EXPORT HANDLE CreateJobObjectW(void *security, const WCHAR *name) { (void)security; (void)name; return new_handle(); }
EXPORT HANDLE CreateJobObjectA(void *security, const char *name) { (void)security; (void)name; return new_handle(); }
EXPORT BOOL SetInformationJobObject(HANDLE job, int infoClass, void *info, DWORD length) {
    (void)infoClass;
    return job && info && length ? 1 : fail(ERROR_INVALID_PARAMETER);
}
EXPORT BOOL AssignProcessToJobObject(HANDLE job, HANDLE process) { return job && process ? 1 : fail(ERROR_INVALID_PARAMETER); }
EXPORT BOOL TerminateJobObject(HANDLE job, UINT exitCode) { (void)exitCode; return job ? 1 : fail(ERROR_INVALID_PARAMETER); }
EXPORT BOOL IsProcessInJob(HANDLE process, HANDLE job, BOOL *result) {
    (void)process; (void)job;
    if (result) *result = 0;
    return 1;
}
EXPORT BOOL CloseHandle(HANDLE handle) { return handle ? 1 : fail(ERROR_INVALID_PARAMETER); }

/* ---- winmm: input devices from DRARANEX_STUB_MICROPHONES, none of which opens ---- */

typedef struct {
    uint16_t wMid, wPid;
    UINT vDriverVersion;
    WCHAR szPname[32];
    DWORD dwFormats;
    uint16_t wChannels, wReserved1;
} WAVEINCAPSW;
_Static_assert(sizeof(WAVEINCAPSW) == 80, "WAVEINCAPSW");

/* Finds the index-th ';'-separated name; returns its length and start. */
static const char *device_name(UINT index, size_t *length) {
    const char *list = getenv("DRARANEX_STUB_MICROPHONES");
    UINT i = 0;
    if (!list || !*list) return NULL;
    for (const char *start = list;; i++) {
        const char *end = strchr(start, ';');
        size_t n = end ? (size_t)(end - start) : strlen(start);
        if (i == index) { *length = n; return start; }
        if (!end) return NULL;
        start = end + 1;
    }
}

EXPORT UINT waveInGetNumDevs(void) {
    size_t n;
    UINT count = 0;
    while (device_name(count, &n)) count++;
    return count;
}

/* Names are taken as UTF-8 and written as UTF-16, cut at 31 units like Windows. */
EXPORT UINT waveInGetDevCapsW(uintptr_t device, WAVEINCAPSW *caps, UINT size) {
    WAVEINCAPSW out = {0};
    size_t n, o = 0;
    const unsigned char *s;
    if (!caps) return MMSYSERR_INVALPARAM;
    if (device > UINT32_MAX || !(s = (const unsigned char *)device_name((UINT)device, &n))) return MMSYSERR_BADDEVICEID;
    for (size_t i = 0; i < n && o < 31;) {
        uint32_t c = s[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        for (i++; extra-- > 0 && i < n; i++) c = (c << 6) | (s[i] & 0x3F);
        if (c >= 0x10000) {
            if (o + 2 > 31) break;
            c -= 0x10000;
            out.szPname[o++] = (WCHAR)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        out.szPname[o++] = (WCHAR)c;
    }
    out.dwFormats = 0x00000002 | 0x00000020 | 0x00000200; /* 11/22/44.1 kHz mono 16-bit */
    out.wChannels = 1;
    memcpy(caps, &out, size < sizeof out ? size : sizeof out);
    return 0;
}

EXPORT UINT waveInOpen(HANDLE *waveIn, UINT device, const void *format, uintptr_t callback, uintptr_t instance, DWORD flags) {
    size_t n;
    (void)callback; (void)instance; (void)flags;
    if (waveIn) *waveIn = NULL;
    if (!format) return MMSYSERR_INVALPARAM;
    if (device == 0xFFFFFFFFu ? waveInGetNumDevs() == 0 : !device_name(device, &n)) return MMSYSERR_BADDEVICEID;
    return MMSYSERR_NODRIVER;
}

/* No handle is ever opened, so every handle passed in is invalid. */
EXPORT UINT waveInGetID(HANDLE h, UINT *device) { (void)h; (void)device; return MMSYSERR_INVALHANDLE; }
EXPORT UINT waveInPrepareHeader(HANDLE h, void *header, UINT size) { (void)h; (void)header; (void)size; return MMSYSERR_INVALHANDLE; }
EXPORT UINT waveInUnprepareHeader(HANDLE h, void *header, UINT size) { (void)h; (void)header; (void)size; return MMSYSERR_INVALHANDLE; }
EXPORT UINT waveInAddBuffer(HANDLE h, void *header, UINT size) { (void)h; (void)header; (void)size; return MMSYSERR_INVALHANDLE; }
EXPORT UINT waveInStart(HANDLE h) { (void)h; return MMSYSERR_INVALHANDLE; }
EXPORT UINT waveInStop(HANDLE h) { (void)h; return MMSYSERR_INVALHANDLE; }
EXPORT UINT waveInReset(HANDLE h) { (void)h; return MMSYSERR_INVALHANDLE; }
EXPORT UINT waveInClose(HANDLE h) { (void)h; return MMSYSERR_INVALHANDLE; }

/* ---- wintrust: nothing is signed ---- */

typedef struct {
    DWORD cbStruct;
    void *pPolicyCallbackData, *pSIPClientData;
    DWORD dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    void *pFile;
    DWORD dwStateAction;
    HANDLE hWVTStateData;
    WCHAR *pwszURLReference;
    DWORD dwProvFlags, dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;
_Static_assert(sizeof(WINTRUST_DATA) == 88, "WINTRUST_DATA");

EXPORT int32_t WinVerifyTrust(HANDLE hwnd, const void *action, WINTRUST_DATA *data) {
    (void)hwnd;
    if (!action || !data || data->cbStruct < 56) return (int32_t)0x80070057; /* E_INVALIDARG */
    data->hWVTStateData = NULL;
    return data->dwStateAction == 2 ? 0 : TRUST_E_NOSIGNATURE; /* 2 = WTD_STATEACTION_CLOSE */
}
EXPORT void *WTHelperProvDataFromStateData(HANDLE state) { (void)state; return NULL; }
EXPORT void *WTHelperGetProvSignerFromChain(void *provider, DWORD signer, BOOL counterSigner, DWORD counterSignerIndex) {
    (void)provider; (void)signer; (void)counterSigner; (void)counterSignerIndex;
    return NULL;
}

/* ---- mfplat, mfreadwrite, ole32: Media Foundation is not available ---- */

EXPORT HRESULT MFStartup(DWORD version, DWORD flags) { (void)version; (void)flags; return E_NOTIMPL; }
EXPORT HRESULT MFShutdown(void) { return 0; }
EXPORT HRESULT MFCreateMediaType(void **type) { if (type) *type = NULL; return E_NOTIMPL; }
EXPORT HRESULT MFCreateSourceReaderFromURL(const WCHAR *url, void *attributes, void **reader) {
    (void)url; (void)attributes;
    if (reader) *reader = NULL;
    return E_NOTIMPL;
}

/* Nothing here hands out a PROPVARIANT that owns memory; clearing sets VT_EMPTY and zeroes the
 * 16 bytes every layout of it holds. */
EXPORT HRESULT PropVariantClear(void *value) {
    if (value) memset(value, 0, 16);
    return 0;
}
