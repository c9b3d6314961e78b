/* Stand-in for Windows' user32.dll under Mono, which has none: Programm.Main calls only
 * SetProcessDPIAware. Linux has no per-process DPI awareness to declare, so it reports success. */
int SetProcessDPIAware(void)
{
    return 1;
}
