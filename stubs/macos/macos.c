/*
 * Stand-in for the macOS native functions (ApplicationServices, CoreFoundation) that
 * Plugins.Mac.FoundationFunctions calls. It reads the JSON state file named by
 * MACOS_STANDIN_STATE (or by macos_standin_set_state_path). Every returned object is a
 * malloc'd UTF-8 string that CFRelease frees: "app:<pid>", "win:<title>", a title, or the
 * window list as a JSON array. macos_standin_live_objects counts those not yet released.
 */
#include <ctype.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define kAXErrorNoValue -25212

static pthread_mutex_t _pathLock = PTHREAD_MUTEX_INITIALIZER;
static int _pathSet;
static char *_statePath;

/* Tests set MACOS_STANDIN_STATE in-process, which getenv does not see, so the managed side passes it here. */
void macos_standin_set_state_path(const char *path)
{
    pthread_mutex_lock(&_pathLock);
    free(_statePath);
    _statePath = path ? strdup(path) : NULL;
    _pathSet = 1;
    pthread_mutex_unlock(&_pathLock);
}

/* The whole state file, NUL-terminated, or NULL when there is none. */
static char *read_state(struct timespec *mtime)
{
    pthread_mutex_lock(&_pathLock);
    const char *path = _pathSet ? _statePath : getenv("MACOS_STANDIN_STATE");
    int fd = path ? open(path, O_RDONLY) : -1;
    pthread_mutex_unlock(&_pathLock);
    struct stat st;
    if (fd < 0)
    {
        return NULL;
    }
    if (fstat(fd, &st) != 0)
    {
        close(fd);
        return NULL;
    }
    char *text = malloc(st.st_size + 1);
    ssize_t n, length = 0;
    while (length < st.st_size && (n = read(fd, text + length, st.st_size - length)) > 0)
    {
        length += n;
    }
    text[length] = 0;
    close(fd);
    if (mtime)
    {
        *mtime = st.st_mtim;
    }
    return text;
}

/* A small JSON reader for the state file's known shape. Each function takes NULL and returns NULL on bad input. */

static const char *skip_ws(const char *p)
{
    while (p && (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r'))
    {
        p++;
    }
    return p;
}

/* p at the opening quote; returns the position after the closing quote. */
static const char *skip_string(const char *p)
{
    if (!p || *p != '"')
    {
        return NULL;
    }
    for (p++; *p != '"'; p++)
    {
        if (!*p)
        {
            return NULL;
        }
        if (*p == '\\')
        {
            p++;
            if (*p == 'u')
            {
                for (int i = 1; i <= 4; i++)
                {
                    if (!isxdigit((unsigned char)p[i]))
                    {
                        return NULL;
                    }
                }
                p += 4;
            }
            else if (!*p)
            {
                return NULL;
            }
        }
    }
    return p + 1;
}

static const char *skip_value(const char *p)
{
    p = skip_ws(p);
    if (!p || !*p)
    {
        return NULL;
    }
    if (*p == '"')
    {
        return skip_string(p);
    }
    if (*p == '{' || *p == '[')
    {
        int depth = 0;
        do
        {
            if (*p == '"')
            {
                p = skip_string(p);
                if (!p)
                {
                    return NULL;
                }
                continue;
            }
            if (!*p)
            {
                return NULL;
            }
            if (*p == '{' || *p == '[')
            {
                depth++;
            }
            else if (*p == '}' || *p == ']')
            {
                depth--;
            }
            p++;
        } while (depth > 0);
        return p;
    }
    while (*p && !strchr(",}] \t\r\n", *p))
    {
        p++;
    }
    return p;
}

/* obj at '{'; returns the value of key, or NULL when absent. */
static const char *find_key(const char *obj, const char *key)
{
    obj = skip_ws(obj);
    if (!obj || *obj != '{')
    {
        return NULL;
    }
    const char *p = skip_ws(obj + 1);
    size_t length = strlen(key);
    while (p && *p == '"')
    {
        const char *end = skip_string(p);
        const char *value = skip_ws(end);
        if (!value || *value != ':')
        {
            return NULL;
        }
        value = skip_ws(value + 1);
        if ((size_t)(end - p - 2) == length && strncmp(p + 1, key, length) == 0)
        {
            return value;
        }
        p = skip_ws(skip_value(value));
        if (p && *p == ',')
        {
            p = skip_ws(p + 1);
        }
    }
    return NULL;
}

/* p at '[' or just after an element; returns the next element, or NULL at the end. */
static const char *next_element(const char *p)
{
    p = skip_ws(p);
    if (!p || (*p != '[' && *p != ','))
    {
        return NULL;
    }
    p = skip_ws(p + 1);
    return *p == ']' || !*p ? NULL : p;
}

static double read_number(const char *p)
{
    return p && (*p == '-' || isdigit((unsigned char)*p)) ? strtod(p, NULL) : 0;
}

static unsigned hex4(const char *p)
{
    char digits[5] = { p[0], p[1], p[2], p[3], 0 };
    return (unsigned)strtoul(digits, NULL, 16);
}

static char *put_utf8(char *o, unsigned c)
{
    if (c < 0x80)
    {
        *o++ = (char)c;
    }
    else if (c < 0x800)
    {
        *o++ = (char)(0xC0 | c >> 6);
        *o++ = (char)(0x80 | (c & 0x3F));
    }
    else if (c < 0x10000)
    {
        *o++ = (char)(0xE0 | c >> 12);
        *o++ = (char)(0x80 | (c >> 6 & 0x3F));
        *o++ = (char)(0x80 | (c & 0x3F));
    }
    else
    {
        *o++ = (char)(0xF0 | c >> 18);
        *o++ = (char)(0x80 | (c >> 12 & 0x3F));
        *o++ = (char)(0x80 | (c >> 6 & 0x3F));
        *o++ = (char)(0x80 | (c & 0x3F));
    }
    return o;
}

/* The unescaped UTF-8 text of the JSON string at p (malloc'd), or NULL when p is not a string. */
static char *read_string(const char *p)
{
    const char *end = skip_string(p);
    if (!end)
    {
        return NULL;
    }
    char *text = malloc(end - p), *o = text;
    for (p++; *p != '"'; p++)
    {
        if (*p != '\\')
        {
            *o++ = *p;
            continue;
        }
        switch (*++p)
        {
        case 'b': *o++ = '\b'; break;
        case 'f': *o++ = '\f'; break;
        case 'n': *o++ = '\n'; break;
        case 'r': *o++ = '\r'; break;
        case 't': *o++ = '\t'; break;
        case 'u':
        {
            unsigned c = hex4(p + 1);
            p += 4;
            if (c >= 0xD800 && c < 0xDC00 && p[1] == '\\' && p[2] == 'u' && hex4(p + 3) >= 0xDC00 && hex4(p + 3) < 0xE000)
            {
                c = 0x10000 + ((c - 0xD800) << 10) + (hex4(p + 3) - 0xDC00);
                p += 6;
            }
            o = put_utf8(o, c);
            break;
        }
        default: *o++ = *p;
        }
    }
    *o = 0;
    return text;
}

struct buffer
{
    char *text;
    size_t length, capacity;
};

static void append(struct buffer *b, const char *text, size_t length)
{
    if (b->length + length + 1 > b->capacity)
    {
        b->capacity = (b->length + length + 1) * 2;
        b->text = realloc(b->text, b->capacity);
    }
    memcpy(b->text + b->length, text, length);
    b->length += length;
    b->text[b->length] = 0;
}

static void append_text(struct buffer *b, const char *text)
{
    append(b, text, strlen(text));
}

/* Appends the JSON string at p as written; returns 0 when p is not a complete string. */
static int append_string(struct buffer *b, const char *p)
{
    const char *end = skip_string(p);
    if (end)
    {
        append(b, p, end - p);
    }
    return end != NULL;
}

static int _liveObjects;

int macos_standin_live_objects(void)
{
    return __atomic_load_n(&_liveObjects, __ATOMIC_SEQ_CST);
}

/* Counts an object handed to the caller, who releases it with CFRelease. */
static void *hand_out(void *object)
{
    __atomic_add_fetch(&_liveObjects, 1, __ATOMIC_SEQ_CST);
    return object;
}

void *AXUIElementCreateApplication(int pid)
{
    char *element = malloc(16);
    snprintf(element, 16, "app:%d", pid);
    return hand_out(element);
}

/* The frontmost application's element has a focused window when the state has a focusedWindowTitle. */
int AXUIElementCopyAttributeValue(void *element, void *attribute, void **value)
{
    const char *e = element, *a = attribute;
    *value = NULL;
    if (strncmp(e, "app:", 4) == 0 && strcmp(a, "AXFocusedWindow") == 0)
    {
        char *state = read_state(NULL);
        const char *pid = find_key(find_key(state, "frontmostApplication"), "pid");
        char *title = read_string(find_key(state, "focusedWindowTitle"));
        if (title && pid && (int)read_number(pid) == atoi(e + 4))
        {
            char *window = malloc(strlen(title) + 5);
            strcpy(window, "win:");
            strcat(window, title);
            *value = hand_out(window);
        }
        free(title);
        free(state);
    }
    else if (strncmp(e, "win:", 4) == 0 && strcmp(a, "AXTitle") == 0)
    {
        *value = hand_out(strdup(e + 4));
    }
    return *value ? 0 : kAXErrorNoValue;
}

void CFRelease(void *object)
{
    __atomic_sub_fetch(&_liveObjects, 1, __ATOMIC_SEQ_CST);
    free(object);
}

/* The state's windows, front to back, as [{"kCGWindowLayer":0,"kCGWindowName":"...","kCGWindowOwnerName":"..."}]. */
void *CGWindowListCopyWindowInfo(uint32_t option, uint32_t relativeToWindow)
{
    struct buffer list = { 0 };
    char number[16];
    char *state = read_state(NULL);
    append_text(&list, "[");
    for (const char *w = next_element(find_key(state, "windows")); w; w = next_element(skip_value(w)))
    {
        const char *name = find_key(w, "name"), *owner = find_key(w, "owner");
        snprintf(number, sizeof number, "%d", (int)read_number(find_key(w, "layer")));
        append_text(&list, list.length > 1 ? ",{\"kCGWindowLayer\":" : "{\"kCGWindowLayer\":");
        append_text(&list, number);
        if (skip_string(name))
        {
            append_text(&list, ",\"kCGWindowName\":");
            append_string(&list, name);
        }
        append_text(&list, ",\"kCGWindowOwnerName\":");
        if (!append_string(&list, owner))
        {
            append_text(&list, "\"\"");
        }
        append_text(&list, "}");
    }
    append_text(&list, "]");
    free(state);
    return hand_out(list.text);
}

/* secondsSinceLastInput is as of the file's last write, so an untouched file means growing idle time. */
double CGEventSourceSecondsSinceLastEventType(int stateId, uint32_t eventType)
{
    struct timespec mtime, now;
    char *state = read_state(&mtime);
    if (!state)
    {
        return 0;
    }
    clock_gettime(CLOCK_REALTIME, &now);
    double seconds = read_number(find_key(state, "secondsSinceLastInput"))
        + (now.tv_sec - mtime.tv_sec) + (now.tv_nsec - mtime.tv_nsec) / 1e9;
    free(state);
    return seconds;
}
