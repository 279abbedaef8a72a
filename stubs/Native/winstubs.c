/*
 * Stand-in for the Windows DLL entry points GalriTro P/Invokes (user32.dll, dwmapi.dll, uxtheme.dll),
 * which do not exist on Linux. Mono maps those DLL names to this library (<dllmap> in App.config).
 * There is no Windows shell, compositor or window theme here, so every call does nothing and
 * returns its plain "nothing done" result.
 */
#include <stdint.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef intptr_t LRESULT;
#define S_OK 0

/* user32 */
BOOL FlashWindowEx(void *pfwi) { (void)pfwi; return 0; }   /* window was not active before */
LRESULT SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{ (void)hwnd; (void)msg; (void)wparam; (void)lparam; return 0; }
BOOL ReleaseCapture(void) { return 1; }                      /* no capture to release: success */
BOOL PrintWindow(void *hwnd, void *hdc, unsigned flags)        /* nothing printed */
{ (void)hwnd; (void)hdc; (void)flags; return 0; }
BOOL GetWindowRect(void *hwnd, void *rect) { (void)hwnd; (void)rect; return 0; }  /* rect left as given */

/* dwmapi */
HRESULT DwmFlush(void) { return S_OK; }
HRESULT DwmSetWindowAttribute(void *hwnd, unsigned attr, const void *value, unsigned size)
{ (void)hwnd; (void)attr; (void)value; (void)size; return S_OK; }

/* uxtheme */
HRESULT SetWindowTheme(void *hwnd, const void *subAppName, const void *subIdList)
{ (void)hwnd; (void)subAppName; (void)subIdList; return S_OK; }
