/*
 * Stand-in for the product's local IPC library MeldaRix.Client.Windows.Ipc.dll, which carries
 * the file explorer's context-menu requests to the client (WindowsIpc in the client's
 * src/Interop/WindowsIPC.cs). Built as libMeldaRix.Client.Windows.Ipc.so, the name Mono probes
 * for "MeldaRix.Client.Windows.Ipc.dll".
 *
 * An endpoint is a Unix-domain stream socket file "MeldaRix.Ipc.<name>[.<uid>]" in the folder
 * $MELDARIX_IPC_DIR, else $XDG_RUNTIME_DIR, else /tmp. Bind adds the user id (here a session is
 * a Unix user) when its decoration byte is non-zero, as the client binds; Connect tries the
 * caller's user's name first, then the plain one. The SDDL is not read: the socket file is the
 * owner's alone (0600), as the client's DACL grants the current user and the system.
 * A message is its length (4 bytes, host order) and its bytes; WinIpcReceive hands back a
 * malloc'd copy that WinIpcReleaseMemory frees.
 * Handles are numbers given out once each (not the sockets' descriptors, which the system reuses):
 * WinIpcDestroy shuts the socket down at once, which wakes a thread blocked in Accept or Receive
 * on it (cancelled), and closes it when no call uses it any more.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

typedef uint32_t SfResult;
#define SF_OK 0u
#define SF_NO_MEMORY 0xA0000001u
#define SF_NULL_POINTER 0xA0000002u
#define SF_BAD_ARGUMENT 0xA0000003u
#define SF_IPC_CANCELLED 0xA0000004u
#define SF_IPC_NOT_FOUND 0xA0000005u
#define SF_IPC_NAME_TOO_LONG 0xA0000006u
#define SF_IPC_ENDED 0xA0000007u
/* Other failures: errno added to the base of Windows errors, in place of a Windows error. */
#define SF_SYSTEM(e) (0xA1000000u + (uint32_t)(e))

#define MAX_HANDLES 256

typedef struct {
    int id;       /* 0: free */
    int fd;
    int users;    /* calls running on the socket */
    int closing;  /* destroyed: shut down, closed when users is 0 */
    char path[sizeof(((struct sockaddr_un *)0)->sun_path)]; /* bound socket file, removed on close */
} slot_t;

static slot_t slots[MAX_HANDLES];
static int next_id = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static slot_t *find(int id)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (id > 0 && slots[i].id == id)
            return &slots[i];
    return NULL;
}

static void close_slot(slot_t *s)
{
    close(s->fd);
    if (s->path[0])
        unlink(s->path);
    memset(s, 0, sizeof *s);
}

/* The socket of a live handle, held until release(); -1 if the handle is unknown or destroyed. */
static int acquire(int id)
{
    pthread_mutex_lock(&lock);
    slot_t *s = find(id);
    int fd = s && !s->closing ? s->fd : -1;
    if (fd >= 0)
        s->users++;
    pthread_mutex_unlock(&lock);
    return fd;
}

/* Ends a call on the handle; says whether the handle was destroyed meanwhile. */
static int release(int id)
{
    pthread_mutex_lock(&lock);
    slot_t *s = find(id);
    int cancelled = !s || s->closing;
    if (s && --s->users == 0 && s->closing)
        close_slot(s);
    pthread_mutex_unlock(&lock);
    return cancelled;
}

static int add_handle(int fd)
{
    pthread_mutex_lock(&lock);
    int id = 0;
    for (int i = 0; i < MAX_HANDLES && !id; i++) {
        if (!slots[i].id) {
            id = next_id++;
            if (next_id <= 0)
                next_id = 1;
            slots[i].id = id;
            slots[i].fd = fd;
        }
    }
    pthread_mutex_unlock(&lock);
    return id;
}

static SfResult address(const char *name, int with_uid, struct sockaddr_un *addr)
{
    const char *dir = getenv("MELDARIX_IPC_DIR");
    if (!dir || !*dir)
        dir = getenv("XDG_RUNTIME_DIR");
    if (!dir || !*dir)
        dir = "/tmp";
    memset(addr, 0, sizeof *addr);
    addr->sun_family = AF_UNIX;
    int n = with_uid
        ? snprintf(addr->sun_path, sizeof addr->sun_path, "%s/MeldaRix.Ipc.%s.%u", dir, name, (unsigned)getuid())
        : snprintf(addr->sun_path, sizeof addr->sun_path, "%s/MeldaRix.Ipc.%s", dir, name);
    return n < 0 || (size_t)n >= sizeof addr->sun_path ? SF_IPC_NAME_TOO_LONG : SF_OK;
}

SfResult WinIpcInitialize(void)
{
    return SF_OK;
}

SfResult WinIpcUninitialize(void)
{
    return SF_OK;
}

SfResult WinIpcCreate(int *handle)
{
    if (!handle)
        return SF_NULL_POINTER;
    int fd = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0)
        return SF_SYSTEM(errno);
    *handle = add_handle(fd);
    if (!*handle) {
        close(fd);
        return SF_NO_MEMORY;
    }
    return SF_OK;
}

SfResult WinIpcBind(int handle, const char *ipc_name, unsigned char ipc_name_decoration, const char *sd_sddl)
{
    (void)sd_sddl;
    if (!ipc_name)
        return SF_NULL_POINTER;
    struct sockaddr_un addr;
    SfResult res = address(ipc_name, ipc_name_decoration != 0, &addr);
    if (res != SF_OK)
        return res;
    int fd = acquire(handle);
    if (fd < 0)
        return SF_IPC_NOT_FOUND;
    /* A socket file nobody answers on is left from an ended process: take its place. One that
       answers is a live endpoint (which sees the probe as a connection that ends at once): refused. */
    int probe = socket(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (probe >= 0) {
        if (connect(probe, (struct sockaddr *)&addr, sizeof addr) == 0)
            res = SF_SYSTEM(EADDRINUSE);
        else if (errno == ECONNREFUSED)
            unlink(addr.sun_path);
        close(probe);
    }
    if (res == SF_OK && bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0)
        res = SF_SYSTEM(errno);
    if (res == SF_OK) {
        chmod(addr.sun_path, 0600);
        pthread_mutex_lock(&lock);
        slot_t *s = find(handle);
        if (s)
            strcpy(s->path, addr.sun_path);
        pthread_mutex_unlock(&lock);
    }
    release(handle);
    return res;
}

SfResult WinIpcListen(int handle)
{
    int fd = acquire(handle);
    if (fd < 0)
        return SF_IPC_NOT_FOUND;
    SfResult res = listen(fd, SOMAXCONN) == 0 ? SF_OK : SF_SYSTEM(errno);
    release(handle);
    return res;
}

SfResult WinIpcAccept(int server_handle, int *client_handle)
{
    if (!client_handle)
        return SF_NULL_POINTER;
    *client_handle = 0;
    int fd = acquire(server_handle);
    if (fd < 0)
        return SF_IPC_NOT_FOUND;
    int client;
    do
        client = accept4(fd, NULL, NULL, SOCK_CLOEXEC);
    while (client < 0 && errno == EINTR);
    int error = errno;
    if (release(server_handle)) {
        if (client >= 0)
            close(client);
        return SF_IPC_CANCELLED;
    }
    if (client < 0)
        return SF_SYSTEM(error);
    *client_handle = add_handle(client);
    if (!*client_handle) {
        close(client);
        return SF_NO_MEMORY;
    }
    return SF_OK;
}

SfResult WinIpcConnect(int handle, const char *ipc_name)
{
    if (!ipc_name)
        return SF_NULL_POINTER;
    int fd = acquire(handle);
    if (fd < 0)
        return SF_IPC_NOT_FOUND;
    struct sockaddr_un addr;
    SfResult res = SF_IPC_NOT_FOUND;
    for (int with_uid = 1; with_uid >= 0 && res != SF_OK; with_uid--) {
        SfResult named = address(ipc_name, with_uid, &addr);
        if (named != SF_OK)
            res = named;
        else if (connect(fd, (struct sockaddr *)&addr, sizeof addr) == 0)
            res = SF_OK;
    }
    release(handle);
    return res;
}

/* Moves all of the bytes, or says why not. */
static SfResult move_all(int fd, char *bytes, size_t length, int sending)
{
    while (length > 0) {
        ssize_t n = sending ? send(fd, bytes, length, MSG_NOSIGNAL) : recv(fd, bytes, length, 0);
        if (n < 0 && errno == EINTR)
            continue;
        if (n < 0)
            return errno == EPIPE || errno == ECONNRESET ? SF_IPC_ENDED : SF_SYSTEM(errno);
        if (n == 0)
            return SF_IPC_ENDED;
        bytes += n;
        length -= (size_t)n;
    }
    return SF_OK;
}

SfResult WinIpcSend(int handle, const char *buffer, int length)
{
    if (!buffer && length > 0)
        return SF_NULL_POINTER;
    if (length < 0)
        return SF_BAD_ARGUMENT;
    int fd = acquire(handle);
    if (fd < 0)
        return SF_IPC_NOT_FOUND;
    uint32_t header = (uint32_t)length;
    SfResult res = move_all(fd, (char *)&header, sizeof header, 1);
    if (res == SF_OK)
        res = move_all(fd, (char *)buffer, (size_t)length, 1);
    return release(handle) ? SF_IPC_CANCELLED : res;
}

SfResult WinIpcReceive(int handle, char **buffer, int *length)
{
    if (!buffer || !length)
        return SF_NULL_POINTER;
    *buffer = NULL;
    *length = 0;
    int fd = acquire(handle);
    if (fd < 0)
        return SF_IPC_NOT_FOUND;
    uint32_t header = 0;
    char *bytes = NULL;
    SfResult res = move_all(fd, (char *)&header, sizeof header, 0);
    if (res == SF_OK && header > INT32_MAX)
        res = SF_BAD_ARGUMENT;
    if (res == SF_OK && !(bytes = malloc(header ? header : 1)))
        res = SF_NO_MEMORY;
    if (res == SF_OK)
        res = move_all(fd, bytes, header, 0);
    if (release(handle))
        res = SF_IPC_CANCELLED;
    if (res != SF_OK) {
        free(bytes);
        return res;
    }
    *buffer = bytes;
    *length = (int)header;
    return SF_OK;
}

SfResult WinIpcReleaseMemory(void *buffer)
{
    free(buffer);
    return SF_OK;
}

SfResult WinIpcDestroy(int handle)
{
    pthread_mutex_lock(&lock);
    slot_t *s = find(handle);
    SfResult res = s && !s->closing ? SF_OK : SF_IPC_NOT_FOUND;
    if (res == SF_OK) {
        s->closing = 1;
        shutdown(s->fd, SHUT_RDWR);
        if (s->users == 0)
            close_slot(s);
    }
    pthread_mutex_unlock(&lock);
    return res;
}

/* The identity of the connection's peer: its user id (a session here is a Unix user); -1 if unknown. */
intptr_t WinIpcGetIdentityToken(int handle)
{
    int fd = acquire(handle);
    if (fd < 0)
        return -1;
    struct ucred peer;
    socklen_t size = sizeof peer;
    intptr_t token = getsockopt(fd, SOL_SOCKET, SO_PEERCRED, &peer, &size) == 0 ? (intptr_t)peer.uid : -1;
    release(handle);
    return token;
}
