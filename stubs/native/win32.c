/* Stand-in for the kernel32/user32 entry points that Liberty Hand imports (Win32 does not exist
 * under Mono on Linux). Not Windows: no hook and no foreground window (the mod then falls back to
 * GET_MOUSE_WHEEL); LoadLibraryExW/GetProcAddress open a library file with dlopen/dlsym;
 * GetTickCount64 is a monotonic clock. LibertyHand.net.dll.config maps kernel32.dll and
 * user32.dll to this library. Built with: gcc -shared -fPIC win32.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
/* Same layout as MouseWheelInput.Message (x64): window, id, wParam, lParam, time, x, y, private. */
typedef struct { void *window; uint32_t id; void *wparam, *lparam; uint32_t time; int x, y; uint32_t priv; } MSG;

/* kernel32 */
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
static void *module_handle(void) { return dlopen(NULL, RTLD_NOW); }
void *GetModuleHandle(const char *name) { return name == NULL ? module_handle() : NULL; }
void *GetModuleHandleA(const char *name) { return GetModuleHandle(name); }
void *GetModuleHandleW(const uint16_t *name) { return name == NULL ? module_handle() : NULL; }

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint64_t)now.tv_sec * 1000u + (uint64_t)(now.tv_nsec / 1000000);
}

/* UTF-16 path -> UTF-8, then dlopen with RTLD_GLOBAL so the libraries can find each other. */
void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    char utf8[4096];
    size_t n = 0;
    (void)file; (void)flags;
    if (path == NULL) return NULL;
    for (; *path && n + 4 < sizeof utf8; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (path[1] - 0xDC00); path++; }
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | (c >> 6)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { utf8[n++] = (char)(0xE0 | (c >> 12)); utf8[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[n++] = (char)(0xF0 | (c >> 18)); utf8[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); utf8[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[n] = 0;
    return dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
}

void *GetProcAddress(void *module, const char *name) { return module && name ? dlsym(module, name) : NULL; }

/* user32: no hook, no window, no message queue. */
void *SetWindowsHookEx(int id, void *callback, void *module, uint32_t thread) { (void)id; (void)callback; (void)module; (void)thread; return NULL; }
int UnhookWindowsHookEx(void *hook) { return hook != NULL; }
void *CallNextHookEx(void *hook, int code, void *message, void *data) { (void)hook; (void)code; (void)message; (void)data; return NULL; }
int GetMessage(MSG *message, void *window, uint32_t min, uint32_t max) { (void)window; (void)min; (void)max; if (message) memset(message, 0, sizeof *message); return 0; }
int PeekMessage(MSG *message, void *window, uint32_t min, uint32_t max, uint32_t remove) { (void)window; (void)min; (void)max; (void)remove; if (message) memset(message, 0, sizeof *message); return 0; }
int TranslateMessage(const MSG *message) { (void)message; return 0; }
void *DispatchMessage(const MSG *message) { (void)message; return NULL; }
int PostThreadMessage(uint32_t thread, uint32_t message, void *wparam, void *lparam) { (void)thread; (void)message; (void)wparam; (void)lparam; return 0; }
void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *window, uint32_t *process) { (void)window; if (process) *process = 0; return 0; }
int GetClientRect(void *window, RECT *rect) { (void)window; if (rect) memset(rect, 0, sizeof *rect); return 0; }
int ClientToScreen(void *window, POINT *point) { (void)window; (void)point; return 0; }
int SetCursorPos(int x, int y) { (void)x; (void)y; return 0; }
