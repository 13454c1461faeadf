/* Stand-in for wtsapi32.dll, built as libwtsapi32.so beside the exe. The session is always
   active: WTSConnectState (info class 8) answers WTSActive (0) in a 4-byte buffer. */
#include <stdlib.h>

#define WTSConnectState 8
#define WTSActive 0

int WTSQuerySessionInformationW(void *server, int session, int info, void **buffer, int *length) {
    (void)server;
    (void)session;
    if (info != WTSConnectState || !(*buffer = malloc(sizeof(int)))) return 0;
    *(int *)*buffer = WTSActive;
    *length = sizeof(int);
    return 1;
}

void WTSFreeMemory(void *buffer) {
    free(buffer);
}
