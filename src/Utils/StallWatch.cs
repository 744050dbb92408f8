/*
 * Detects a step that has stopped making progress. Callers report progress with a step name and
 * their own clock, and poll Check. WaitingForUser pauses detection, and one lock guards all state.
 */
using System;

namespace PrinterAutoInstaller.Utils
{
    public class StallWatch
    {
        private readonly TimeSpan _threshold;
        private readonly object _lock = new object();
        private DateTime _lastProgress;
        private string _step = "";
        private string _reportedStep;
        private bool _waitingForUser;

        public StallWatch(TimeSpan threshold, DateTime now)
        {
            _threshold = threshold;
            _lastProgress = now;
        }

        public string CurrentStep
        {
            get { lock (_lock) return _step; }
        }

        public void Progress(string step, DateTime now)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(step) && step != _step)
                {
                    _step = step;
                    // A new step name clears the report flag, so the new step can be reported.
                    _reportedStep = null;
                }
                _lastProgress = now;
            }
        }

        public void WaitingForUser(bool waiting, DateTime now)
        {
            lock (_lock)
            {
                _waitingForUser = waiting;
                // Resetting the clock keeps time spent waiting out of the idle count once waiting
                // ends.
                _lastProgress = now;
            }
        }

        public int Check(DateTime now)
        {
            lock (_lock)
            {
                if (_waitingForUser)
                    return 0;

                TimeSpan idle = now - _lastProgress;
                if (idle < _threshold)
                    return 0;

                // Each step is reported at most once until Progress names a different step.
                if (_reportedStep == _step)
                    return 0;

                _reportedStep = _step;
                // A 30 s idle gives 0.5 minutes, which casts to 0 and is raised to 1.
                return Math.Max(1, (int)idle.TotalMinutes);
            }
        }
    }
}
