/*
 * Console entry point that starts either a full update or a notice-only fetch, echoes state
 * changes while the updater runs, and returns 1 on failure or 0 otherwise.
 */
using System;
using System.Threading;

namespace EltaVik
{
    /// <summary>主控台啟動：EltaVik.exe 更新；EltaVik.exe --notice 只抓公告。</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool noticeOnly = args.Length > 0 && args[0] == "--notice";
            Updater updater = new Updater(AppConfig.Load());
            string lastStatus = null, lastNotice = "";
            // Called by the updater on each state change. It prints the notice whenever the notice
            // text changes, and prints a status line only when the status string differs from the
            // last one printed, so repeated progress callbacks with the same status print nothing.
            updater.Changed = delegate
            {
                UpdateState s = updater.State;
                if (s.NoticeText != lastNotice) { lastNotice = s.NoticeText; Console.WriteLine(lastNotice); }
                // In notice-only mode, status lines are never printed.
                if (noticeOnly || s.Status == lastStatus) return;
                lastStatus = s.Status;
                Console.WriteLine(s.ShowProgress ? string.Format("{0}  {1}%", s.Status, s.Percent) : s.Status);
            };

            if (noticeOnly) updater.StartNotice();
            else updater.Start();
            while (updater.Running) Thread.Sleep(100);

            if (updater.State.Failed) Console.WriteLine(updater.State.FailureDetail);
            return updater.State.Failed ? 1 : 0;
        }
    }
}
