/*
 * Stand-in for the kernel32.dll calls of src/DownloadMetadata.cs (NTFS named streams), for Mono
 * on Linux, where no volume has named streams. It answers as Windows does for a volume without
 * them, such as a FAT drive: stream searches and stream opens fail with ERROR_NOT_SUPPORTED, and
 * the volume flags lack FILE_NAMED_STREAMS. Paths arrive as UTF-16; Mono reads errno as the last
 * Win32 error. App.config maps kernel32.dll to this library with a dllmap for Mono alone.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INSUFFICIENT_BUFFER 122
#define INVALID_HANDLE ((void *)(intptr_t)-1)

/* Converts a UTF-16 string to a new UTF-8 string; the caller frees it. */
static char *to_utf8(const uint16_t *text)
{
	size_t length = 0, out = 0;
	while (text[length]) length++;
	char *result = malloc(length * 3 + 1);
	for (size_t i = 0; i < length; i++) {
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		if (c < 0x80) result[out++] = (char)c;
		else if (c < 0x800) { result[out++] = (char)(0xC0 | c >> 6); result[out++] = (char)(0x80 | (c & 0x3F)); }
		else if (c < 0x10000) { result[out++] = (char)(0xE0 | c >> 12); result[out++] = (char)(0x80 | (c >> 6 & 0x3F)); result[out++] = (char)(0x80 | (c & 0x3F)); }
		else { result[out++] = (char)(0xF0 | c >> 18); result[out++] = (char)(0x80 | (c >> 12 & 0x3F)); result[out++] = (char)(0x80 | (c >> 6 & 0x3F)); result[out++] = (char)(0x80 | (c & 0x3F)); }
	}
	result[out] = 0;
	return result;
}

void *FindFirstStreamW(const uint16_t *path, int level, void *data, uint32_t flags)
{
	struct stat info;
	char *name = to_utf8(path);
	int exists = stat(name, &info) == 0;
	free(name);
	errno = exists ? ERROR_NOT_SUPPORTED : ERROR_FILE_NOT_FOUND;
	return INVALID_HANDLE;
}

int FindNextStreamW(void *search, void *data) { errno = ERROR_INVALID_HANDLE; return 0; }

int FindClose(void *search) { errno = ERROR_INVALID_HANDLE; return 0; }

void *CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
	errno = ERROR_NOT_SUPPORTED;
	return INVALID_HANDLE;
}

/* Length of the parent folder's path: "/a/b" gives 2 ("/a"), "/a" gives 1 ("/"). */
static size_t parent_length(const char *name, size_t length)
{
	while (length > 1 && name[length - 1] != '/') length--;
	return length > 1 ? length - 1 : 1;
}

/* Writes the mount point holding the path: the topmost folder on the same device, with a separator. */
int GetVolumePathNameW(const uint16_t *path, uint16_t *volume, uint32_t capacity)
{
	struct stat info, parent;
	char *name = to_utf8(path);
	size_t length = strlen(name);
	while (length > 1 && stat(name, &info) != 0) name[length = parent_length(name, length)] = 0;
	if (stat(name, &info) != 0) { free(name); errno = ERROR_FILE_NOT_FOUND; return 0; }
	while (length > 1) {
		size_t up = parent_length(name, length);
		char saved = name[up];
		name[up] = 0;
		int same = stat(name, &parent) == 0 && parent.st_dev == info.st_dev;
		name[up] = saved;
		if (!same) break;
		length = up;
	}
	free(name);
	/* The mount point is a prefix of the path: copy the UTF-16 units that make its first bytes. */
	size_t units = 0;
	for (size_t bytes = 0; bytes < length; units++) bytes += path[units] < 0x80 ? 1 : path[units] < 0x800 ? 2 : path[units] >= 0xD800 && path[units] < 0xE000 ? 2 : 3;
	if (units + 2 > capacity) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
	memcpy(volume, path, units * sizeof(uint16_t));
	if (length > 1) volume[units++] = '/';
	volume[units] = 0;
	return 1;
}

int GetVolumeInformationW(const uint16_t *root, uint16_t *name, uint32_t name_size, uint32_t *serial, uint32_t *maximum_component, uint32_t *flags, uint16_t *file_system, uint32_t file_system_size)
{
	struct stat info;
	char *path = to_utf8(root);
	int found = stat(path, &info) == 0;
	free(path);
	if (!found) { errno = ERROR_FILE_NOT_FOUND; return 0; }
	if (serial) *serial = (uint32_t)info.st_dev;
	if (maximum_component) *maximum_component = 255;
	if (flags) *flags = 0x00000003; /* case-sensitive and case-preserved names; no FILE_NAMED_STREAMS */
	if (name && name_size) name[0] = 0;
	if (file_system && file_system_size) file_system[0] = 0;
	return 1;
}
