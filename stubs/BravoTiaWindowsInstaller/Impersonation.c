/* Stand-in for the vendor's native helper Impersonation.dll, which uninstalls MSI products in the sessions of
 * other logged-in users. It keeps the requested (user SID, product code) pairs; it takes as logged in every user
 * that has a product in the simulated product list (MSI_PRODUCT_LIST, see Msi.c); on apply it runs
 * `msiexec.exe /x {code} /norestart /qn` for each request of a logged-in user in that user's name, that is with
 * MSI_USER_SID set to the user's SID (see msiexec.exe). It logs to the file InitializeLogger names.
 * Strings are UTF-16, as CharSet.Unicode passes them. Built by build.sh into bin/Impersonation.dll. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include "Utf16.h"

#define MAX_ENTRIES 64
#define TEXT 256

static FILE *log_file;
static char requests[MAX_ENTRIES][2][TEXT];
static int request_count;
static char users[MAX_ENTRIES][TEXT];
static int user_count;

static void log_line(const char *format, ...)
{
    va_list args;
    char stamp[32];
    time_t now = time(NULL);
    FILE *out = log_file ? log_file : stderr;
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(out, "%s [Impersonation] ", stamp);
    va_start(args, format);
    vfprintf(out, format, args);
    va_end(args);
    fputc('\n', out);
    fflush(out);
}

void InitializeLogger(const wchar *logFileDir, const wchar *logFilename)
{
    char dir[TEXT * 4], name[TEXT * 4];
    mkdir(utf8(logFileDir, dir, sizeof dir), 0755);
    log_file = fopen(utf8(logFilename, name, sizeof name), "a");
    log_line("Logger initialized");
}

void RequestUninstall(const wchar *sid, const wchar *productCode)
{
    if (request_count == MAX_ENTRIES)
        return;
    utf8(sid, requests[request_count][0], TEXT);
    utf8(productCode, requests[request_count][1], TEXT);
    log_line("Uninstall of %s requested for user %s", requests[request_count][1], requests[request_count][0]);
    request_count++;
}

int EnumerateLoggedinUsers(void)
{
    const char *path = getenv("MSI_PRODUCT_LIST");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    if (!f) {
        log_line("Cannot enumerate logged in users");
        return 0;
    }
    user_count = 0;
    while (fgets(line, sizeof line, f) && user_count < MAX_ENTRIES) {
        int known = 0;
        line[strcspn(line, "\t\r\n")] = 0;
        for (int i = 0; i < user_count; i++)
            known |= strcasecmp(users[i], line) == 0;
        if (!known && *line) {
            snprintf(users[user_count++], TEXT, "%.255s", line);
            log_line("Logged in user %s", line);
        }
    }
    fclose(f);
    return 1;
}

int UninstallApply(void)
{
    int succeeded = 1;
    for (int r = 0; r < request_count; r++) {
        const char *sid = requests[r][0], *code = requests[r][1];
        char command[TEXT * 2];
        int logged_in = 0, status;
        for (int i = 0; i < user_count; i++)
            logged_in |= strcasecmp(users[i], sid) == 0;
        if (!logged_in) {
            log_line("User %s is not logged in, %s stays installed", sid, code);
            succeeded = 0;
            continue;
        }
        snprintf(command, sizeof command, "msiexec.exe /x '%s%s%s' /norestart /qn", *code == '{' ? "" : "{", code, *code == '{' ? "" : "}");
        setenv("MSI_USER_SID", sid, 1);
        status = system(command);
        unsetenv("MSI_USER_SID");
        status = WIFEXITED(status) ? WEXITSTATUS(status) : -1;
        log_line("Uninstalled %s in the session of user %s: msiexec returned %d", code, sid, status);
        succeeded &= status == 0;
    }
    request_count = 0;
    return succeeded;
}
