using Janus.Utils;
using Janus.Debug;

namespace Janus.Discovery
{
    public abstract class Discoverer<T>
    {
        public delegate void DiscoveredEventHandler(Discoverer<T> discoverer, T theDevice);
        private event DiscoveredEventHandler _DeviceDiscovered;
        private event DiscoveredEventHandler _DeviceOffline;
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(Discoverer<T>).FullName);
        public abstract void StartDiscovery();
        public abstract void StopDiscovery();

        private Sync DiscoveredEventHandlerLock = new Sync();

        public Discoverer()
        {

        }

        public event DiscoveredEventHandler DeviceDiscovered
        {
            add
            {
                try
                {
                    DiscoveredEventHandlerLock.Lock();
                    _DeviceDiscovered += value;
                }
                finally
                {
                    DiscoveredEventHandlerLock.Unlock();
                }
            }
            remove
            {
                try
                {
                    DiscoveredEventHandlerLock.Lock();
                    _DeviceDiscovered -= value;
                }
                finally
                {
                    DiscoveredEventHandlerLock.Unlock();
                }
            }
        }

        protected void RaiseDiscovery(T found)
        {
            DBG.d("RaiseDiscovery");
            if(null != _DeviceDiscovered)
            {
                DBG.v("RaiseDiscovery1");
                _DeviceDiscovered(this, found);
            }
        }




        public event DiscoveredEventHandler DeviceOffline
        {
            add
            {
                try
                {
                    DiscoveredEventHandlerLock.Lock();
                    _DeviceOffline += value;
                }
                finally
                {
                    DiscoveredEventHandlerLock.Unlock();
                }
            }
            remove
            {
                try
                {
                    DiscoveredEventHandlerLock.Lock();
                    _DeviceOffline -= value;
                }
                finally
                {
                    DiscoveredEventHandlerLock.Unlock();
                }
            }
        }

        protected void RaiseOffline(T offline)
        {
            DBG.d("RaiseOffline");
            if (null != _DeviceOffline)
            {
                DBG.v("RaiseOffline1");
                _DeviceOffline(this, offline);
            }
        }

    }
}
