/* Stand-in for the Windows API libraries user32.dll and kernel32.dll, for the add-ins' calls into them on machines other
   than Windows (built by stubs/Win32/Win32.targets as libuser32.dll.so and libkernel32.dll.so). There is no window
   system here: hooks are kept but never called, since no window gets mouse messages. Only the functions that the jobs
   reach. */
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

static intptr_t last_hook;

/* kernel32: the calling thread's id. */
uint32_t GetCurrentThreadId(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* user32: a hook handle for the procedure; no messages ever reach it. */
void *SetWindowsHookEx(int id_hook, void *hook_proc, void *module, uint32_t thread_id)
{
    (void)id_hook;
    (void)module;
    (void)thread_id;
    return hook_proc ? (void *)__atomic_add_fetch(&last_hook, 1, __ATOMIC_SEQ_CST) : 0;
}

int UnhookWindowsHookEx(void *hook)
{
    return hook != 0;
}

intptr_t CallNextHookEx(void *hook, int code, intptr_t w_param, intptr_t l_param)
{
    (void)hook;
    (void)code;
    (void)w_param;
    (void)l_param;
    return 0;
}

/* user32: no window is active. */
void *GetActiveWindow(void)
{
    return 0;
}

/* user32: the thread's DPI awareness; there is none to hand back. */
void *SetThreadDpiAwarenessContext(void *dpi_context)
{
    (void)dpi_context;
    return 0;
}

typedef struct { int32_t x; int32_t y; } win32_point;

/* user32: no window lies under any point. */
void *WindowFromPoint(win32_point point)
{
    (void)point;
    return 0;
}

/* user32: windows have no text or class here (UTF-16 buffers, as the callers pass them). */
int32_t GetWindowTextLength(void *window)
{
    (void)window;
    return 0;
}

int32_t GetWindowText(void *window, uint16_t *text, int32_t max_count)
{
    (void)window;
    if (text && max_count > 0)
    {
        text[0] = 0;
    }

    return 0;
}

int32_t GetClassName(void *window, uint16_t *class_name, int32_t max_count)
{
    return GetWindowText(window, class_name, max_count);
}

void *GetParent(void *window)
{
    (void)window;
    return 0;
}
