/*
 * Stand-in for the main board's flasher (mmarm7isp.dll, MMARM7ISP_Download of MMARM7ISPLoader).
 * It does not touch a port: it reads the Intel HEX file, checks every record (':', hex digits,
 * length, record type 00-05, checksum; an end-of-file record must come), counts the data bytes
 * and reports progress 0..100 through the callback as if they were sent.
 * Returns 0 on success, 1 when the file cannot be opened, 2 on a bad record, 3 when the file
 * ends without an end-of-file record.
 */
#include <stdio.h>
#include <string.h>

typedef struct { int bytesDone, bytesTotal; } LoaderCallback;
typedef void (*CallbackLoader)(int progress, LoaderCallback *data);

static int hexval(const char *s)
{
    int v = 0, i;
    for (i = 0; i < 2; i++) {
        char c = s[i];
        v <<= 4;
        if (c >= '0' && c <= '9') v |= c - '0';
        else if (c >= 'A' && c <= 'F') v |= c - 'A' + 10;
        else if (c >= 'a' && c <= 'f') v |= c - 'a' + 10;
        else return -1;
    }
    return v;
}

/* Checks one line; returns its record type and sets *len, or -1 if the record is bad. */
static int record(char *line, int *len)
{
    size_t n = strcspn(line, "\r\n"), i;
    int sum = 0, b, type;

    if (line[0] != ':' || n < 11 || n % 2 == 0)
        return -1;
    for (i = 1; i < n; i += 2) {
        if ((b = hexval(line + i)) < 0)
            return -1;
        sum += b;
    }
    *len = hexval(line + 1);
    type = hexval(line + 7);
    if (n != 11 + 2 * (size_t)*len || type > 5 || (sum & 0xFF) != 0)
        return -1;
    return type;
}

int MMARM7ISP_Download(const void *settings, const char *filename, CallbackLoader callback)
{
    char line[600];
    int len, type = -1, pass;
    LoaderCallback data = { 0, 0 };
    FILE *f = fopen(filename, "r");

    (void)settings;
    if (!f)
        return 1;
    /* First pass checks the file and counts its data bytes, the second "sends" them. */
    for (pass = 0; pass < 2; pass++) {
        rewind(f);
        while (fgets(line, sizeof line, f)) {
            if ((type = record(line, &len)) < 0) {
                fclose(f);
                return 2;
            }
            if (type == 1)
                break;
            if (type == 0 && pass == 0)
                data.bytesTotal += len;
            if (type == 0 && pass == 1) {
                data.bytesDone += len;
                callback(data.bytesTotal ? 100 * data.bytesDone / data.bytesTotal : 100, &data);
            }
        }
        if (type != 1) {
            fclose(f);
            return 3;
        }
        if (pass == 0)
            callback(0, &data);
    }
    fclose(f);
    if (data.bytesTotal == 0)
        callback(100, &data);
    return 0;
}
