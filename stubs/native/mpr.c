/* STAND-IN for Windows drive mapping (mpr.dll), which Linux lacks. It keeps a table of mapped
 * drive letters and prints each map and cancel; nothing is mounted. A letter already mapped is
 * refused with ERROR_ALREADY_ASSIGNED, cancelling one not mapped answers ERROR_NOT_CONNECTED. */
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_BAD_DEVICE 1200
#define ERROR_NOT_CONNECTED 2250

typedef struct {
    int scope, type, display_type, usage;
    const char *local_name, *remote_name, *comment, *provider;
} NETRESOURCE;

static char *mapped[26];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int letter_index(const char *name)
{
    return name && isalpha((unsigned char) name[0]) && name[1] == ':' ? toupper((unsigned char) name[0]) - 'A' : -1;
}

int WNetAddConnection2(NETRESOURCE *resource, const char *password, const char *user, int flags)
{
    int i = letter_index(resource->local_name), result = 0;
    pthread_mutex_lock(&lock);
    if (i < 0)
        result = ERROR_BAD_DEVICE;
    else if (mapped[i])
        result = ERROR_ALREADY_ASSIGNED;
    else
        mapped[i] = strdup(resource->remote_name);
    printf("MPR: map %s -> %s = %d\n", resource->local_name, resource->remote_name, result);
    fflush(stdout);
    pthread_mutex_unlock(&lock);
    return result;
}

int WNetCancelConnection2(const char *name, int flags, int force)
{
    int i = letter_index(name), result = 0;
    pthread_mutex_lock(&lock);
    if (i < 0 || !mapped[i])
        result = ERROR_NOT_CONNECTED;
    else {
        free(mapped[i]);
        mapped[i] = NULL;
    }
    printf("MPR: unmap %s = %d\n", name, result);
    fflush(stdout);
    pthread_mutex_unlock(&lock);
    return result;
}
