/*
 * Debounces icon reloads: a change arms a 0.35 s deadline that TryConsume polls, and failures can
 * re-arm it up to three times with an extra 0.65 s delay.
 */
namespace AutoMapPins.Icons
{
    internal sealed class IconReloadThrottle
    {
        private bool _pending;
        private float _deadline;
        private int _retriesRemaining;

        internal void ScheduleChange(float now)
        {
            _retriesRemaining = 3;
            Schedule(now);
        }

        internal bool RetryAfterFailure(float now)
        {
            if (_retriesRemaining <= 0) return false;
            _retriesRemaining--;
            // The retry deadline is now + 0.65 + 0.35, so a failure at 10.0 gives a deadline of
            // 11.0.
            Schedule(now + 0.65f);
            return true;
        }

        internal void Schedule(float now)
        {
            _pending = true;
            _deadline = now + 0.35f;
        }

        internal bool TryConsume(float now)
        {
            if (!_pending || now < _deadline) return false;
            _pending = false;
            return true;
        }

        internal void Clear()
        {
            _pending = false;
            _retriesRemaining = 0;
        }
    }
}
