/*
 * Stand-in for two functions of Windows' user32.dll, the Windows window manager, which Mono's own
 * user32 (libMonoSupportW.so) lacks: ShowWindowAsync and SetForegroundWindow (FHMain.BringFormToFront,
 * BringMainFormToFront, Single_HandleRunningInstance). There is no Windows window manager here; the
 * program shows its forms itself before it calls them, so these only tell whether a window was named.
 * Built beside the program on Linux and mapped for it alone by its .config (src/App.Mono.config).
 */
int ShowWindowAsync(void *hWnd, int nCmdShow)
{
    return hWnd != 0;
}

int SetForegroundWindow(void *hWnd)
{
    return hWnd != 0;
}
