/* Stand-in for the serial ports that kernel32.dll opens on Windows, so bbprint runs under Mono where
   there are none. It has only the four functions that src/bbprint.cs imports. The port \\.\COMn is
   the file COMn in the folder named by COMPORT_DIR, which must already exist; the bytes written to
   the port are appended to it. The handle is the file descriptor. */
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((intptr_t)-1)

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template) {
  char port[16];
  char path[PATH_MAX];
  const char *folder = getenv("COMPORT_DIR");
  int i = 0;
  /* bbprint names only \\.\COM plus digits, all ASCII; the prefix is skipped. */
  for (name += 4; name[i] && i < (int)sizeof port - 1; i++) port[i] = (char)name[i];
  port[i] = 0;
  if (!folder) return INVALID_HANDLE_VALUE;
  snprintf(path, sizeof path, "%s/%s", folder, port);
  int fd = open(path, O_WRONLY | O_APPEND);
  return fd < 0 ? INVALID_HANDLE_VALUE : fd;
}

int SetCommTimeouts(intptr_t handle, void *timeouts) {
  return 1;
}

int WriteFile(intptr_t handle, const char *buf, int count, int *written, void *overlapped) {
  ssize_t n = write((int)handle, buf, count);
  *written = n < 0 ? 0 : n;
  return n >= 0;
}

int FlushFileBuffers(intptr_t handle) {
  return fsync((int)handle) == 0;
}
