/* Stand-in for winmm.dll's mciSendStringA, for the CD drive that Linux here does not have: a
 * folder stands for the drive with its disc in (see System.Management's Win32_CDROMDrive).
 * Each command is recorded in the stand-ins' log (STUBS_LOG, default stubs.log).
 *   open <drive> type cdaudio alias <alias>   opens the drive; an error while no disc is in
 *   set <alias> door open                     ejects: the folder becomes <folder>.ejected
 *   close <alias>                             closes the alias
 * Built by stubs/run: gcc -shared -fPIC -o bin/libwinmm.so winmm.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MCI_OK 0
#define MCI_ERR_DEVICE 263 /* no such device */
#define MCI_ERR_COMMAND 261 /* command not understood or alias not open */
#define MAX_OPEN 8

static struct { char alias[256]; char drive[4096]; } opened[MAX_OPEN];

static void record(const char *command)
{
    const char *path = getenv("STUBS_LOG");
    FILE *log = fopen(path && *path ? path : "stubs.log", "a");
    if (log) {
        fprintf(log, "mci %s\n", command);
        fclose(log);
    }
}

static int find(const char *alias)
{
    for (int i = 0; i < MAX_OPEN; i++)
        if (opened[i].alias[0] && strcmp(opened[i].alias, alias) == 0)
            return i;
    return -1;
}

static void trim(char *text)
{
    size_t n = strlen(text);
    while (n > 0 && text[n - 1] == ' ')
        text[--n] = '\0';
}

int mciSendStringA(const char *command, char *returnValue, int returnLength, void *callback)
{
    const char *typed = " type cdaudio alias ";
    char alias[256], drive[4096];
    struct stat st;
    (void)callback;
    if (returnValue && returnLength > 0)
        returnValue[0] = '\0';
    record(command);
    if (strncmp(command, "open ", 5) == 0 && strstr(command, typed)) {
        const char *end = strstr(command, typed);
        snprintf(drive, sizeof drive, "%.*s", (int)(end - command - 5), command + 5);
        snprintf(alias, sizeof alias, "%s", end + strlen(typed));
        trim(drive);
        trim(alias);
        if (!drive[0] || stat(drive, &st) != 0 || !S_ISDIR(st.st_mode))
            return MCI_ERR_DEVICE;
        int slot = find(alias);
        for (int i = 0; slot < 0 && i < MAX_OPEN; i++)
            if (!opened[i].alias[0])
                slot = i;
        if (slot < 0)
            return MCI_ERR_DEVICE;
        snprintf(opened[slot].alias, sizeof opened[slot].alias, "%s", alias);
        snprintf(opened[slot].drive, sizeof opened[slot].drive, "%s", drive);
        return MCI_OK;
    }
    if (sscanf(command, "set %255s door open", alias) == 1 && strstr(command, " door open")) {
        int slot = find(alias);
        if (slot < 0)
            return MCI_ERR_COMMAND;
        char ejected[4200];
        snprintf(ejected, sizeof ejected, "%s.ejected", opened[slot].drive);
        return rename(opened[slot].drive, ejected) == 0 ? MCI_OK : MCI_ERR_DEVICE;
    }
    if (sscanf(command, "close %255s", alias) == 1) {
        int slot = find(alias);
        if (slot < 0)
            return MCI_ERR_COMMAND;
        opened[slot].alias[0] = '\0';
        return MCI_OK;
    }
    return MCI_ERR_COMMAND;
}
