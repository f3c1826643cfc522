/* Part of the BravoTia stand-ins for Msi.dll and Impersonation.dll: UTF-16 strings, as CharSet.Unicode passes
 * them (little-endian, like every platform .NET runs on here), to and from UTF-8, through iconv. */
#include <iconv.h>
#include <stdint.h>

typedef uint16_t wchar;

/* returns the number of bytes written to out */
static size_t convert(const char *to_code, const char *from_code, const char *in, size_t in_size, char *out, size_t out_size)
{
    char *from = (char *)in, *to = out;
    size_t out_left = out_size;
    iconv_t cd = iconv_open(to_code, from_code);
    iconv(cd, &from, &in_size, &to, &out_left);
    iconv_close(cd);
    return out_size - out_left;
}

/* UTF-16 to UTF-8; NULL stays NULL */
static char *utf8(const wchar *w, char *out, size_t size)
{
    size_t n = 0;
    if (!w)
        return NULL;
    while (w[n])
        n++;
    out[convert("UTF-8", "UTF-16LE", (const char *)w, n * sizeof(wchar), out, size - 1)] = 0;
    return out;
}
