/*
 * Tracks an integer that reaches a requested value only after a fixed delay in milliseconds, and
 * reports the switch progress so callers can blend between the old and new values.
 */
namespace SelroBex
{
    // A value that moves to a wanted value over a fixed time
    public class DelayedValue
    {
        private int value;
        private int wanted;
        private int next;
        private int elapsed;
        private int switchTime;

        public DelayedValue(int initial, int switchMs)
        {
            switchTime = switchMs;
            SetValue(initial);
        }

        public void SetValue(int v)
        {
            value = v;
            wanted = v;
            next = v;
            elapsed = 0;
        }

        /// <summary>
        /// Each request is stored in next. A change already under way completes only after
        /// switchTime milliseconds have accumulated, and only then does wanted take the latest
        /// request. Example with switchTime 100 starting at 0: tick(5, 10) sets wanted to 5, and
        /// ten further ticks of 10 ms make the value 5.
        /// </summary>
        public void tick(int requested, int ms)
        {
            next = requested;
            if (value != wanted)
            {
                elapsed += ms;
                if (elapsed < switchTime)
                    return;
                value = wanted;
            }
            elapsed = 0;
            wanted = next;
        }

        public bool isSwitching()
        {
            return value != wanted;
        }

        public int Value()
        {
            return value;
        }

        public int WantedValue()
        {
            return wanted;
        }

        public int NextWantedValue()
        {
            return next;
        }

        public float weight()
        {
            // A switch time of zero or less counts as finished at once, which also avoids dividing
            // by zero.
            if (switchTime <= 0 || elapsed >= switchTime)
                return 1.0f;
            return (float)elapsed / switchTime;
        }

        public int ValueThreshhold50()
        {
            // Jumps to the wanted value once half the switch time has passed.
            return weight() < 0.5f ? value : wanted;
        }

        public float interpolatedValue()
        {
            if (!isSwitching())
                return value;
            return value + (wanted - value) * weight();
        }
    }
}
