/* Stand-in for Msi.dll, the Windows Installer library, with the entry points BravoTia imports.
 * It answers over a simulated list of installed per-user (user-unmanaged) products: the text file that
 * the environment variable MSI_PRODUCT_LIST names, one product a line, tab-separated:
 *   user SID <TAB> product code <TAB> VersionString <TAB> InstalledProductName <TAB> LocalPackage
 * A package (LocalPackage) is a text file of Property=Value lines (UpgradeCode=...).
 * The current user's SID is S-1-5-21-0-0-0-<uid>. Strings are UTF-16, as CharSet.Unicode passes them.
 * Built by build.sh into bin/Msi.dll. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include "Utf16.h"

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define MSIINSTALLCONTEXT_USERUNMANAGED 2
#define FIELDS 5
#define LINE 4096

/* UTF-8 to UTF-16 into buf of *pcch characters (the terminating 0 included); *pcch gets the length.
 * Returns ERROR_MORE_DATA when buf is too small, as the Msi functions do. */
static unsigned copy_out(const char *s, wchar *buf, unsigned *pcch)
{
    wchar w[LINE];
    unsigned n = convert("UTF-16LE", "UTF-8", s, strlen(s), (char *)w, sizeof w - sizeof(wchar)) / sizeof(wchar);
    if (!pcch)
        return buf ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    if (!buf) {
        *pcch = n;
        return ERROR_SUCCESS;
    }
    if (*pcch <= n) {
        *pcch = n;
        return ERROR_MORE_DATA;
    }
    memcpy(buf, w, n * sizeof(wchar));
    buf[n] = 0;
    *pcch = n;
    return ERROR_SUCCESS;
}

static const char *current_sid(void)
{
    static char sid[64];
    snprintf(sid, sizeof sid, "S-1-5-21-0-0-0-%u", (unsigned)getuid());
    return sid;
}

/* finds the index-th product of the list that matches sid (NULL: current user, S-1-1-0: everyone) and code (NULL: any) */
static int find_product(unsigned index, const char *sid, const char *code, char line[LINE], char *field[FIELDS])
{
    const char *path = getenv("MSI_PRODUCT_LIST");
    FILE *f = path ? fopen(path, "r") : NULL;
    int found = 0;
    if (!f)
        return 0;
    if (!sid)
        sid = current_sid();
    while (!found && fgets(line, LINE, f)) {
        int n = 0;
        char *save = NULL;
        line[strcspn(line, "\r\n")] = 0;
        for (char *t = strtok_r(line, "\t", &save); t && n < FIELDS; t = strtok_r(NULL, "\t", &save))
            field[n++] = t;
        if (n < FIELDS)
            continue;
        if (strcasecmp(sid, "S-1-1-0") != 0 && strcasecmp(sid, field[0]) != 0)
            continue;
        if (code && strcasecmp(code, field[1]) != 0)
            continue;
        found = index-- == 0;
    }
    fclose(f);
    return found;
}

static unsigned product_info(const wchar *product, const wchar *user_sid, const wchar *property, wchar *value, unsigned *pcch)
{
    char code[64], sid[256], prop[256], line[LINE], *field[FIELDS];
    static const char *const names[FIELDS] = { NULL, NULL, "VersionString", "InstalledProductName", "LocalPackage" };
    if (!product || !property)
        return ERROR_INVALID_PARAMETER;
    if (!find_product(0, utf8(user_sid, sid, sizeof sid), utf8(product, code, sizeof code), line, field))
        return ERROR_UNKNOWN_PRODUCT;
    utf8(property, prop, sizeof prop);
    for (int i = 2; i < FIELDS; i++)
        if (strcmp(prop, names[i]) == 0)
            return copy_out(field[i], value, pcch);
    return ERROR_UNKNOWN_PROPERTY;
}

unsigned MsiEnumProductsExW(const wchar *szProductCode, const wchar *szUserSid, unsigned dwContext, unsigned dwIndex,
                            wchar *szInstalledProductCode, unsigned *pdwInstalledContext, wchar *szSid, unsigned *pcchSid)
{
    char code[64], sid[256], line[LINE], *field[FIELDS];
    unsigned cch = 39;
    if (!(dwContext & MSIINSTALLCONTEXT_USERUNMANAGED)
        || !find_product(dwIndex, utf8(szUserSid, sid, sizeof sid), utf8(szProductCode, code, sizeof code), line, field))
        return ERROR_NO_MORE_ITEMS;
    if (szInstalledProductCode)
        copy_out(field[1], szInstalledProductCode, &cch);
    if (pdwInstalledContext)
        *pdwInstalledContext = MSIINSTALLCONTEXT_USERUNMANAGED;
    return szSid || pcchSid ? copy_out(field[0], szSid, pcchSid) : ERROR_SUCCESS;
}

/* the product as the current user sees it */
int MsiGetProductInfoW(const wchar *product, const wchar *property, wchar *value, unsigned *pcch)
{
    return (int)product_info(product, NULL, property, value, pcch);
}

int MsiGetProductInfoExW(const wchar *product, const wchar *userSid, unsigned context, const wchar *property, wchar *value, unsigned *pcch)
{
    if (!(context & MSIINSTALLCONTEXT_USERUNMANAGED))
        return ERROR_UNKNOWN_PRODUCT;
    return (int)product_info(product, userSid, property, value, pcch);
}

int MsiSetInternalUI(int level, void *hwnd)
{
    static int ui_level = 1; /* INSTALLUILEVEL_DEFAULT */
    int previous = ui_level;
    (void)hwnd;
    ui_level = level;
    return previous;
}

unsigned MsiOpenPackageW(const wchar *szPackagePath, intptr_t *hProduct)
{
    char path[LINE];
    FILE *f = szPackagePath ? fopen(utf8(szPackagePath, path, sizeof path), "r") : NULL;
    if (!f)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    fclose(f);
    *hProduct = (intptr_t)strdup(path);
    return ERROR_SUCCESS;
}

unsigned MsiCloseHandle(intptr_t hAny)
{
    if (hAny == 0)
        return ERROR_INVALID_HANDLE;
    free((void *)hAny);
    return ERROR_SUCCESS;
}

unsigned MsiGetProductPropertyW(intptr_t hProduct, const wchar *szProperty, wchar *value, unsigned *pcch)
{
    char prop[256], line[LINE];
    unsigned rv = ERROR_UNKNOWN_PROPERTY;
    FILE *f = hProduct ? fopen((const char *)hProduct, "r") : NULL;
    if (!f)
        return ERROR_INVALID_HANDLE;
    utf8(szProperty, prop, sizeof prop);
    while (rv == ERROR_UNKNOWN_PROPERTY && fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        line[strcspn(line, "\r\n")] = 0;
        if (eq && (size_t)(eq - line) == strlen(prop) && strncmp(line, prop, strlen(prop)) == 0)
            rv = copy_out(eq + 1, value, pcch);
    }
    fclose(f);
    return rv;
}
