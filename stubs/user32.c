/* Stand-in for Windows' user32, which is not here: just the two functions the launcher calls
   to drag its window. Moving the window is the window system's work; these only let the
   launcher's code run under Mono. Built into libuser32.so beside the launcher by start.sh. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t hWnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
