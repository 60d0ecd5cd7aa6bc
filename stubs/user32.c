/* Stand-in on Linux for the Windows DLL user32.dll: only DestroyIcon, which TimerForm calls.
   Under Mono an icon handle is a libgdiplus image, so it is freed with GdipDisposeImage. */
extern int GdipDisposeImage(void *image);

int DestroyIcon(void *hIcon) {
	return GdipDisposeImage(hIcon) == 0;
}
