/* Stand-in for wtsapi32.dll off Windows, with the four calls that MonitoringService declares. A
 * server handle is the computer's folder under STUB_FARM; WTSClientName and WTSClientAddress come
 * from its clients file, one line a session: ID|CLIENT NAME|IPv4 ADDRESS. Strings are UTF-8, as
 * .NET marshals CharSet.Auto off Windows. Built by stubs/env.sh into out/wtsapi32.dll.so. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WTS_CLIENT_NAME    10
#define WTS_CLIENT_ADDRESS 14

void *WTSOpenServer(const char *serverName)
{
    const char *farm = getenv("STUB_FARM");
    size_t size = strlen(farm ? farm : "") + strlen(serverName) + 2;
    char *folder = malloc(size);
    snprintf(folder, size, "%s/%s", farm ? farm : "", serverName);
    return folder;
}

void WTSCloseServer(void *server) { free(server); }

void WTSFreeMemory(void *memory) { free(memory); }

/* Copies the client name and address of the session from the clients file; 0 when it has none. */
static int find_client(const char *folder, unsigned sessionId, char *name, char *address)
{
    char path[4096], line[512];
    unsigned id;
    int found = 0;
    snprintf(path, sizeof path, "%s/clients", folder);
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    while (!found && fgets(line, sizeof line, file))
        found = sscanf(line, "%u|%255[^|]|%63[^|\n]", &id, name, address) == 3 && id == sessionId;
    fclose(file);
    return found;
}

int WTSQuerySessionInformation(void *server, unsigned sessionId, int infoClass,
                               void **buffer, unsigned *bytesReturned)
{
    char name[256], address[64];
    unsigned b[4];
    *buffer = NULL;
    *bytesReturned = 0;
    if (!server || !find_client(server, sessionId, name, address)) return 0;

    if (infoClass == WTS_CLIENT_NAME) {
        *buffer = strdup(name);
        *bytesReturned = strlen(name) + 1;
        return 1;
    }
    if (infoClass == WTS_CLIENT_ADDRESS && sscanf(address, "%u.%u.%u.%u", &b[0], &b[1], &b[2], &b[3]) == 4) {
        /* WTS_CLIENT_ADDRESS: a 4-byte address family (2 = IPv4), then 20 address bytes whose
         * IPv4 part starts at the third. */
        unsigned char *clientAddress = calloc(1, 24);
        *(int *)clientAddress = 2;
        for (int i = 0; i < 4; i++) clientAddress[6 + i] = (unsigned char)b[i];
        *buffer = clientAddress;
        *bytesReturned = 24;
        return 1;
    }
    return 0;
}
