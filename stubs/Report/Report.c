/*
 * Stands in for Report.dll, the Word-template report engine that MelviRix.ReportWrapper (066)
 * calls through P/Invoke; the engine cannot be had. Built as libReport.so, which Mono loads for
 * "Report.dll" through the dllmap in MelviRix.ReportWrapper.dll.config.
 *
 * It opens the template and saves it where the code asks, unchanged: fields are not filled
 * from the data file and no PDF is rendered (RTSaveAsPdf writes the document as it is).
 * RTUsable, the engine's licence check, answers false.
 *
 * Only the functions the code calls are here. Strings come as UTF-16 (CharSet.Unicode), and a
 * C# bool is a 4-byte int both ways.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

typedef struct
{
    unsigned char *data;
    long size;
} Report;

/* UTF-16 to UTF-8, for the file functions */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            out[o++] = c;
        else if (c < 0x800)
        {
            out[o++] = 0xC0 | (c >> 6);
            out[o++] = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            out[o++] = 0xE0 | (c >> 12);
            out[o++] = 0x80 | ((c >> 6) & 0x3F);
            out[o++] = 0x80 | (c & 0x3F);
        }
        else
        {
            out[o++] = 0xF0 | (c >> 18);
            out[o++] = 0x80 | ((c >> 12) & 0x3F);
            out[o++] = 0x80 | ((c >> 6) & 0x3F);
            out[o++] = 0x80 | (c & 0x3F);
        }
    }
    out[o] = 0;
    return out;
}

int RTUsable(const unsigned char *productData, int dataSize, const unsigned char *serialNoData, int serialNoSize)
{
    return 0;
}

int RTInitialize(int bDisplayExceptionInfo, int bDisplayWord)
{
    return 1;
}

int RTFinialize(void)
{
    return 1;
}

/* The data file the next report is filled from (not read: fields stay as they are) */
int RTSetDataFile(const uint16_t *pctszDataFile)
{
    return 1;
}

/* The template, read whole; NULL when it cannot be read */
Report *RTOpen(const uint16_t *pctszTemplateFile, const uint16_t *pctszDataPathPrefix, const uint16_t *pctszResPath)
{
    char *path = utf8(pctszTemplateFile);
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file)
        return NULL;
    Report *report = calloc(1, sizeof(Report));
    if (fseek(file, 0, SEEK_END) == 0 && (report->size = ftell(file)) >= 0 && fseek(file, 0, SEEK_SET) == 0)
    {
        report->data = malloc(report->size + 1);
        if (fread(report->data, 1, report->size, file) != (size_t)report->size)
        {
            free(report->data);
            report->data = NULL;
        }
    }
    fclose(file);
    if (!report->data)
    {
        free(report);
        return NULL;
    }
    return report;
}

int RTReplace(Report *hReport, int bUsePlainText)
{
    return hReport != NULL;
}

int RTUpdateFields(Report *hReport)
{
    return hReport != NULL;
}

int RTSaveAsDoc(Report *hReport, const uint16_t *pctszFileName)
{
    if (!hReport)
        return 0;
    char *path = utf8(pctszFileName);
    FILE *file = fopen(path, "wb");
    free(path);
    if (!file)
        return 0;
    int ok = fwrite(hReport->data, 1, hReport->size, file) == (size_t)hReport->size;
    return fclose(file) == 0 && ok;
}

int RTSaveAsPdf(Report *hReport, const uint16_t *pctszFileName)
{
    return RTSaveAsDoc(hReport, pctszFileName);
}

int RTClose(Report *hReport)
{
    if (!hReport)
        return 0;
    free(hReport->data);
    free(hReport);
    return 1;
}
