/*
 * Stand-in for Windows' window manager, for running the launcher under Mono on Linux.
 * It holds exactly the user32/gdi32 calls of SkinOverlayForm's layered-window rendering.
 * There is no Windows desktop here to draw on: the calls hand back non-zero handles, keep
 * the object selected into a device context, and report success; nothing is drawn.
 * stubs/place.sh builds it and maps user32.dll and gdi32.dll to it.
 */
#include <stdint.h>

static intptr_t next_handle = 0x1000;
static intptr_t selected_object = 0x0F00; /* the default bitmap of a new memory DC */

intptr_t GetDC(intptr_t window) { (void)window; return next_handle++; }

int ReleaseDC(intptr_t window, intptr_t dc) { (void)window; (void)dc; return 1; }

intptr_t CreateCompatibleDC(intptr_t dc) { (void)dc; return next_handle++; }

int DeleteDC(intptr_t dc) { (void)dc; return 1; }

intptr_t SelectObject(intptr_t dc, intptr_t object)
{
    intptr_t previous = selected_object;
    (void)dc;
    selected_object = object;
    return previous;
}

int DeleteObject(intptr_t object) { (void)object; return 1; }

int UpdateLayeredWindow(intptr_t window, intptr_t screen_dc, void *destination, void *size,
                        intptr_t source_dc, void *source, int color_key, void *blend, int flags)
{
    (void)window; (void)screen_dc; (void)destination; (void)size; (void)source_dc;
    (void)source; (void)color_key; (void)blend; (void)flags;
    return 1;
}
