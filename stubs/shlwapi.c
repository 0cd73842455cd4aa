/*
 * Stand-in for StrFormatByteSize of Windows' Shlwapi.dll, as AgentCore.UtilsPInvoke declares it.
 * Built as libShlwapi.so beside AgentCore.dll; Mono finds it for "Shlwapi.dll" and passes the
 * buffer as UTF-8. The size is written in bytes below 1 KB, else in KB, MB or GB with three
 * significant digits, for example "532 bytes", "1.20 KB", "15.3 MB".
 */
#include <stdint.h>
#include <stdio.h>

/* Returns the buffer, or 0 when the text does not fit in buffer_size characters. */
int64_t StrFormatByteSize(int64_t file_size, char *buffer, int buffer_size)
{
    static const char *units[] = { "KB", "MB", "GB" };
    int n;
    if (buffer == NULL || buffer_size < 1)
        return 0;
    if (file_size < 1024) {
        n = snprintf(buffer, (size_t)buffer_size, "%lld bytes", (long long)file_size);
    } else {
        double value = (double)file_size / 1024;
        int unit = 0;
        while (value >= 1024 && unit < 2) {
            value /= 1024;
            unit++;
        }
        int decimals = value < 10 ? 2 : value < 100 ? 1 : 0;
        n = snprintf(buffer, (size_t)buffer_size, "%.*f %s", decimals, value, units[unit]);
    }
    if (n < 0 || n >= buffer_size) {
        buffer[0] = 0;
        return 0;
    }
    return (int64_t)(intptr_t)buffer;
}
