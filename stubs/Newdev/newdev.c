/* Stand-in for Windows' Newdev.dll, built as libNewdev.so, where Mono looks for it: only
 * UpdateDriverForPlugAndPlayDevices. It installs nothing; it answers TRUE when the INF at
 * fullInfPath exists and names the hardware id, FALSE otherwise, and never asks for a reboot. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int UpdateDriverForPlugAndPlayDevices(void *hwndParent, const char *hardwareId, const char *fullInfPath,
                                      int installFlags, int *rebootRequired)
{
    char *path = strdup(fullInfPath);
    char line[1024];
    int found = 0;
    FILE *inf;

    *rebootRequired = 0;
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    inf = fopen(path, "r");
    free(path);
    if (inf == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, inf) != NULL)
        found = strcasestr(line, hardwareId) != NULL;
    fclose(inf);
    return found;
}
