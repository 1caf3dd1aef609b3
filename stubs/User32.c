/* Stand-in for Windows' User32.dll under Mono: GetAsyncKeyState, the one call the launcher makes,
   answered from the X server's real keyboard state (libX11 XQueryKeymap).
   Built as libUser32.so beside the launcher exe: gcc -shared -fPIC -o libUser32.so User32.c -lX11 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

#define VK_SHIFT 0x10

static int is_down(Display *display, const char keys[32], KeySym sym)
{
    KeyCode code = XKeysymToKeycode(display, sym);
    return code && (keys[code / 8] & (1 << (code % 8)));
}

short GetAsyncKeyState(int key)
{
    Display *display = XOpenDisplay(NULL);
    char keys[32];
    int down = 0;

    if (!display)
        return 0;
    XQueryKeymap(display, keys);
    if (key == VK_SHIFT)
        down = is_down(display, keys, XK_Shift_L) || is_down(display, keys, XK_Shift_R);
    XCloseDisplay(display);
    return down ? (short)0x8000 : 0;
}
