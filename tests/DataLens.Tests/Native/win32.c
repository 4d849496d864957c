/* Test double, built only off Windows: the three kernel32/shell32 exports that
   Background.Enter and RecycleBin.Query call, so Scanner and the cleanup
   catalogue run here. The thread keeps its priority and the bin reads as empty. */
void *GetCurrentThread(void) { return (void *)-2; }
int SetThreadPriority(void *thread, int priority) { return 1; }
int SHQueryRecycleBin(const void *root, void *info) { return 1; }
