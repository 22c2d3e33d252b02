/* Stand-in for Windows' dwmapi.dll (the desktop window manager), which Mono has not got.
   Only DwmGetWindowAttribute, which KyForm's screenshot mode calls: it answers that the
   attribute is not available, so KyForm falls back to the window's Bounds. */
#include <stdint.h>

int32_t DwmGetWindowAttribute(void *hwnd, int32_t attr, void *value, int32_t size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return (int32_t)0x80004001; /* E_NOTIMPL */
}
