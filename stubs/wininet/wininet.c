/* Stand-in for Windows' wininet.dll on Linux, holding only the calls that
   src/Utilities/FTP.cs makes. The FTP work is handed to libcurl: one easy
   handle per connection keeps the login between calls. */
#define _GNU_SOURCE
#include <curl/curl.h>
#include <ctype.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint32_t lo, hi; } FILETIME;
typedef struct {
    int32_t attr;
    FILETIME created, accessed, written;
    int32_t sizeHigh, sizeLow, reserved0, reserved1;
    char name[260], alternate[14];
} FINDDATA;

typedef struct {
    CURL *curl;            /* connection: libcurl handle, server, login, directory */
    char base[300], user[128], pass[128], cwd[4096];
    FINDDATA *found;       /* find: the matching entries and the next one to give */
    int count, next;
} HANDLE;

static HANDLE *handles[256];

static int add(HANDLE *h)
{
    for (int i = 1; i < 256; i++)
        if (!handles[i]) { handles[i] = h; return i; }
    free(h);
    return 0;
}

static HANDLE *get(int i) { return i > 0 && i < 256 ? handles[i] : NULL; }

static HANDLE *connection(int i)
{
    HANDLE *h = get(i);
    return h && h->curl ? h : NULL;
}

/* name against the kept directory, with "." and ".." resolved */
static void resolve(HANDLE *c, const char *name, char *out)
{
    char path[4096], *seg, *save;
    int n = 0;
    snprintf(path, sizeof path, "%s/%s", name[0] == '/' ? "" : c->cwd, name);
    out[0] = 0;
    for (seg = strtok_r(path, "/", &save); seg; seg = strtok_r(NULL, "/", &save)) {
        if (!strcmp(seg, "..")) { while (n > 0 && out[--n] != '/'); out[n] = 0; }
        else if (strcmp(seg, ".")) n += sprintf(out + n, "/%s", seg);
    }
    if (!n) strcpy(out, "/");
}

/* resets the handle for a new request on the absolute path */
static CURL *request(HANDLE *c, const char *path, int dir)
{
    char url[16384];
    int n = sprintf(url, "%s/%%2F", c->base);
    for (const unsigned char *p = (const unsigned char *)path + 1; *p; p++)
        n += sprintf(url + n, isalnum(*p) || strchr("/-._~", *p) ? "%c" : "%%%02X", *p);
    if (dir && url[n - 1] != '/') strcat(url, "/");
    curl_easy_reset(c->curl);
    curl_easy_setopt(c->curl, CURLOPT_URL, url);
    curl_easy_setopt(c->curl, CURLOPT_USERNAME, c->user);
    curl_easy_setopt(c->curl, CURLOPT_PASSWORD, c->pass);
    curl_easy_setopt(c->curl, CURLOPT_FTP_FILEMETHOD, (long)CURLFTPMETHOD_SINGLECWD);
    return c->curl;
}

/* sends FTP commands, each naming a path; succeeds when the server accepts all */
static int command(int hConnect, const char *verb1, const char *name1, const char *verb2, const char *name2)
{
    HANDLE *c = connection(hConnect);
    const char *verbs[] = { verb1, verb2 }, *names[] = { name1, name2 };
    char path[4096], line[4200];
    struct curl_slist *list = NULL;
    if (!c) return 0;
    for (int i = 0; i < 2 && verbs[i]; i++) {
        resolve(c, names[i], path);
        snprintf(line, sizeof line, "%s %s", verbs[i], path);
        list = curl_slist_append(list, line);
    }
    CURL *curl = request(c, "/", 1);
    curl_easy_setopt(curl, CURLOPT_NOBODY, 1L);
    curl_easy_setopt(curl, CURLOPT_QUOTE, list);
    int ok = curl_easy_perform(curl) == CURLE_OK;
    curl_slist_free_all(list);
    return ok;
}

int InternetOpen(const char *agent, int accessType, const char *proxy, const char *bypass, int flags)
{
    return add(calloc(1, sizeof(HANDLE)));
}

int InternetConnect(int hInternet, const char *server, int port, const char *user, const char *password,
                    int service, int flags, int context)
{
    HANDLE *c = calloc(1, sizeof(HANDLE));
    char *entry = NULL;
    if (!get(hInternet) || !(c->curl = curl_easy_init())) { free(c); return 0; }
    snprintf(c->base, sizeof c->base, "ftp://%s:%d", server, port);
    snprintf(c->user, sizeof c->user, "%s", user);
    snprintf(c->pass, sizeof c->pass, "%s", password);
    CURL *curl = request(c, "/", 1);
    curl_easy_setopt(curl, CURLOPT_NOBODY, 1L);
    if (curl_easy_perform(curl) != CURLE_OK) { curl_easy_cleanup(c->curl); free(c); return 0; }
    curl_easy_getinfo(curl, CURLINFO_FTP_ENTRY_PATH, &entry);
    snprintf(c->cwd, sizeof c->cwd, "%s", entry ? entry : "/");
    return add(c);
}

int InternetCloseHandle(int hInternet)
{
    HANDLE *h = get(hInternet);
    if (!h) return 0;
    if (h->curl) curl_easy_cleanup(h->curl);
    free(h->found);
    free(h);
    handles[hInternet] = NULL;
    return 1;
}

int FtpGetFile(int hConnect, const char *remoteFile, const char *newFile, int failIfExists,
               int attributes, int flags, int context)
{
    HANDLE *c = connection(hConnect);
    char path[4096];
    FILE *f;
    if (!c || (failIfExists && access(newFile, F_OK) == 0) || !(f = fopen(newFile, "wb"))) return 0;
    resolve(c, remoteFile, path);
    CURL *curl = request(c, path, 0);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, f);
    int ok = curl_easy_perform(curl) == CURLE_OK;
    fclose(f);
    if (!ok) remove(newFile);
    return ok;
}

int FtpPutFile(int hConnect, const char *localFile, const char *newRemoteFile, int flags, int context)
{
    HANDLE *c = connection(hConnect);
    char path[4096];
    FILE *f;
    if (!c || !(f = fopen(localFile, "rb"))) return 0;
    resolve(c, newRemoteFile, path);
    CURL *curl = request(c, path, 0);
    curl_easy_setopt(curl, CURLOPT_UPLOAD, 1L);
    curl_easy_setopt(curl, CURLOPT_READDATA, f);
    int ok = curl_easy_perform(curl) == CURLE_OK;
    fclose(f);
    return ok;
}

int FtpDeleteFile(int hConnect, const char *fileName)
{
    return command(hConnect, "DELE", fileName, NULL, NULL);
}

int FtpRenameFile(int hConnect, const char *existing, const char *newName)
{
    return command(hConnect, "RNFR", existing, "RNTO", newName);
}

int FtpCreateDirectory(int hConnect, const char *directory)
{
    return command(hConnect, "MKD", directory, NULL, NULL);
}

int FtpSetCurrentDirectory(int hConnect, const char *directory)
{
    HANDLE *c = connection(hConnect);
    char path[4096];
    if (!c) return 0;
    resolve(c, directory, path);
    CURL *curl = request(c, path, 1);
    curl_easy_setopt(curl, CURLOPT_NOBODY, 1L);
    if (curl_easy_perform(curl) != CURLE_OK) return 0;
    snprintf(c->cwd, sizeof c->cwd, "%s", path);
    return 1;
}

int FtpGetCurrentDirectory(int hConnect, char *currentDirectory, int *length)
{
    HANDLE *c = connection(hConnect);
    if (!c || *length <= (int)strlen(c->cwd)) return 0;
    *length = sprintf(currentDirectory, "%s", c->cwd);
    return 1;
}

int FtpFindFirstFile(int hConnect, const char *searchFile, FINDDATA *findData, int flags, int context)
{
    HANDLE *c = connection(hConnect), *find;
    char path[4096], dir[4096], *listing = NULL, *line, *save;
    size_t size = 0;
    if (!c) return 0;
    const char *slash = strrchr(searchFile, '/'), *pattern = slash ? slash + 1 : searchFile;
    snprintf(dir, sizeof dir, "%.*s", slash ? (int)(slash - searchFile) + 1 : 0, searchFile);
    resolve(c, dir, path);
    FILE *f = open_memstream(&listing, &size);
    CURL *curl = request(c, path, 1);
    curl_easy_setopt(curl, CURLOPT_CUSTOMREQUEST, "MLSD");
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, f);
    int ok = curl_easy_perform(curl) == CURLE_OK;
    fclose(f);
    find = calloc(1, sizeof(HANDLE));
    for (line = ok ? strtok_r(listing, "\r\n", &save) : NULL; line; line = strtok_r(NULL, "\r\n", &save)) {
        char *name = strchr(line, ' ');
        if (!name) continue;
        *name++ = 0; /* the facts before the name */
        char *type = strcasestr(line, "type="), *size = strcasestr(line, "size="), *modify = strcasestr(line, "modify=");
        if (!strcmp(name, ".") || !strcmp(name, "..") || (type && strchr("cCpP", type[5]))) continue;
        if (*pattern && strcmp(pattern, "*.*") && fnmatch(pattern, name, 0)) continue;
        find->found = realloc(find->found, ++find->count * sizeof(FINDDATA));
        FINDDATA *e = memset(&find->found[find->count - 1], 0, sizeof(FINDDATA));
        e->attr = type && !strncasecmp(type + 5, "dir", 3) ? 16 : 128;
        uint64_t bytes = size ? strtoull(size + 5, NULL, 10) : 0;
        e->sizeHigh = bytes >> 32;
        e->sizeLow = (uint32_t)bytes;
        struct tm tm = {0};
        if (modify && sscanf(modify + 7, "%4d%2d%2d%2d%2d%2d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday,
                             &tm.tm_hour, &tm.tm_min, &tm.tm_sec) == 6) {
            tm.tm_year -= 1900;
            tm.tm_mon--;
            uint64_t ticks = ((uint64_t)timegm(&tm) + 11644473600ULL) * 10000000ULL;
            e->written.lo = (uint32_t)ticks;
            e->written.hi = ticks >> 32;
        }
        snprintf(e->name, sizeof e->name, "%s", name);
    }
    free(listing);
    if (!find->count) { free(find); return 0; }
    *findData = find->found[0];
    find->next = 1;
    return add(find);
}

int InternetFindNextFile(int hFind, FINDDATA *findData)
{
    HANDLE *find = get(hFind);
    if (!find || find->next >= find->count) return 0;
    *findData = find->found[find->next++];
    return 1;
}
