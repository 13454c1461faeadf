/* Stand-in for the tray program and the desktop shell: a native program that stays running until
   it is ended. Native, so that its process shows its own path and name, not mono's. The build puts
   it beside the exe under the tray program's file name and as explorer. */
#include <unistd.h>

int main(void) {
    for (;;) pause();
}
