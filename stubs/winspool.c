/* Stand-in for the Windows print spooler (winspool.drv), so bbprint runs under Mono where there is
   none. It has only the functions that src/bbprint.cs imports. The folder named by WINSPOOL_DIR
   holds the printers: each sub-folder is one, by name. A printer's status is the number in its file
   `status`, its jobs' status the number in `jobstatus` (0 where there is no file), and each job is a
   file named after its job id, holding the bytes written to it. Strings are UTF-16, as CharSet.Unicode
   passes them; folder names are UTF-8. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define JOB_CONTROL_DELETE 5

typedef struct {
  uint16_t *pPrinterName;
  uint16_t *pServerName;
  uint32_t Attributes;
} PRINTER_INFO_4;

/* Only as far as Status, the one field that bbprint reads. */
typedef struct {
  uint32_t JobId;
  uint16_t *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
  uint32_t Status;
} JOB_INFO_1;

typedef struct {
  char folder[PATH_MAX];
  int job;
} Printer;

/* Converts size bytes from one encoding to another, returning the bytes written. */
static size_t Convert(const char *to, const char *from, char *in, size_t size, char *out, size_t room) {
  iconv_t cd = iconv_open(to, from);
  size_t left = room;
  iconv(cd, &in, &size, &out, &left);
  iconv_close(cd);
  return room - left;
}

/* The number in one of a printer's status files, 0 where there is none. */
static uint32_t ReadStatus(Printer *printer, const char *file) {
  char path[PATH_MAX];
  unsigned int status = 0;
  snprintf(path, sizeof path, "%s/%s", printer->folder, file);
  FILE *f = fopen(path, "r");
  if (f) {
    fscanf(f, "%i", &status);
    fclose(f);
  }
  return status;
}

static int IsPrinter(const struct dirent *entry) {
  return entry->d_type == DT_DIR && entry->d_name[0] != '.';
}

int OpenPrinter(const uint16_t *name, Printer **handle, void *defaults) {
  char utf8[NAME_MAX + 1];
  size_t units = 0;
  while (name[units]) units++;
  utf8[Convert("UTF-8", "UTF-16LE", (char *)name, units * 2, utf8, NAME_MAX)] = 0;
  const char *spool = getenv("WINSPOOL_DIR");
  if (!spool) return 0;
  Printer *printer = calloc(1, sizeof(Printer));
  snprintf(printer->folder, sizeof printer->folder, "%s/%s", spool, utf8);
  DIR *dir = opendir(printer->folder);
  if (!dir) {
    free(printer);
    return 0;
  }
  closedir(dir);
  *handle = printer;
  return 1;
}

int ClosePrinter(Printer *printer) {
  free(printer);
  return 1;
}

int EnumPrinters(int flags, const uint16_t *name, int level, char *buf, int size, int *needed, int *returned) {
  struct dirent **entries = NULL;
  const char *spool = getenv("WINSPOOL_DIR");
  int count = spool ? scandir(spool, &entries, IsPrinter, alphasort) : 0;
  if (count < 0) count = 0;
  /* A UTF-16 name takes at most two bytes for each byte of its UTF-8 name, plus the null; the
     array comes first and the names after it. */
  *needed = count * sizeof(PRINTER_INFO_4);
  for (int i = 0; i < count; i++) *needed += 2 * strlen(entries[i]->d_name) + 2;
  *returned = buf && size >= *needed ? count : 0;
  PRINTER_INFO_4 *info = (PRINTER_INFO_4 *)buf;
  char *text = (char *)(info + *returned);
  memset(info, 0, *returned * sizeof(PRINTER_INFO_4));
  for (int i = 0; i < *returned; i++) {
    size_t length = strlen(entries[i]->d_name);
    info[i].pPrinterName = (uint16_t *)text;
    text += Convert("UTF-16LE", "UTF-8", entries[i]->d_name, length, text, 2 * length);
    *text++ = 0;
    *text++ = 0;
  }
  for (int i = 0; i < count; i++) free(entries[i]);
  free(entries);
  return *returned == count;
}

/* Level 6 is PRINTER_INFO_6: the status alone. */
int GetPrinter(Printer *printer, int level, uint32_t *buf, int size, int *needed) {
  *needed = sizeof(uint32_t);
  if (!buf || size < *needed) return 0;
  *buf = ReadStatus(printer, "status");
  return 1;
}

int StartDocPrinter(Printer *printer, int level, void *doc) {
  char path[PATH_MAX];
  /* The job takes the lowest id that has no file yet. */
  for (int jobId = 1;; jobId++) {
    snprintf(path, sizeof path, "%s/%d", printer->folder, jobId);
    printer->job = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
    if (printer->job >= 0) return jobId;
    if (errno != EEXIST) return 0;
  }
}

int StartPagePrinter(Printer *printer) {
  return 1;
}

int WritePrinter(Printer *printer, const char *buf, int count, int *written) {
  ssize_t n = write(printer->job, buf, count);
  *written = n < 0 ? 0 : n;
  return n >= 0;
}

int EndPagePrinter(Printer *printer) {
  return 1;
}

int EndDocPrinter(Printer *printer) {
  return close(printer->job) == 0;
}

int GetJob(Printer *printer, int jobId, int level, JOB_INFO_1 *buf, int size, int *needed) {
  *needed = sizeof(JOB_INFO_1);
  if (!buf || size < *needed) return 0;
  memset(buf, 0, sizeof *buf);
  buf->JobId = jobId;
  buf->Status = ReadStatus(printer, "jobstatus");
  return 1;
}

int SetJob(Printer *printer, int jobId, int level, void *buf, int command) {
  char path[PATH_MAX];
  if (command != JOB_CONTROL_DELETE) return 0;
  snprintf(path, sizeof path, "%s/%d", printer->folder, jobId);
  return unlink(path) == 0;
}
