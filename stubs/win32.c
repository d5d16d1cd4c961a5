/* Stand-in for Windows' kernel32.dll and user32.dll: the two calls Program declares.
   There is no console window to hide here; each returns 0. */
void *GetConsoleWindow(void) { return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
