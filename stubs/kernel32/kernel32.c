/*
 * Stand-in for Windows' SetDllDirectory in kernel32.dll, which the Windows Forms tool calls first
 * thing in Main. Mono on Linux has no kernel32, so it is built to stubs/lib/libkernel32.so and
 * loaded with LD_PRELOAD. Linux finds native libraries through LD_LIBRARY_PATH, so there is no
 * search directory to set: it reports success.
 */
unsigned int SetDllDirectory(const char *path)
{
    (void)path;
    return 1;
}
