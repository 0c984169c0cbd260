/* Stand-in for the native window plugin that DragWindow imports. With no OS window under the
   stand-in engine, it says on the screen that a window drag started. */
#include <stdio.h>

void StartWindowDrag(void)
{
    printf("Window drag started\n");
    fflush(stdout);
}
