/*
 * Stand-in for two functions of Windows' user32.dll, the Windows window manager, which Mono's own
 * user32 (libMonoSupportW.so) lacks: ShowWindowAsync and SetForegroundWindow (FHMain.BringFormToFront,
 * BringMainFormToFront, Single_HandleRunningInstance). There is no Windows window manager here; the
 * program shows its forms itself before it calls them, so these only tell whether a window was named.
 * And for one function of Windows' gdi32.dll, GetDeviceCaps (MainForm.Print_GetHardMargins), which
 * Mono's gdi32 (libgdiplus) lacks: there is no printer device context here, so it describes a plain
 * A4 printer at 300 dots an inch that can print to the page's edges.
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

enum { HORZSIZE = 4, VERTSIZE = 6, HORZRES = 8, VERTRES = 10, PHYSICALOFFSETX = 112, PHYSICALOFFSETY = 113 };

short GetDeviceCaps(unsigned int hDc, unsigned short index)
{
    switch (index) {
    case HORZSIZE: return 210;          /* millimetres */
    case VERTSIZE: return 297;
    case HORZRES: return 2480;          /* dots */
    case VERTRES: return 3508;
    default: return 0;                  /* PHYSICALOFFSETX, PHYSICALOFFSETY: no unprintable margin */
    }
}
