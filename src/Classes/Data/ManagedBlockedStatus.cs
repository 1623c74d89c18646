/*
 * Counts nested busy requests: each call with true adds one, each call with false removes one, and
 * IsBusy is true while the count is above zero.
 */
namespace Rendazo.Kontoticker.Classes.Data
{
    public class ManagedBlockedStatus
    {
        private int _busyCounter;

        public ManagedBlockedStatus()
        {
            _busyCounter = 0;
        }

        public void ManageBlockedStatus(bool status)
        {
            if (status)
            {
                _busyCounter++;
            }
            else
            {
                // Extra calls with false are ignored, so the count never drops below zero.
                if (_busyCounter > 0)
                {
                    _busyCounter--;
                }
            }
        }

        public void ClearBusyCounter()
        {
            _busyCounter = 0;
        }

        public bool IsBusy()
        {
            return _busyCounter > 0;
        }
    }
}
