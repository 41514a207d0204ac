/*
 * Stand-in for ActiveSync's rapi.dll and the docked Windows Mobile phone behind it.
 * The phone's storage is the folder named by the environment variable RAPI_DEVICE;
 * its registry keys are files under Registry/HKEY_LOCAL_MACHINE there, one value name a line.
 * Only the functions that WindowsSms.Device declares. Built into librapi.so by stubs/build.
 */
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/stat.h>
#include <sys/wait.h>

#define CSIDL_PROGRAM_FILES 0x26
#define INVALID_HANDLE_VALUE 0xffffffffu
#define HKEY_LOCAL_MACHINE 0x80000002u
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_MORE_ITEMS 259
#define MAX_KEYS 16

static FILE *keys[MAX_KEYS];

/* Writes UTF-16 text as UTF-8 at out + n; backslashes become slashes where slashes is set. */
static char *to_utf8(const uint16_t *text, char *out, size_t n, size_t size, int slashes)
{
    for (; *text && n + 4 < size; text++)
    {
        uint16_t c = *text;
        if (slashes && c == '\\')
            c = '/';
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xc0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3f));
        }
        else
        {
            out[n++] = (char)(0xe0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3f));
            out[n++] = (char)(0x80 | (c & 0x3f));
        }
    }
    out[n] = 0;
    return out;
}

/* Maps a phone path (backslashes and slashes mixed) into the phone's folder. */
static char *device_path(const uint16_t *phone_path, char *out, size_t size)
{
    const char *root = getenv("RAPI_DEVICE");
    return to_utf8(phone_path, out, snprintf(out, size, "%s/", root ? root : ""), size, 1);
}

int CeRapiInit(void)
{
    struct stat st;
    const char *root = getenv("RAPI_DEVICE");
    if (root && stat(root, &st) == 0 && S_ISDIR(st.st_mode))
        return 0;
    return 0x80004005; /* E_FAIL */
}

int CeRapiUninit(void)
{
    return 0;
}

/* WindowsSms's char[] arrives one byte an element under Mono. */
int CeGetSpecialFolderPath(int nFolder, int nBufferLength, char *buffer)
{
    const char *path = "\\Program Files";
    int length = (int)strlen(path);
    if (nFolder != CSIDL_PROGRAM_FILES || length > nBufferLength)
        return 0;
    memcpy(buffer, path, length);
    return length;
}

uint32_t CeCreateFile(const uint16_t *lpFileName, uint32_t dwDesiredAccess, uint32_t dwShareMode,
    uint32_t useZero, uint32_t dwCreationDisposition, uint32_t dwFlagsAndAttributes, uint32_t useZero2)
{
    char path[4096];
    device_path(lpFileName, path, sizeof path);
    int fd = open(path, O_RDONLY);
    return fd < 0 ? INVALID_HANDLE_VALUE : (uint32_t)fd;
}

int CeCloseHandle(uint32_t hFile)
{
    return close((int)hFile) == 0;
}

/* Starts the phone's program as "mono app words of cmdline" in the phone's folder, in the background. */
int CeCreateProcess(const uint16_t *lpApplicationName, const uint16_t *lpCommandLine,
    uint32_t useZero1, uint32_t useZero2, int useFalse, uint32_t dwCreationFlags,
    uint32_t useZero3, uint32_t useZero4, uint32_t useZero5, uint32_t lpProcessInformation)
{
    char app[4096], full[PATH_MAX], line[4096];
    char *argv[64] = { "mono", full };
    int argc = 2;
    if (!realpath(device_path(lpApplicationName, app, sizeof app), full))
        return 0;
    for (char *word = strtok(to_utf8(lpCommandLine, line, 0, sizeof line, 0), " "); word && argc < 63; word = strtok(NULL, " "))
        argv[argc++] = word;
    pid_t child = fork();
    if (child == 0)
    {
        if (fork() == 0)
        {
            chdir(getenv("RAPI_DEVICE"));
            execvp("mono", argv);
        }
        _exit(0);
    }
    waitpid(child, NULL, 0);
    return child > 0;
}

uint32_t CeRegOpenKeyEx(uint32_t hKey, const uint16_t *lpszSubKey, uint32_t zero, uint32_t zero2, uint32_t *key)
{
    static const uint16_t prefix[] = { 'R','e','g','i','s','t','r','y','/','H','K','E','Y','_','L','O','C','A','L','_','M','A','C','H','I','N','E','/', 0 };
    char path[4096];
    FILE *file;
    int slot;
    if (hKey != HKEY_LOCAL_MACHINE)
        return ERROR_FILE_NOT_FOUND;
    device_path(prefix, path, sizeof path);
    file = fopen(to_utf8(lpszSubKey, path, strlen(path), sizeof path, 1), "r");
    if (!file)
        return ERROR_FILE_NOT_FOUND;
    for (slot = 0; slot < MAX_KEYS && keys[slot]; slot++)
        ;
    if (slot == MAX_KEYS)
    {
        fclose(file);
        return ERROR_FILE_NOT_FOUND;
    }
    keys[slot] = file;
    key[0] = slot + 1;
    return ERROR_SUCCESS;
}

/* The dwIndex-th value name of the key, UTF-16 into valueName; cbValueName holds its size in characters. */
uint32_t CeRegEnumValue(uint32_t hKey, uint32_t dwIndex, uint16_t *valueName, uint32_t *cbValueName,
    uint32_t useZero, uint32_t pType, uint32_t pData, uint32_t pDataSize)
{
    char line[1024];
    uint32_t i, n;
    if (hKey < 1 || hKey > MAX_KEYS || !keys[hKey - 1])
        return ERROR_INVALID_HANDLE;
    rewind(keys[hKey - 1]);
    for (i = 0; i <= dwIndex; i++)
        if (!fgets(line, sizeof line, keys[hKey - 1]))
            return ERROR_NO_MORE_ITEMS;
    line[strcspn(line, "\r\n")] = 0;
    for (n = 0; line[n] && n + 1 < cbValueName[0]; n++)
        valueName[n] = (unsigned char)line[n];
    valueName[n] = 0;
    cbValueName[0] = n;
    return ERROR_SUCCESS;
}

void CeRegCloseKey(uint32_t hkey)
{
    if (hkey >= 1 && hkey <= MAX_KEYS && keys[hkey - 1])
    {
        fclose(keys[hkey - 1]);
        keys[hkey - 1] = NULL;
    }
}
