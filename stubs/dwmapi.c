/* Stand-in for the Windows DWM (dwmapi.dll), which Linux lacks: built as libdwmapi.so beside
   IxteTor.exe, it writes each attribute and the value it was given to stderr and reports success. */
#include <stdio.h>

int DwmSetWindowAttribute(void *hwnd, int attribute, const int *value, int size)
{
    fprintf(stderr, "DwmSetWindowAttribute %d 0x%08X\n", attribute, (unsigned)*value);
    return 0;
}
