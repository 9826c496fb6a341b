using System;
using System.Runtime.InteropServices;

namespace flash_download_tool
{
    /// <summary>
    /// for the trouble that liberal .NET messed up the console program behavior due to it is too open
    /// in the sense that the console input-output redirection caused the main body never execute again
    /// </summary>
    public class ConsoleHelper
    {
        #region Native Windows Console handling for Quick Edit mode
        /// <summary>
        /// With quick edit on, clicking in the console starts a text selection, and that can block
        /// console output until the selection ends.
        /// </summary>
        private const uint ENABLE_QUICK_EDIT = 0x0040;
        private const uint ENABLE_EXTENDED_FLAGS = 0x0080;
        /// <summary>
        /// The standard-input handle: the console mode flags for quick edit apply to the input
        /// buffer.
        /// </summary>
        private const int STD_INPUT_HANDLE = -10;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll")]
        private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

        /// <summary>
        /// 啟用快速編輯模式，讓使用者可以自己選取文字 (按 Enter/Esc 會結束選取)
        /// </summary>
        public static void EnableQuickEdit()
        {
            IntPtr consoleHandle = GetStdHandle(STD_INPUT_HANDLE);
            // If the handle is not a console, for example when input is redirected, GetConsoleMode
            // fails and the mode is left unchanged.
            if (GetConsoleMode(consoleHandle, out uint consoleMode))
            {
                // Quick edit only takes effect when ENABLE_EXTENDED_FLAGS is set in the same call.
                consoleMode |= ENABLE_QUICK_EDIT | ENABLE_EXTENDED_FLAGS;
                SetConsoleMode(consoleHandle, consoleMode);
            }
        }

        /// <summary>
        /// 停用快速編輯模式 (預設安全狀態，防止使用者不小心點到文字暫停程式)
        /// </summary>
        public static void DisableQuickEdit()
        {
            IntPtr consoleHandle = GetStdHandle(STD_INPUT_HANDLE);
            if (GetConsoleMode(consoleHandle, out uint consoleMode))
            {
                // 移除快速編輯選項，但保留 ENABLE_EXTENDED_FLAGS 
                // (保留 Flags 才能讓按 Enter/Esc 最適合地結束選取狀態)
                consoleMode &= ~ENABLE_QUICK_EDIT;
                // Extended flags stay set so the cleared quick-edit bit is actually applied.
                consoleMode |= ENABLE_EXTENDED_FLAGS;
                SetConsoleMode(consoleHandle, consoleMode);
            }
        }
        #endregion
    }
}
