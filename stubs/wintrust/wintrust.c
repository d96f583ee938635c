/* Stand-in for Windows' trust provider: WinVerifyTrust for an embedded file signature, handed to
 * osslsigncode. Built as libwintrust.so beside the service, where Mono finds it for
 * DllImport("wintrust.dll"). The certificate to trust is the file named by WINTRUST_CAFILE. */
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u /* also a missing or unreadable file */
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u
#define WTD_CHOICE_FILE 1

extern char **environ;

typedef struct {
    uint32_t cbStruct;
    const char *pcwszFilePath; /* UTF-8: Mono's StringToCoTaskMemAuto */
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

/* As Mono's process launcher maps a Windows path: the drive letter dropped, backslashes to slashes. */
static char *unix_path(const char *path)
{
    if (path[0] && path[1] == ':')
        path += 2;
    char *p = strdup(path);
    for (char *c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

uint32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    if (!data || data->dwUnionChoice != WTD_CHOICE_FILE || !data->pFile || !data->pFile->pcwszFilePath)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;

    char *path = unix_path(data->pFile->pcwszFilePath);
    if (access(path, R_OK) != 0) {
        free(path);
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    }

    const char *ca = getenv("WINTRUST_CAFILE");
    char *argv[8];
    int n = 0;
    argv[n++] = "osslsigncode";
    argv[n++] = "verify";
    if (ca && *ca) {
        argv[n++] = "-CAfile";
        argv[n++] = (char *)ca;
    }
    argv[n++] = "-in";
    argv[n++] = path;
    argv[n] = NULL;

    posix_spawn_file_actions_t quiet;
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, STDOUT_FILENO, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&quiet, STDERR_FILENO, "/dev/null", O_WRONLY, 0);

    pid_t pid;
    int status = -1;
    if (posix_spawnp(&pid, "osslsigncode", &quiet, NULL, argv, environ) == 0)
        while (waitpid(pid, &status, 0) < 0 && errno == EINTR)
            ;
    posix_spawn_file_actions_destroy(&quiet);
    free(path);

    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
