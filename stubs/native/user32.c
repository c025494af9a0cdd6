/* Stand-in for the user32.dll function the client calls that Mono lacks (built as libuser32.so): RegisterWindowMessage
   gives each distinct name its own message id, from 0xC000 up, and the same id again for a name it has seen (names
   compare without regard to case, as Windows' do); 0 for an empty name or when the ids up to 0xFFFF are used up. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define FIRST_MESSAGE_ID 0xC000
#define MAX_MESSAGES (0x10000 - FIRST_MESSAGE_ID)

static char *names[MAX_MESSAGES];
static int nameCount;
static pthread_mutex_t namesLock = PTHREAD_MUTEX_INITIALIZER;

unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int id = 0;
    if (name == NULL || *name == 0)
        return 0;
    pthread_mutex_lock(&namesLock);
    for (int i = 0; i < nameCount && id == 0; i++)
    {
        if (strcasecmp(names[i], name) == 0)
            id = FIRST_MESSAGE_ID + i;
    }
    if (id == 0 && nameCount < MAX_MESSAGES && (names[nameCount] = strdup(name)) != NULL)
        id = FIRST_MESSAGE_ID + nameCount++;
    pthread_mutex_unlock(&namesLock);
    return id;
}
