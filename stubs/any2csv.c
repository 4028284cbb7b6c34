/*
 * Stand-in for the native any2csv.dll, outside code that cannot be had here. The build compiles it
 * into libany2csv.so beside the assemblies that run.
 *
 * any2csv cuts each line of inFile into the fixed-width fields described by fmtFile (one field a
 * line: NAME START LENGTH, START counted from 1) and writes outDir/outName: a first line of the
 * field names, then one line per non-empty input line, fields trimmed of spaces and joined with ';'.
 * It returns 0 on success, non-zero when a file cannot be read or written, the format holds no
 * field, or an input line is shorter than the record. A UTF-8 byte order mark at the start of the
 * input is skipped: under Mono, Encoding.Default (used by FormatANO) writes one, where Windows writes
 * plain ANSI text.
 */
#include <stdio.h>
#include <string.h>

#define MAX_FIELDS 64
#define MAX_LINE 8192

/* Copies a Windows-style path, turning each '\' into '/'. */
static void unix_path(char *dest, const char *src)
{
    snprintf(dest, MAX_LINE, "%s", src);
    for (; *dest; dest++)
        if (*dest == '\\')
            *dest = '/';
}

int any2csv(const char *inFile, const char *outName, const char *outDir, const char *fmtFile)
{
    char path[MAX_LINE], line[MAX_LINE], names[MAX_FIELDS][64];
    int starts[MAX_FIELDS], lengths[MAX_FIELDS], count = 0, record = 0, result = 0, i;
    FILE *in, *out;

    unix_path(path, fmtFile);
    if (!(in = fopen(path, "r")))
        return 1;
    while (count < MAX_FIELDS && fgets(line, sizeof line, in))
        if (sscanf(line, "%63s %d %d", names[count], &starts[count], &lengths[count]) == 3
            && starts[count] > 0 && lengths[count] > 0) {
            if (starts[count] + lengths[count] - 1 > record)
                record = starts[count] + lengths[count] - 1;
            count++;
        }
    fclose(in);
    if (count == 0)
        return 2;

    unix_path(path, inFile);
    if (!(in = fopen(path, "r")))
        return 3;
    if (!(fgets(line, 4, in) && strcmp(line, "\xEF\xBB\xBF") == 0))
        rewind(in);
    snprintf(line, sizeof line, "%s/%s", outDir, outName);
    unix_path(path, line);
    if (!(out = fopen(path, "w"))) {
        fclose(in);
        return 4;
    }
    for (i = 0; i < count; i++)
        fprintf(out, "%s%s", i ? ";" : "", names[i]);
    fputc('\n', out);

    while (fgets(line, sizeof line, in)) {
        size_t size = strcspn(line, "\n");
        if (size > 0 && line[size - 1] == '\r')
            size--;
        if (size == 0)
            continue;
        if ((int)size < record) {
            result = 5;
            break;
        }
        for (i = 0; i < count; i++) {
            const char *field = line + starts[i] - 1;
            int length = lengths[i];
            while (length > 0 && *field == ' ')
                field++, length--;
            while (length > 0 && field[length - 1] == ' ')
                length--;
            fprintf(out, "%s%.*s", i ? ";" : "", length, field);
        }
        fputc('\n', out);
    }
    fclose(in);
    fclose(out);
    return result;
}
