/* Stand-in for advapi32.dll's DuplicateTokenEx and CreateProcessAsUser (built as libadvapi32.so).
   A token is a Unix user id plus TOKEN_BASE (see wtsapi32.c). The command line's program is run as a shell
   script by /bin/sh, as that user, detached from the caller. */
#include <errno.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define TOKEN_BASE 0x10000L
#define ERROR_INVALID_HANDLE 6

typedef struct
{
    void *hProcess;
    void *hThread;
    int dwProcessId;
    int dwThreadId;
} PROCESS_INFORMATION;

int DuplicateTokenEx(void *token, unsigned int access, void *attributes, int level, int type, void **newToken)
{
    if ((long)token < TOKEN_BASE)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    *newToken = token;
    return 1;
}

int CreateProcessAsUser(void *token, const char *application, const char *commandLine, void *processAttributes,
    void *threadAttributes, int inheritHandles, unsigned int flags, void *environment, const char *directory,
    void *startupInfo, PROCESS_INFORMATION *processInformation)
{
    uid_t uid = (uid_t)((long)token - TOKEN_BASE);
    struct passwd *user = getpwuid(uid);
    int pids[2];
    if ((long)token < TOKEN_BASE || user == 0 || pipe(pids) != 0)
    {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }

    char *script = malloc(strlen(commandLine) + 4);
    sprintf(script, "sh %s", commandLine);
    pid_t child = fork();
    if (child == 0)
    {
        pid_t grandchild = fork();
        if (grandchild == 0)
        {
            close(pids[0]);
            close(pids[1]);
            setsid();
            if (getuid() != uid && (setgid(user->pw_gid) != 0 || setuid(uid) != 0))
                _exit(126);
            if (directory != 0 && chdir(directory) != 0)
                _exit(126);
            execl("/bin/sh", "sh", "-c", script, (char *)0);
            _exit(127);
        }
        write(pids[1], &grandchild, sizeof(grandchild));
        _exit(0);
    }

    free(script);
    close(pids[1]);
    pid_t pid = -1;
    read(pids[0], &pid, sizeof(pid));
    close(pids[0]);
    waitpid(child, 0, 0);
    if (pid <= 0)
    {
        errno = ECHILD;
        return 0;
    }
    processInformation->hProcess = (void *)(long)pid;
    processInformation->hThread = (void *)(long)pid;
    processInformation->dwProcessId = pid;
    processInformation->dwThreadId = pid;
    return 1;
}
