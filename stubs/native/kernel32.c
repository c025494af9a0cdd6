/* Stand-in for the few kernel32.dll functions the service calls that Mono lacks (built as libkernel32.so).
   A pipe handle here is the Unix socket of the pipe; a session is the Unix user id of the peer. */
#define _GNU_SOURCE
#include <errno.h>
#include <string.h>
#include <sys/socket.h>

int GetShortPathName(const char *longPath, char *shortPath, int size)
{
    /* Linux paths have no 8.3 form: the short path is the long one. */
    int length = (int)strlen(longPath);
    if (length + 1 > size)
        return length + 1;
    memcpy(shortPath, longPath, length + 1);
    return length;
}

int GetNamedPipeClientSessionId(void *pipe, unsigned int *clientSessionId)
{
    struct ucred cred;
    socklen_t len = sizeof(cred);
    if (getsockopt((int)(long)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0)
        return 0;
    *clientSessionId = cred.uid;
    return 1;
}

int CloseHandle(void *handle)
{
    /* Tokens and process handles of these stand-ins are plain numbers that hold nothing to free. */
    return handle != 0;
}
