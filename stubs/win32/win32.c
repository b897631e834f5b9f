/*
 * Stands in for the Windows session and process calls that Agent.ClientIdResolver makes
 * (wtsapi32, kernel32, advapi32, userenv, iphlpapi). Mono's dllmap in Agent.exe.config points
 * those libraries here. This machine has one interactive session (1, "Console", active), which
 * holds every process; the TCP owner table comes from /proc/net/tcp (and IPv4-mapped rows of
 * /proc/net/tcp6), owners found through /proc/<pid>/fd; processes start by fork/exec, a .exe
 * through mono, with its folder first on LD_LIBRARY_PATH. Tokens and environment blocks are plain
 * values: the program runs as this user.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define SESSION_ID 1
#define WTS_ACTIVE 0
#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define AF_INET_WIN 2
#define CREATE_UNICODE_ENVIRONMENT 0x400

extern char **environ;

typedef struct {
    DWORD SessionId;
    WCHAR *pWinStationName;
    int State;
} WTS_SESSION_INFOW;

typedef struct {
    DWORD dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
} MIB_TCPROW_OWNER_PID;

typedef struct {
    HANDLE hProcess, hThread;
    DWORD dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

static WCHAR console_name[] = { 'C', 'o', 'n', 's', 'o', 'l', 'e', 0 };

/* ---- wtsapi32 / kernel32: the one session ---- */

BOOL WTSEnumerateSessionsW(HANDLE server, DWORD reserved, DWORD version, WTS_SESSION_INFOW **sessions, DWORD *count)
{
    *sessions = malloc(sizeof(WTS_SESSION_INFOW));
    (*sessions)->SessionId = SESSION_ID;
    (*sessions)->pWinStationName = console_name;
    (*sessions)->State = WTS_ACTIVE;
    *count = 1;
    return 1;
}

void WTSFreeMemory(void *memory)
{
    free(memory);
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return SESSION_ID;
}

BOOL ProcessIdToSessionId(DWORD pid, DWORD *session)
{
    if (kill((pid_t)pid, 0) != 0 && errno != EPERM) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *session = SESSION_ID;
    return 1;
}

BOOL CloseHandle(HANDLE handle)
{
    return 1;
}

/* ---- tokens and environment blocks ---- */

BOOL WTSQueryUserToken(DWORD session, HANDLE *token)
{
    if (session != SESSION_ID) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *token = (HANDLE)(intptr_t)getuid() + 1;
    return 1;
}

BOOL DuplicateTokenEx(HANDLE token, DWORD access, void *attributes, int level, int type, HANDLE *new_token)
{
    *new_token = token;
    return 1;
}

/* The block lists this process's environment as UTF-16 "name=value\0...\0" (ASCII widened). */
BOOL CreateEnvironmentBlock(void **block, HANDLE token, BOOL inherit)
{
    size_t length = 1;
    for (char **e = environ; *e; e++)
        length += strlen(*e) + 1;
    WCHAR *out = malloc(length * sizeof(WCHAR));
    WCHAR *p = out;
    for (char **e = environ; *e; e++) {
        for (const unsigned char *c = (const unsigned char *)*e; *c; c++)
            *p++ = *c;
        *p++ = 0;
    }
    *p = 0;
    *block = out;
    return 1;
}

BOOL DestroyEnvironmentBlock(void *block)
{
    free(block);
    return 1;
}

/* ---- iphlpapi: the TCP owner table ---- */

static const DWORD tcp_states[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static DWORD inode_owner(unsigned long inode)
{
    char wanted[64], path[600], link[64];
    snprintf(wanted, sizeof wanted, "socket:[%lu]", inode);
    DIR *proc = opendir("/proc");
    struct dirent *p;
    DWORD owner = 0;
    while (owner == 0 && proc && (p = readdir(proc))) {
        if (p->d_name[0] < '0' || p->d_name[0] > '9')
            continue;
        snprintf(path, sizeof path, "/proc/%s/fd", p->d_name);
        DIR *fds = opendir(path);
        struct dirent *f;
        while (fds && (f = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", p->d_name, f->d_name);
            ssize_t n = readlink(path, link, sizeof link - 1);
            if (n > 0) {
                link[n] = 0;
                if (strcmp(link, wanted) == 0) {
                    owner = (DWORD)atol(p->d_name);
                    break;
                }
            }
        }
        if (fds)
            closedir(fds);
    }
    if (proc)
        closedir(proc);
    return owner;
}

/* Reads one /proc/net table into rows (NULL: count only), at most limit rows in all; IPv6 rows
 * count when IPv4-mapped. */
static int read_tcp(const char *file, int ipv6, int table_class, MIB_TCPROW_OWNER_PID *rows, int at, int limit)
{
    FILE *in = fopen(file, "r");
    char line[512], local[40], remote[40];
    unsigned int local_port, remote_port, state;
    unsigned long inode;
    if (!in)
        return at;
    fgets(line, sizeof line, in);
    while (fgets(line, sizeof line, in)) {
        if (sscanf(line, "%*d: %39[0-9A-Fa-f]:%x %39[0-9A-Fa-f]:%x %x %*s %*s %*s %*s %*s %lu",
                   local, &local_port, remote, &remote_port, &state, &inode) != 6 || state > 11)
            continue;
        if ((table_class == 3 && state != 10) || (table_class == 4 && state == 10))
            continue;
        const char *local4 = local, *remote4 = remote;
        if (ipv6) {
            if (strncasecmp(local, "0000000000000000FFFF0000", 24) != 0)
                continue;
            local4 = local + 24;
            remote4 = strncasecmp(remote, "0000000000000000FFFF0000", 24) == 0 ? remote + 24 : "00000000";
        }
        if (rows) {
            if (at >= limit)
                break;
            MIB_TCPROW_OWNER_PID *row = &rows[at];
            row->dwState = tcp_states[state];
            row->dwLocalAddr = (DWORD)strtoul(local4, NULL, 16);
            row->dwLocalPort = ((local_port & 0xff) << 8) | (local_port >> 8);
            row->dwRemoteAddr = (DWORD)strtoul(remote4, NULL, 16);
            row->dwRemotePort = ((remote_port & 0xff) << 8) | (remote_port >> 8);
            row->dwOwningPid = inode ? inode_owner(inode) : 0;
        }
        at++;
    }
    fclose(in);
    return at;
}

DWORD GetExtendedTcpTable(void *table, DWORD *size, BOOL order, DWORD family, int table_class, DWORD reserved)
{
    if (family != AF_INET_WIN || table_class < 3 || table_class > 5)
        return ERROR_INVALID_PARAMETER;
    int count = read_tcp("/proc/net/tcp6", 1, table_class, NULL, read_tcp("/proc/net/tcp", 0, table_class, NULL, 0, 0), 0);
    DWORD needed = sizeof(DWORD) + count * sizeof(MIB_TCPROW_OWNER_PID);
    if (table == NULL || *size < needed) {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    MIB_TCPROW_OWNER_PID *rows = (MIB_TCPROW_OWNER_PID *)((char *)table + sizeof(DWORD));
    int filled = read_tcp("/proc/net/tcp6", 1, table_class, rows, read_tcp("/proc/net/tcp", 0, table_class, rows, 0, count), count);
    /* A connection opened between the two passes is left out rather than overrunning the buffer. */
    *(DWORD *)table = filled < count ? filled : count;
    return NO_ERROR;
}

/* ---- advapi32: process start ---- */

static char *to_utf8(const WCHAR *s, size_t length)
{
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = s[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < length && s[i + 1] >= 0xdc00 && s[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xc0 | c >> 6;
            *p++ = 0x80 | (c & 0x3f);
        } else if (c < 0x10000) {
            *p++ = 0xe0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3f);
            *p++ = 0x80 | (c & 0x3f);
        } else {
            *p++ = 0xf0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3f);
            *p++ = 0x80 | (c >> 6 & 0x3f);
            *p++ = 0x80 | (c & 0x3f);
        }
    }
    *p = 0;
    return out;
}

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

/* Splits a command line as Windows programs do (quotes group, backslashes escape only quotes). */
static char **split_command_line(const char *line, int *argc)
{
    char **argv = calloc(strlen(line) / 2 + 2, sizeof(char *));
    char *arg = malloc(strlen(line) + 1);
    const char *p = line;
    *argc = 0;
    while (*p) {
        while (*p == ' ' || *p == '\t')
            p++;
        if (!*p)
            break;
        char *out = arg;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            int slashes = 0;
            while (*p == '\\') {
                slashes++;
                p++;
            }
            if (*p == '"') {
                for (int i = 0; i < slashes / 2; i++)
                    *out++ = '\\';
                if (slashes % 2) {
                    *out++ = '"';
                } else {
                    quoted = !quoted;
                }
                p++;
            } else {
                for (int i = 0; i < slashes; i++)
                    *out++ = '\\';
                if (*p && (quoted || (*p != ' ' && *p != '\t')))
                    *out++ = *p++;
            }
        }
        *out = 0;
        argv[(*argc)++] = strdup(arg);
    }
    free(arg);
    return argv;
}

static char **environment_from_block(const void *block, int unicode)
{
    int count = 0;
    char **env;
    if (unicode) {
        for (const WCHAR *p = block; *p; p += wlen(p) + 1)
            count++;
        env = calloc(count + 1, sizeof(char *));
        count = 0;
        for (const WCHAR *p = block; *p; p += wlen(p) + 1)
            env[count++] = to_utf8(p, wlen(p));
    } else {
        for (const char *p = block; *p; p += strlen(p) + 1)
            count++;
        env = calloc(count + 1, sizeof(char *));
        count = 0;
        for (const char *p = block; *p; p += strlen(p) + 1)
            env[count++] = strdup(p);
    }
    return env;
}

/* The started program's folder goes first on LD_LIBRARY_PATH, as Windows searches a program's own
 * folder first for the libraries it loads; Mono's own calls (ole32's) find their stand-ins so. The
 * list given is freed unless it is this process's own. */
static char **with_program_folder(char **env, const char *program)
{
    const char *slash = strrchr(program, '/'), *old = "";
    int count = 0, n = 0;
    while (env[count])
        count++;
    char **out = calloc(count + 2, sizeof(char *));
    for (int i = 0; i < count; i++)
        if (strncmp(env[i], "LD_LIBRARY_PATH=", 16) != 0)
            out[n++] = strdup(env[i]);
        else
            old = env[i] + 16;
    if (!slash || asprintf(&out[n], "LD_LIBRARY_PATH=%.*s%s%s", (int)(slash - program), program, *old ? ":" : "", old) < 0)
        out[n] = *old ? strdup(old - 16) : NULL;
    if (env != environ) {
        for (char **e = env; *e; e++)
            free(*e);
        free(env);
    }
    return out;
}

static void *reap(void *pid)
{
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, WCHAR *command_line, void *process_attributes,
                          void *thread_attributes, BOOL inherit_handles, DWORD flags, void *environment,
                          const WCHAR *directory, void *startup_info, PROCESS_INFORMATION *information)
{
    int argc = 0;
    char *program = application ? to_utf8(application, wlen(application)) : NULL;
    char *line = command_line ? to_utf8(command_line, wlen(command_line)) : strdup("");
    char **args = split_command_line(line, &argc);
    if (!program && argc > 0)
        program = strdup(args[0]);
    if (!program) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    /* argv: the program, then the command line's arguments after its first; a .exe runs in mono. */
    size_t length = strlen(program);
    int managed = length > 4 && strcasecmp(program + length - 4, ".exe") == 0;
    char **argv = calloc(argc + 3, sizeof(char *));
    int n = 0;
    if (managed)
        argv[n++] = "mono";
    argv[n++] = program;
    for (int i = 1; i < argc; i++)
        argv[n++] = args[i];
    char **env = with_program_folder(environment ? environment_from_block(environment, flags & CREATE_UNICODE_ENVIRONMENT) : environ, program);
    char *cwd = directory ? to_utf8(directory, wlen(directory)) : NULL;

    /* The child reports a failed exec through a close-on-exec pipe, so the caller learns of it. */
    int report[2];
    if (pipe2(report, O_CLOEXEC) != 0)
        return 0;
    pid_t pid = fork();
    if (pid == 0) {
        close(report[0]);
        if (!inherit_handles)
            for (int fd = 3; fd < 65536; fd++)
                if (fd != report[1])
                    close(fd);
        if (cwd == NULL || chdir(cwd) == 0)
            execvpe(argv[0], argv, env);
        int error = errno;
        write(report[1], &error, sizeof error);
        _exit(127);
    }
    close(report[1]);
    int error = 0;
    ssize_t got;
    while (pid > 0 && (got = read(report[0], &error, sizeof error)) < 0 && errno == EINTR)
        ;
    if (pid < 0) {
        error = errno;
    } else if (got == sizeof error) {
        waitpid(pid, NULL, 0);
    } else {
        error = 0;
        pthread_t reaper;
        pthread_create(&reaper, NULL, reap, (void *)(intptr_t)pid);
        pthread_detach(reaper);
    }
    close(report[0]);
    for (int i = 0; i < argc; i++)
        free(args[i]);
    free(args);
    free(argv);
    free(line);
    free(program);
    free(cwd);
    if (env != environ) {
        for (char **e = env; *e; e++)
            free(*e);
        free(env);
    }
    if (error != 0) {
        errno = error;
        return 0;
    }
    information->hProcess = (HANDLE)(intptr_t)pid;
    information->hThread = (HANDLE)(intptr_t)pid;
    information->dwProcessId = (DWORD)pid;
    information->dwThreadId = (DWORD)pid;
    return 1;
}
