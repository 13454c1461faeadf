/* Stand-in for user32.dll, built as libuser32.so beside the exe. No shutdown is ever under way,
   so GetSystemMetrics answers 0 (the only index called is SM_SHUTTINGDOWN). */
int GetSystemMetrics(int index) {
    (void)index;
    return 0;
}
