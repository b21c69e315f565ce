/*
 * Two plain data holders describe a game client: GameProcessInfo keeps the live window handle and
 * Process object, while CachedCharacterRecord stores the handle as a long and holds no Process.
 */
using System;
using System.Diagnostics;

namespace Dashboard.Services
{
    public class GameProcessInfo
    {
        public int Pid { get; set; }
        public IntPtr HWnd { get; set; }
        public string WindowTitle { get; set; }
        public string ProcessName { get; set; }
        public Process? Process { get; set; }
    }

    public class CachedCharacterRecord
    {
        public int Pid { get; set; }
        public long HWnd { get; set; }
        public string WindowTitle { get; set; }
        public string ProcessName { get; set; }
    }

}
