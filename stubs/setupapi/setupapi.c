/* Stand-in for Windows setupapi.dll (built as libsetupapi.so): the device interfaces are the
   regular files in the folder named by MICPOWER_DEVICES, sorted by name, given as full paths. */
#include <dirent.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct
{
    int count;
    char **paths;
} DeviceList;

typedef struct
{
    int cbSize;
    unsigned char classGuid[16];
    int flags;
    int reserved; /* the device index */
} DeviceInterfaceData;

static int ComparePaths(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

void *SetupDiGetClassDevs(const void *classGuid, const char *enumerator, int hwndParent, int flags)
{
    DeviceList *list = calloc(1, sizeof(DeviceList));
    const char *folder = getenv("MICPOWER_DEVICES");
    DIR *dir = folder != NULL ? opendir(folder) : NULL;
    struct dirent *entry;
    struct stat st;
    int capacity = 0;
    if (dir == NULL)
    {
        return list;
    }
    while ((entry = readdir(dir)) != NULL)
    {
        char *path = malloc(strlen(folder) + strlen(entry->d_name) + 2);
        strcpy(path, folder);
        strcat(path, "/");
        strcat(path, entry->d_name);
        if (stat(path, &st) != 0 || !S_ISREG(st.st_mode))
        {
            free(path);
            continue;
        }
        if (list->count == capacity)
        {
            capacity = capacity * 2 + 8;
            list->paths = realloc(list->paths, capacity * sizeof(char *));
        }
        list->paths[list->count++] = path;
    }
    closedir(dir);
    qsort(list->paths, list->count, sizeof(char *), ComparePaths);
    return list;
}

int SetupDiEnumDeviceInterfaces(void *deviceInfoSet, int deviceInfoData, const void *classGuid, int memberIndex,
                                DeviceInterfaceData *data)
{
    DeviceList *list = deviceInfoSet;
    if (list == NULL || memberIndex < 0 || memberIndex >= list->count)
    {
        return 0;
    }
    data->reserved = memberIndex;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *deviceInfoSet, DeviceInterfaceData *data, void *detail, int detailSize,
                                    int *requiredSize, void *deviceInfoData)
{
    DeviceList *list = deviceInfoSet;
    const char *path;
    int size;
    if (list == NULL || data == NULL || data->reserved < 0 || data->reserved >= list->count)
    {
        return 0;
    }
    path = list->paths[data->reserved];
    size = 4 + (int)strlen(path) + 1;
    if (requiredSize != NULL)
    {
        *requiredSize = size;
    }
    if (detail == NULL || detailSize < size)
    {
        return 0;
    }
    strcpy((char *)detail + 4, path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    DeviceList *list = deviceInfoSet;
    int i;
    if (list == NULL)
    {
        return 0;
    }
    for (i = 0; i < list->count; i++)
    {
        free(list->paths[i]);
    }
    free(list->paths);
    free(list);
    return 1;
}
