/* Stand-in for Windows CE's core library (coredll.dll) under Mono on X11: the three calls the
   program makes. The performance counter reads the monotonic clock in nanoseconds, and
   keybd_event sends the key to the X display through the XTest extension. */
#include <time.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

#define VK_TAB 0x09
#define VK_SHIFT 0x10
#define KEYEVENTF_KEYUP 0x0002

int QueryPerformanceFrequency(long long *value)
{
    *value = 1000000000LL;
    return 1;
}

int QueryPerformanceCounter(long long *value)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *value = (long long)now.tv_sec * 1000000000LL + now.tv_nsec;
    return 1;
}

void keybd_event(unsigned char bVk, unsigned char bScan, int dwFlags, int dwExtraInfo)
{
    static Display *display;
    KeySym keysym = bVk == VK_TAB ? XK_Tab : bVk == VK_SHIFT ? XK_Shift_L : NoSymbol;
    if (keysym == NoSymbol || (display == NULL && (display = XOpenDisplay(NULL)) == NULL))
        return;
    XTestFakeKeyEvent(display, XKeysymToKeycode(display, keysym), !(dwFlags & KEYEVENTF_KEYUP), CurrentTime);
    XFlush(display);
}
