/*
 * Win32 modifier flags and message id for RegisterHotKey and WM_HOTKEY, with NOREPEAT as
 * MOD_NOREPEAT, plus display markers for true and false.
 */
namespace ValvaRio
{
    public static class HotkeyConstants
    {
        public const int NOMOD = 0x0000;
        public const int ALT = 0x0001;
        public const int CTRL = 0x0002;
        public const int SHIFT = 0x0004;
        public const int WIN = 0x0008;
        public const int REPEAT = 0x0000;
        public const int NOREPEAT = 0x4000;
        public const int WM_HOTKEY_MSG_ID = 0x0312;
        public static string TRUE = "X";
        public static string FALSE = "-";
    }
}
