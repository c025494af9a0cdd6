/* Stand-in for the few kernel32.dll functions the service and the client call that Mono lacks (built as libkernel32.so).
   A pipe handle here is the Unix socket of the pipe; a session is the Unix user id of the peer. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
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

/* The same for a UTF-16 path (the client's GetShortPathNameW). */
int GetShortPathNameW(const uint16_t *longPath, uint16_t *shortPath, int size)
{
    int length = 0;
    while (longPath[length] != 0)
        length++;
    if (length + 1 > size)
        return length + 1;
    memcpy(shortPath, longPath, (length + 1) * sizeof(uint16_t));
    return length;
}

/* The console's control handler routines: added ones are kept, in order, until removed. */
typedef int (*HandlerRoutine)(unsigned int ctrlType);
#define MAX_HANDLER_ROUTINES 64
static HandlerRoutine handlerRoutines[MAX_HANDLER_ROUTINES];
static int handlerRoutineCount;
static pthread_mutex_t handlerRoutineLock = PTHREAD_MUTEX_INITIALIZER;

int SetConsoleCtrlHandler(HandlerRoutine routine, int add)
{
    int done = 0;
    pthread_mutex_lock(&handlerRoutineLock);
    if (add)
    {
        if (handlerRoutineCount < MAX_HANDLER_ROUTINES)
        {
            handlerRoutines[handlerRoutineCount++] = routine;
            done = 1;
        }
    }
    else
    {
        for (int i = handlerRoutineCount - 1; i >= 0 && !done; i--)
        {
            if (handlerRoutines[i] == routine)
            {
                memmove(&handlerRoutines[i], &handlerRoutines[i + 1], (handlerRoutineCount - i - 1) * sizeof(HandlerRoutine));
                handlerRoutineCount--;
                done = 1;
            }
        }
    }
    pthread_mutex_unlock(&handlerRoutineLock);
    return done;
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
