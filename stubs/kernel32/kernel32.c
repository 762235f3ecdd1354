/* Stand-in for the two calls that IpcClient makes to Windows' kernel32.dll, CallNamedPipe and GetLastError,
 * so that the library runs on Linux: a pipe name stands for the abstract unix socket of the same name.
 * kernel32.targets builds it as kernel32.dll.so, the file that .NET loads for DllImport("kernel32.dll"). */
#include <errno.h>
#include <stddef.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <sys/un.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_BROKEN_PIPE 109
#define ERROR_SEM_TIMEOUT 121
#define ERROR_MORE_DATA 234

static __thread unsigned int last_error;

static int fail(int fd, unsigned int error)
{
    close(fd);
    last_error = error;
    return 0;
}

static unsigned int read_error(void)
{
    return errno == EAGAIN || errno == EWOULDBLOCK ? ERROR_SEM_TIMEOUT : ERROR_BROKEN_PIPE;
}

int CallNamedPipe(const char *lpNamedPipeName, const void *lpInBuffer, unsigned int nInBufferSize,
                  void *lpOutBuffer, unsigned int nOutBufferSize, unsigned int *lpBytesRead, unsigned int nTimeOut)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    struct timeval timeout = { .tv_sec = nTimeOut / 1000, .tv_usec = nTimeOut % 1000 * 1000 };
    size_t length = strlen(lpNamedPipeName);
    unsigned int done;
    ssize_t n;
    char more;
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);

    *lpBytesRead = 0;
    if (length >= sizeof addr.sun_path)
        return fail(fd, ERROR_FILE_NOT_FOUND);
    memcpy(addr.sun_path + 1, lpNamedPipeName, length);
    if (connect(fd, (struct sockaddr *)&addr, offsetof(struct sockaddr_un, sun_path) + 1 + length) < 0)
        return fail(fd, ERROR_FILE_NOT_FOUND);
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);

    for (done = 0; done < nInBufferSize; done += n)
        if ((n = send(fd, (const char *)lpInBuffer + done, nInBufferSize - done, MSG_NOSIGNAL)) < 0)
            return fail(fd, ERROR_BROKEN_PIPE);

    for (done = 0; done < nOutBufferSize; done += n) {
        if ((n = recv(fd, (char *)lpOutBuffer + done, nOutBufferSize - done, 0)) < 0)
            return fail(fd, read_error());
        if (n == 0)
            break;
    }
    *lpBytesRead = done;
    if (done == nOutBufferSize && (n = recv(fd, &more, 1, 0)) != 0)
        return fail(fd, n > 0 ? ERROR_MORE_DATA : read_error());
    close(fd);
    return 1;
}

unsigned int GetLastError(void)
{
    return last_error;
}
