/* Stand-in for Windows' native WLAN API (wlanapi.dll): the five calls the program makes, answered
   from the simulated world in the file named by WIFI_STUB ("radio on|off|none", "wlansvc off").
   Built as wlanapi.dll.so, the name .NET on Linux loads for DllImport("wlanapi.dll"). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_FOUND 1168

static const unsigned char Iface[16] = { 0x57, 0x69, 0x46, 0x69, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 };

/* The last "radio" and "wlansvc" lines win; unset or missing file: radio on, service running. */
static void air(char radio[64], int *service) {
    char line[512], k[64], v[64];
    const char *name = getenv("WIFI_STUB");
    FILE *f = name ? fopen(name, "r") : NULL;
    strcpy(radio, "on"); *service = 1;
    if (!f) return;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%63s %63s", k, v) == 2) {
            if (!strcmp(k, "radio")) strcpy(radio, v);
            else if (!strcmp(k, "wlansvc")) *service = strcmp(v, "off") != 0;
        }
    fclose(f);
}

int WlanOpenHandle(unsigned version, void *reserved, unsigned *negotiated, void **handle) {
    char radio[64]; int service;
    air(radio, &service);
    if (!service) return ERROR_SERVICE_NOT_ACTIVE;
    *negotiated = 2; *handle = malloc(1);
    return 0;
}

/* WLAN_INTERFACE_INFO_LIST: count, index, then 532-byte entries (GUID, description, state). */
int WlanEnumInterfaces(void *handle, void *reserved, void **list) {
    char radio[64]; int service;
    air(radio, &service);
    int n = strcmp(radio, "none") ? 1 : 0;
    unsigned char *l = calloc(1, 8 + 532 * n);
    *(int *)l = n;
    if (n) memcpy(l + 8, Iface, 16);
    *list = l;
    return 0;
}

/* Opcode 4, radio state -> WLAN_RADIO_STATE: phy count, then 12-byte entries (index, software
   state, hardware state; 1 on, 2 off). "radio off" is switched off in software. */
int WlanQueryInterface(void *handle, const unsigned char *guid, int opcode, void *reserved, int *size, void **data, void *type) {
    char radio[64]; int service;
    if (opcode != 4) return ERROR_INVALID_PARAMETER;
    air(radio, &service);
    if (!strcmp(radio, "none") || memcmp(guid, Iface, 16)) return ERROR_NOT_FOUND;
    int *s = calloc(1, 4 + 64 * 12);
    s[0] = 1; s[2] = strcmp(radio, "off") ? 1 : 2; s[3] = 1;
    *size = 4 + 64 * 12; *data = s;
    return 0;
}

void WlanFreeMemory(void *p) { free(p); }

int WlanCloseHandle(void *handle, void *reserved) { free(handle); return 0; }
