/* Stand-in for the Windows user32 library under Mono (built as libuser32.so beside the exe).
 * Under Mono there are no Win32 windows: FindWindow finds none, GetWindow and SendMessage do nothing. */

int FindWindow(const char *class_name, const char *window_name)
{
    return 0;
}

int GetWindow(int hwnd, int cmd)
{
    return 0;
}

int SendMessage(int hwnd, int msg, int wparam, int lparam)
{
    return 0;
}
