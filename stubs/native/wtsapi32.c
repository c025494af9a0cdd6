/* Stand-in for wtsapi32.dll's WTSQueryUserToken (built as libwtsapi32.so):
   a session is a Unix user id, and its token is that user id plus TOKEN_BASE. */
#include <errno.h>
#include <pwd.h>

#define TOKEN_BASE 0x10000L
#define ERROR_NO_TOKEN 1008

int WTSQueryUserToken(unsigned int sessionId, void **token)
{
    if (getpwuid(sessionId) == 0)
    {
        errno = ERROR_NO_TOKEN;
        return 0;
    }
    *token = (void *)(sessionId + TOKEN_BASE);
    return 1;
}
