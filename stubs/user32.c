/* Stand-in for Windows' user32.dll, loaded by Mono as libuser32.so: the two calls that start
   dragging a borderless window. They do nothing here: moving the window is Windows' own job. */

int ReleaseCapture(void)
{
    return 1;
}

void *SendMessage(void *window, int message, int wparam, int lparam)
{
    return 0;
}
