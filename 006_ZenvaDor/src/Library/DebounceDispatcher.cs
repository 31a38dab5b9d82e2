/*
 * Runs an action once after a quiet period: each Debounce call stops any pending timer and starts
 * a new one on the given dispatcher, or else the current thread's, so only the last call in a
 * burst fires.
 */
using System;
using System.Windows.Threading;

namespace ZenvaDor.Library
{
    public class DebounceDispatcher
    {
        private DispatcherTimer timer;
        private DateTime timerStarted { get; set; } = DateTime.UtcNow.AddYears(-1);

        public void Debounce(int interval, Action<object> action, object param = null, DispatcherPriority priority = DispatcherPriority.ApplicationIdle, Dispatcher disp = null)
        {
            // kill pending timer and pending ticks
            timer?.Stop();
            timer = null;

            if (disp == null)
                disp = Dispatcher.CurrentDispatcher;

            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(interval), priority, (s, e) =>
            {
                // A tick arriving after the shared field was cleared is ignored, so the action
                // runs at most once per timer.
                if (timer == null)
                    return;

                timer?.Stop();
                timer = null;
                action.Invoke(param);
            }, disp);

            timer.Start();
        }
    }

}
