/*
 * Abstract base for discovering devices of any type T. Subclasses implement StartDiscovery and
 * StopDiscovery and call RaiseDiscovery or RaiseOffline as devices appear or go offline. Both
 * events keep their handlers in private fields whose add and remove run under one shared lock,
 * while raising takes no lock.
 */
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

        /// <summary>
        /// Shared by DeviceDiscovered and DeviceOffline, so a subscription change to either event
        /// waits for one in progress on the other.
        /// </summary>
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
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot leave a null to invoke; a handler removed after the
            // copy may still be called once.
            DiscoveredEventHandler discovered = _DeviceDiscovered;
            if(null != discovered)
            {
                DBG.v("RaiseDiscovery1");
                discovered(this, found);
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
            // Same copy-then-invoke pattern as RaiseDiscovery.
            DiscoveredEventHandler offlineHandlers = _DeviceOffline;
            if (null != offlineHandlers)
            {
                DBG.v("RaiseOffline1");
                offlineHandlers(this, offline);
            }
        }

    }
}
