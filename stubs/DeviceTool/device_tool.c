/*
 * Stand-in for the device tools evretix_fw.exe and zaprecover.exe (no device can be had here);
 * see README.md. Built under both names. The device is the folder that the environment variable
 * RECOVERY_DEVICE_DIR names, holding its ID in the file "id".
 *   -r 32                           prints "ID: <id>"
 *   -w <vmlinux> <initrd>           copies both images into the device folder
 *   -t <ms> -f <image> <signature>  copies both images into the device folder
 * Paths may use backslashes, as the Windows tools take them. Exits nonzero when the device or an
 * image cannot be read or written.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char *device_dir(void)
{
    const char *dir = getenv("RECOVERY_DEVICE_DIR");
    return dir ? dir : "device";
}

static char *unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static int copy_to_device(const char *image)
{
    char *source = unix_path(image);
    const char *name = strrchr(source, '/') ? strrchr(source, '/') + 1 : source;
    char target[4096];
    snprintf(target, sizeof target, "%s/%s", device_dir(), name);

    FILE *in = fopen(source, "rb");
    FILE *out = in ? fopen(target, "wb") : NULL;
    if (!out) {
        fprintf(stderr, "cannot copy %s to %s\n", source, target);
        return 1;
    }
    char buffer[65536];
    size_t n;
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, out);
    fclose(in);
    printf("copied %s\n", name);
    return fclose(out) != 0;
}

int main(int argc, char **argv)
{
    if (argc == 3 && strcmp(argv[1], "-r") == 0) {
        char path[4096], id[256];
        snprintf(path, sizeof path, "%s/id", device_dir());
        FILE *file = fopen(path, "r");
        if (!file || !fgets(id, sizeof id, file)) {
            fprintf(stderr, "no device at %s\n", device_dir());
            return 1;
        }
        id[strcspn(id, "\r\n")] = '\0';
        printf("ID: %s\n", id);
        return 0;
    }
    if (argc == 4 && strcmp(argv[1], "-w") == 0)
        return copy_to_device(argv[2]) || copy_to_device(argv[3]);
    if (argc == 6 && strcmp(argv[1], "-t") == 0 && strcmp(argv[3], "-f") == 0)
        return copy_to_device(argv[4]) || copy_to_device(argv[5]);
    fprintf(stderr, "usage: -r 32 | -w <vmlinux> <initrd> | -t <ms> -f <image> <signature>\n");
    return 2;
}
