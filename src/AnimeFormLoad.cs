/*
 * Grows a form from a small square at the centre of its screen's working area to its own size
 * while fading it in, over about a second. Start records the target size and centred position,
 * shrinks and hides the form, and starts a UI timer. Each tick turns wall-clock time into eased
 * progress, then resizes, recentres and sets opacity; the last tick snaps to the recorded target
 * and tears the timer down. All state lives in static fields shared by the two methods.
 */
using System;
using System.Windows.Forms;

namespace RegisTrace_v2
{
    /// <summary>극적인 폼 등장 애니메이션.</summary>
    public static class AnimeFormLoad
    {
        private const int DURATION_MS = 1050;
        private const int TIMER_INTERVAL_MS = 16;
        private const int START_SIZE_PX = 6;

        private static Form _form;
        private static System.Windows.Forms.Timer _timer;
        private static int _targetWidth;
        private static int _targetHeight;
        private static int _targetLeft;
        private static int _targetTop;
        private static DateTime _startTime;

        /// <summary>
        /// Shared static state means one animation at a time; calling again before the previous one
        /// finishes ends that one at its final size and position first.
        /// </summary>
        public static void Start(Form form)
        {
            if (form == null) return;
            if (_timer != null)
            {
                // A start time of MinValue makes the next tick's elapsed time exceed the duration,
                // so that tick takes its finishing branch and stops and disposes the old timer.
                _startTime = DateTime.MinValue;
                OnTimerTick(_timer, EventArgs.Empty);
            }
            _form = form;
            // The target size must be read before the form is shrunk below.
            _targetWidth = form.Width;
            _targetHeight = form.Height;
            var screen = Screen.FromControl(form);
            int centerX = screen.WorkingArea.Left + screen.WorkingArea.Width / 2;
            int centerY = screen.WorkingArea.Top + screen.WorkingArea.Height / 2;
            _targetLeft = centerX - _targetWidth / 2;
            _targetTop = centerY - _targetHeight / 2;

            // Manual placement keeps the Left and Top set here from being replaced by the form's
            // default start position.
            form.StartPosition = FormStartPosition.Manual;
            form.Width = START_SIZE_PX;
            form.Height = START_SIZE_PX;
            form.Left = centerX - START_SIZE_PX / 2;
            form.Top = centerY - START_SIZE_PX / 2;
            form.Opacity = 0;
            _startTime = DateTime.Now;

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = TIMER_INTERVAL_MS;
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        private static void OnTimerTick(object sender, EventArgs e)
        {
            // Progress comes from elapsed wall-clock time rather than a tick count, so late ticks
            // don't stretch the animation, and it is clamped at 1.
            double elapsedMs = (DateTime.Now - _startTime).TotalMilliseconds;
            double progress = Math.Min(elapsedMs / DURATION_MS, 1.0);
            // ease-out: 시작은 가파르고 끝은 완만.
            double ease = 1 - Math.Pow(1 - progress, 3);

            // For example, a target width of 806 at progress 0.5 gives ease 0.875 and width 6 +
            // 800 × 0.875 = 706.
            int w = (int)(START_SIZE_PX + (_targetWidth - START_SIZE_PX) * ease);
            int h = (int)(START_SIZE_PX + (_targetHeight - START_SIZE_PX) * ease);
            _form.Width = w;
            _form.Height = h;
            var screen = Screen.FromControl(_form);
            int centerX = screen.WorkingArea.Left + screen.WorkingArea.Width / 2;
            int centerY = screen.WorkingArea.Top + screen.WorkingArea.Height / 2;
            _form.Left = centerX - w / 2;
            _form.Top = centerY - h / 2;
            _form.Opacity = ease;

            if (progress >= 1.0)
            {
                // Final values come from the fields set in Start, so no rounding from the eased
                // steps is left behind.
                _form.Width = _targetWidth;
                _form.Height = _targetHeight;
                _form.Left = _targetLeft;
                _form.Top = _targetTop;
                _form.Opacity = 1;
                _timer.Stop();
                _timer.Tick -= OnTimerTick;
                _timer.Dispose();
                // Clearing the fields lets a later Start see that no animation is running.
                _timer = null;
                _form = null;
            }
        }
    }
}
