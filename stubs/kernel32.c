/* Stand-in for the Windows session API of kernel32.dll, which Mono does not have.
 * Under Mono, Process.SessionId is 0 for every process, so the active console session is 0. */
unsigned int WTSGetActiveConsoleSessionId(void)
{
    return 0;
}
