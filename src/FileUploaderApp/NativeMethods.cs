namespace FileUploaderApp
{
    internal static class NativeMethods
    {
        // A private window message (WM_APP range) that asks the running instance to show its window.
        public const int WM_SHOWME = 0x8000 + 1;
    }
}
