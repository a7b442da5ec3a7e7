namespace TorviLor.Bluetooth
{
    /// <summary>
    /// Average motor intensity of the frames written since the last Refresh, for analytics.
    /// </summary>
    public class MotorStats
    {
        private long _sum;
        private long _count;

        public void Add(byte[] bytes)
        {
            lock (this)
            {
                foreach (var b in bytes)
                {
                    _sum += b;
                }

                _count += bytes.Length;
            }
        }

        /// <summary>0 when nothing was written.</summary>
        public int GetAverage()
        {
            lock (this)
            {
                return _count == 0 ? 0 : (int)(_sum / _count);
            }
        }

        public void Refresh()
        {
            lock (this)
            {
                _sum = 0;
                _count = 0;
            }
        }
    }
}
