/* advapi32 stand-in: the service control manager's side of the services in this process.
 * SetServiceStatus keeps the status each service reports, under the status handle it reports
 * with (under Mono, ServiceBase.ServiceHandle is 0: there is no SCM to hand one out), and
 * QueryServiceStatus returns it. RegisterServiceCtrlHandlerEx keeps the control handler of a
 * service and gives out its status handle; winstub_service_control calls that handler, which is
 * how user32_devnotify.c delivers device events to a service. */
#include <errno.h>
#include <pthread.h>
#include <string.h>
#include "win32.h"

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define MAX_SERVICES 16

typedef DWORD (WINAPI *HANDLER_FUNCTION_EX)(DWORD control, DWORD eventType, void *eventData, void *context);

typedef struct {
    DWORD dwServiceType;
    DWORD dwCurrentState;
    DWORD dwControlsAccepted;
    DWORD dwWin32ExitCode;
    DWORD dwServiceSpecificExitCode;
    DWORD dwCheckPoint;
    DWORD dwWaitHint;
} SERVICE_STATUS;

/* One per status handle. A registered service's handle is the address of its entry; a status
 * reported under a handle that no registration gave out gets an entry without name or handler. */
struct service {
    HANDLE handle;
    char name[256];
    HANDLER_FUNCTION_EX handler;
    void *context;
    BOOL has_status;
    SERVICE_STATUS status;
};

static struct service services[MAX_SERVICES];
static int service_count;
static pthread_mutex_t services_lock = PTHREAD_MUTEX_INITIALIZER;

/* Called with the lock held. */
static struct service *find_by_handle(HANDLE handle)
{
    for (int i = 0; i < service_count; i++)
        if (services[i].handle == handle)
            return &services[i];
    return NULL;
}

/* Called with the lock held; NULL when the table is full. */
static struct service *add_service(void)
{
    if (service_count == MAX_SERVICES)
        return NULL;
    struct service *service = &services[service_count++];
    memset(service, 0, sizeof *service);
    return service;
}

EXPORT BOOL WINAPI SetServiceStatus(HANDLE hServiceStatus, const SERVICE_STATUS *lpServiceStatus)
{
    if (lpServiceStatus == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    pthread_mutex_lock(&services_lock);
    struct service *service = find_by_handle(hServiceStatus);
    if (service == NULL && (service = add_service()) != NULL)
        service->handle = hServiceStatus;
    if (service != NULL) {
        service->status = *lpServiceStatus;
        service->has_status = 1;
    }
    pthread_mutex_unlock(&services_lock);
    if (service == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }
    return 1;
}

/* The last status reported under the handle; fails for a handle nothing reported under. */
EXPORT BOOL WINAPI QueryServiceStatus(HANDLE hService, SERVICE_STATUS *lpServiceStatus)
{
    if (lpServiceStatus == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    pthread_mutex_lock(&services_lock);
    struct service *service = find_by_handle(hService);
    BOOL found = service != NULL && service->has_status;
    if (found)
        *lpServiceStatus = service->status;
    pthread_mutex_unlock(&services_lock);
    if (!found)
        errno = ERROR_INVALID_HANDLE;
    return found;
}

/* A second registration for the same service replaces its handler, as on Windows. */
EXPORT HANDLE WINAPI RegisterServiceCtrlHandlerExA(const char *lpServiceName, HANDLER_FUNCTION_EX lpHandlerProc, void *lpContext)
{
    if (lpServiceName == NULL || lpServiceName[0] == '\0' || strlen(lpServiceName) >= sizeof services[0].name || lpHandlerProc == NULL) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    pthread_mutex_lock(&services_lock);
    struct service *service = NULL;
    for (int i = 0; i < service_count && service == NULL; i++)
        if (strcmp(services[i].name, lpServiceName) == 0)
            service = &services[i];
    if (service == NULL && (service = add_service()) != NULL) {
        strcpy(service->name, lpServiceName);
        service->handle = service;
    }
    if (service != NULL) {
        service->handler = lpHandlerProc;
        service->context = lpContext;
    }
    pthread_mutex_unlock(&services_lock);
    if (service == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    return service->handle;
}

BOOL winstub_service_control(HANDLE status, DWORD control, DWORD eventType, void *eventData, DWORD *result)
{
    pthread_mutex_lock(&services_lock);
    struct service *service = find_by_handle(status);
    HANDLER_FUNCTION_EX handler = service != NULL ? service->handler : NULL;
    void *context = service != NULL ? service->context : NULL;
    pthread_mutex_unlock(&services_lock);
    if (handler == NULL)
        return 0;
    DWORD ret = handler(control, eventType, eventData, context);
    if (result != NULL)
        *result = ret;
    return 1;
}
