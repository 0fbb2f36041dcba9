/* Stand-in for Alsalor's IPC library EvberaIPC.dll. Alsalor is a desktop program that cannot be
   had here: this library does Alsalor's part of each message itself, on the real files, and keeps
   Alsalor's state as plain files in the directory it lies in:
     account   the account type: 0 not verified, 1 normal, 2 legacy (0 while it is missing)
     contacts  the addresses that have an Alsalor account, one a line
     running   there while Alsalor runs; a message fails while it is missing
     log       a line for each message that Alsalor received
   An encrypted file holds "CFOG\n", its recipients each on a line, an empty line, and then the
   contents with each byte xor 0x5A. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define MAGIC "CFOG\n"
#define KEY 0x5A

/* path of a state file, in the directory of this library */
static void state_path(char *path, size_t size, const char *name)
{
    Dl_info info;
    dladdr((void *)state_path, &info);
    const char *slash = strrchr(info.dli_fname, '/');
    snprintf(path, size, "%.*s/%s", slash ? (int)(slash - info.dli_fname) : 1, slash ? info.dli_fname : ".", name);
}

static char *read_file(const char *path, long *length)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *length = ftell(f);
    rewind(f);
    char *data = malloc(*length + 1);
    *length = fread(data, 1, *length, f);
    data[*length] = 0;
    fclose(f);
    return data;
}

static int is_running(void)
{
    char path[4096];
    state_path(path, sizeof path, "running");
    return access(path, F_OK) == 0;
}

static int account_type(void)
{
    char path[4096];
    long length;
    state_path(path, sizeof path, "account");
    char *data = read_file(path, &length);
    int type = data ? atoi(data) : 0;
    free(data);
    return type;
}

static int has_account(const char *address)
{
    char path[4096], line[1024];
    state_path(path, sizeof path, "contacts");
    FILE *f = fopen(path, "r");
    int found = 0;
    while (f && !found && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        found = strcasecmp(line, address) == 0;
    }
    if (f)
        fclose(f);
    return found;
}

/* one line: the command, then each string of the message, an empty one shown as | */
static void log_message(const char *command, char **strings, int count)
{
    char path[4096];
    state_path(path, sizeof path, "log");
    FILE *f = fopen(path, "a");
    if (!f)
        return;
    fputs(command, f);
    for (int i = 0; i < count; i++)
        fprintf(f, " %s", strings[i][0] ? strings[i] : "|");
    fputc('\n', f);
    fclose(f);
}

/* writes contents to path: behind a header with the recipients when count >= 0 */
static int write_file(const char *path, char **recipients, int count, const char *contents, long length, int xor)
{
    FILE *f = fopen(path, "wb");
    if (!f)
        return 0;
    if (count >= 0)
    {
        fputs(MAGIC, f);
        for (int i = 0; i < count; i++)
            fprintf(f, "%s\n", recipients[i]);
        fputc('\n', f);
    }
    for (long i = 0; i < length; i++)
        fputc(xor ? contents[i] ^ KEY : contents[i], f);
    return fclose(f) == 0;
}

/* the contents of an encrypted file, behind its recipients and the empty line; NULL if plain */
static const char *encrypted_contents(const char *data, long length)
{
    const char *p = data + strlen(MAGIC), *end = data + length;
    if (length < (long)strlen(MAGIC) || memcmp(data, MAGIC, strlen(MAGIC)) != 0)
        return NULL;
    while (p < end && *p != '\n')
    {
        p = memchr(p, '\n', end - p);
        if (!p)
            return NULL;
        p++;
    }
    return p < end ? p + 1 : NULL;
}

/* status of one file: 1 converted into a new file, 3 encrypted again in place, 0 left alone */
static unsigned char convert(const char *path, int encrypt, char **recipients, int count)
{
    long length;
    char *data = read_file(path, &length);
    if (!data)
        return 0;
    const char *contents = encrypted_contents(data, length);
    long contentLength = contents ? data + length - contents : 0;
    size_t pathLength = strlen(path);
    char target[4096];
    unsigned char status = 0;
    if (encrypt && contents)
    {
        status = write_file(path, recipients, count, contents, contentLength, 0) ? 3 : 0;
    }
    else if (encrypt)
    {
        snprintf(target, sizeof target, "%s.cfog", path);
        status = write_file(target, recipients, count, data, length, 1) ? 1 : 0;
    }
    else if (contents && pathLength > 5 && strcmp(path + pathLength - 5, ".cfog") == 0)
    {
        snprintf(target, sizeof target, "%.*s", (int)pathLength - 5, path);
        status = write_file(target, NULL, -1, contents, contentLength, 1) ? 1 : 0;
    }
    free(data);
    return status;
}

/* the UTF-16LE message as UTF-8, its strings still each ending in \0 */
static char *utf8_from_utf16(const unsigned char *message, unsigned int length, unsigned int *size)
{
    char *text = malloc(length / 2 * 3 + 1), *o = text;
    for (unsigned int i = 0; i + 1 < length; i += 2)
    {
        unsigned int c = message[i] | message[i + 1] << 8;
        if (c >= 0xD800 && c < 0xDC00 && i + 3 < length)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + ((message[i + 2] | message[i + 3] << 8) - 0xDC00);
            i += 2;
        }
        if (c < 0x80)
            *o++ = c;
        else if (c < 0x800)
            *o++ = 0xC0 | c >> 6;
        else if (c < 0x10000)
            *o++ = 0xE0 | c >> 12;
        else
            *o++ = 0xF0 | c >> 18;
        for (int shift = c < 0x80 ? -6 : c < 0x800 ? 0 : c < 0x10000 ? 6 : 12; shift >= 0; shift -= 6)
            *o++ = 0x80 | (c >> shift & 0x3F);
    }
    *size = o - text;
    *o = 0;
    return text;
}

/* the Windows permission to bring Alsalor's window to the front: nothing to do here */
void EVBERA_AllowAlsalorSetForegroundWindow(void)
{
}

int EVBERA_StartAlsaLorProcess(void)
{
    char path[4096];
    state_path(path, sizeof path, "running");
    FILE *f = fopen(path, "w");
    return f && fclose(f) == 0;
}

int EVBERA_SendIpcMessage(const unsigned char *message, unsigned int length, unsigned char *answer, unsigned int answerSize)
{
    if (!is_running())
        return 0;

    unsigned int size;
    char *text = utf8_from_utf16(message, length, &size);
    char **strings = malloc((size + 1) * sizeof(char *));
    int count = 0, ok = 1;
    for (char *p = text; p < text + size; p += strlen(p) + 1)
        strings[count++] = p;

    char command[16] = "";
    if (count > 0 && (strncmp(strings[0], "Enc", 3) == 0 || strncmp(strings[0], "Dec", 3) == 0))
    {
        /* Enc or Dec, perhaps Send_Files, then the recipients and the files, each list ending in an empty string */
        int encrypt = strings[0][0] == 'E';
        int prefix = strncmp(strings[0] + 3, "Send_Files", 10) == 0 ? 13 : 3;
        snprintf(command, sizeof command, "%.*s", prefix, strings[0]);
        strings[0] += prefix;
        log_message(command, strings, count);

        int recipients = 0, allKnown = 1;
        for (; recipients < count && strings[recipients][0]; recipients++)
            allKnown &= !encrypt || has_account(strings[recipients]);
        char **files = strings + recipients + 1;
        for (unsigned int i = 0; files + i < strings + count && files[i][0] && i < answerSize; i++)
            answer[i] = allKnown ? convert(files[i], encrypt, strings, recipients) : 2;
    }
    else if (count > 0 && strcmp(strings[0], "GetUpradeAccountType") == 0)
    {
        log_message(strings[0], NULL, 0);
        if (answerSize > 0)
            answer[0] = 1;
        if (answerSize > 1)
            answer[1] = account_type();
    }
    else if (count > 0 && strcmp(strings[0], "Show About") == 0)
    {
        /* the About window is Alsalor's own: the log line tells that it was shown */
        log_message(strings[0], NULL, 0);
    }
    else
    {
        ok = 0;
    }

    free(strings);
    free(text);
    return ok;
}
