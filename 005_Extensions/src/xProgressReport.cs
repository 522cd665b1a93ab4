using System;
using System.Windows.Forms; 
using xLab.Enums;

namespace Extensions
{
    /// <summary>
    /// 控件线程安全调用扩展方法
    /// </summary>
    public static class InvokeIfRequiredExtensions
    {
        /// <summary>
        /// 设置控件属性（线程安全）
        /// </summary>
        /// <typeparam name="T">控件类型</typeparam>
        /// <param name="c">控件实例</param>
        /// <param name="act">操作动作</param>
        public static void InvokeIfRequired<T>(this T c, Action<T> act) where T : Control
        {
            // A null control is ignored and act never runs.
            if (c is null) return;

            if (c.InvokeRequired)
            {
                // Invoke blocks the calling thread until act has run on the control's UI thread.
                c.Invoke(new Action(() => { act(c); }));   
            }
            else
            {
                act(c);
            }
        }
    }

    /// <summary>
    /// 进度条扩展方法
    /// </summary>
    public static class ExtensionsProgressBar
    {
        /// <summary>
        /// 重置进度条
        /// </summary>
        /// <param name="pb_">进度条实例</param>
        /// <param name="max_">最大值</param>
        public static void Reset(this ProgressBar pb_, int max_)
        {
            // Value is cleared first so the shown bar restarts empty.
            pb_.Value = 0;
            pb_.Visible = true;
            pb_.Minimum = 0;
            pb_.Maximum = max_;
        }

        /// <summary>
        /// 根据状态更新进度条
        /// </summary>
        /// <param name="pb_">进度条实例</param>
        /// <param name="state">进度条状态</param>
        /// <param name="msg">消息文本</param>
        public static void Inc(this ProgressBar pb_, State state, string msg, long totalFiles, long filesExtracted)
        {
            // Percent done on a 0 to 100 scale, independent of Maximum. For example, 3 of 12 files
            // gives 25; no files at all give 0.
            int value = totalFiles == 0 ? 0 : (int)(((float)filesExtracted / (float)totalFiles) * 100);

            switch (state)
            {
                case State.none:
                    pb_.Value = 0;
                    break;

                case State.going:
                    // A value equal to Maximum is not written here. The full bar is left to
                    // State.complete.
                    if (value < pb_.Maximum)
                    {
                        pb_.Value = value;
                        pb_.Refresh();
                    }
                    break;

                case State.complete:
                    pb_.Value = pb_.Maximum;
                    break;
            }
        }

        /// <summary>
        /// 进度条自增（简易版）
        /// </summary>
        /// <param name="pb_">进度条实例</param>
        public static void Inc(this ProgressBar pb_)
        {
            // Stops at Maximum, so the increment never leaves the allowed range.
            if (pb_.Value < pb_.Maximum)
            {
                pb_.Value++;
                pb_.Refresh();
            }
        }

        /// <summary>
        /// 设置进度条值
        /// </summary>
        /// <param name="pb_">进度条实例</param>
        /// <param name="value_">目标值</param>
        public static void Set(this ProgressBar pb_, int value_)
        {
            // The guard tests the current Value, not value_. value_ must still lie within
            // Minimum..Maximum, or the Value setter throws ArgumentOutOfRangeException.
            if (pb_.Value < pb_.Maximum)
            {
                pb_.Value = value_;
                pb_.Refresh();
            }
        }
    }
}
