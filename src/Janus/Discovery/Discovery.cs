/*
 * Finds UPnP devices with SSDP: a UDP socket is connected to the search address on port 1900, and
 * once it reports connected an M-SEARCH is sent and repeated every 10 seconds by a timer that each
 * search replaces. Each 200 OK response's location URL is fetched over HTTP, the device
 * description XML is read into a UpnpDevice, and the device is passed to RaiseDiscovery. A
 * disconnect clears DiscoveryOn and stops the timer.
 */
using System;
using System.Collections.Generic;
using Janus.Comms;
using Janus.Xml;

using Janus.Timer;

using Janus.Debug;

namespace Janus.Discovery
{
    #region UPnP Discovery

    public class UpnpDiscoverer : Discoverer<UpnpDevice>
    {
        protected static readonly Debug.Debug DBG	   = new Debug.Debug(typeof(Discoverer<UpnpDevice>).FullName);
        /// <summary>
        /// Set only by socket status events: true after CONNECTED, false after DISCONNECTED.
        /// </summary>
        bool _discoveryOn = false;
        UDP udp = new UDP();
        HTTPClient httpFetch = new HTTPClient();
        /// <summary>
        /// Search target sent in the ST header; 'ssdp:all' asks every device to answer.
        /// </summary>
        string _serviceType;

        private AsyncTimer _PollingTimer;

        /// <summary>The address the M-SEARCH is sent to: SSDP's multicast address unless set otherwise.</summary>
        public string SearchAddress { get; set; }

        public UpnpDiscoverer() : base()
        {
            SearchAddress = "239.255.255.250";
        }

        public override void StartDiscovery()
        {
            StartDiscovery("ssdp:all");
        }

        public virtual void StartDiscovery(String serviceType)
        {
            DBG.i("Starting discovery");
			_serviceType = serviceType;
            // Handlers are attached before ConnectTo, so the status change that starts the first
            // search reaches OnConnectionChange.
            udp.DataRX += new Socket.J_SocketRXEventHandler(DataReceive);
			udp.SocketStatusChange += new Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
			udp.ConnectTo(SearchAddress,1900);
        }

		/// <summary>
		/// Called when connection changes
		/// </summary>
		void OnConnectionChange(Socket socket, Socket.J_SocketStatus status)
		{
            if (status == Socket.J_SocketStatus.CONNECTED) 
            {
                _discoveryOn = true;
                MSearch();
            }
            else if (status == Socket.J_SocketStatus.DISCONNECTED)
            {
                _discoveryOn = false;
                if (_PollingTimer != null)
                {
                    _PollingTimer.Stop();
                    _PollingTimer = null;
                }
            }
		}

        public bool DiscoveryOn
        {
            get { return _discoveryOn; }
        }

        public override void StopDiscovery()
        {
            DBG.i("Stopping discovery");
            udp.Disconnect();
            // Removing with new delegate instances works because delegate equality compares target
            // and method.
            udp.DataRX -= new Socket.J_SocketRXEventHandler(DataReceive);
            udp.SocketStatusChange -= new Socket.J_SocketStatusChangeEventHandler(OnConnectionChange);
        }

        private void MSearch()
        {
            DBG.d("Sending M-SEARCH");
            // The HOST header names the standard SSDP multicast address whatever SearchAddress
            // holds. MX:3 lets responders delay their answer by up to 3 seconds.
            String searchString = "M-SEARCH * HTTP/1.1\r\n"
                          + "HOST: 239.255.255.250:1900\r\n"
                          + "ST: " + _serviceType + "\r\n"
                          + "MAN:\"ssdp:discover\"\r\n"
                          + "MX:3\r\n"
                          + "\r\n";

            byte[] searchBytes = System.Text.Encoding.ASCII.GetBytes(searchString);
            udp.SendData(searchBytes);

			/* Use timer to reissue search */
			if (_PollingTimer != null) _PollingTimer.Stop();
			// Stopping the old timer first keeps a single polling timer, so searches repeat every
			// 10 seconds until a disconnect stops it.
			StartNewPollTimer();
			
        }

		private void StartNewPollTimer()
		{
			_PollingTimer = new AsyncTimer("DiscoveryPollingTimer");
			_PollingTimer.Callback = new TimerCallback(TimerCalledBack);
			_PollingTimer.Start(10000);
		}
		
		void TimerCalledBack(AsyncTimer from)
		{
			MSearch();
		}

        private void DataReceive(Socket socket, byte[] theData)
        {
            String dataAsString = System.Text.Encoding.ASCII.GetString(theData, 0, theData.Length);

            // Only search responses are handled; other datagrams are ignored.
            if (dataAsString.Contains("HTTP/1.1 200 OK"))
            {
                // The index is found in a lowercased copy and used on the original, which works
                // because lowercasing ASCII keeps positions; 9 is the length of 'location:'.
                int i = dataAsString.ToLower().IndexOf("location:");
				
                DBG.d("DataReceive: " + dataAsString);

                if (i != -1)
                {
                    String subStr = dataAsString.Substring(i + 9).TrimStart();

                    DBG.d("location: " + subStr);
                    i = subStr.IndexOf("\r\n");
                    if (i != -1)
                    {
                        subStr = subStr.Substring(0, i).Trim();
                    }

                    if (subStr.Length > 7)
                    {
                        String ipAndPort = subStr.Substring(7);
                        if (ipAndPort.IndexOf(":") != -1)
                        {
                            ipAndPort = ipAndPort.Substring(0, ipAndPort.IndexOf(":"));
                            String url = subStr;
                            String mxml = null;
                            try
                            {
                                // A failed fetch is logged as a warning and leaves mxml null, so
                                // the response is dropped.
                                mxml = httpFetch.GetRequest(url, null);
                            }
                            catch 
                            {
                                DBG.w("Unable to GET uPnP device at location: " + url);
                            }
                            if (mxml != null)
                            {
                                DBG.d("Returning: " + ipAndPort);
                                UpnpDevice newDev = null;
                                try
                                {
                                    Element xml = Element.Parse(mxml);
                                    // Reads fields from the description's device element; any
                                    // exception from parsing or a missing element is caught and
                                    // swallowed below.
                                    Element device = xml.GetElement("device");

                                    newDev = new UpnpDevice();
                                    newDev.DeviceType = device.GetElement("deviceType").GetValueAsString(); 
                                    newDev.FriendlyName = device.GetElement("friendlyName").GetValueAsString();
                                    newDev.Manufacturer = device.GetElement("manufacturer").GetValueAsString();
                                    newDev.ManufacturerUrl = device.GetElement("manufacturerURL").GetValueAsString();
                                    newDev.ModelDescription = device.GetElement("modelDescription").GetValueAsString();
                                    newDev.ModelName = device.GetElement("modelName").GetValueAsString();
                                    newDev.ModelNumber = device.GetElement("modelNumber").GetValueAsString();
                                    newDev.SerialNumber = device.GetElement("serialNumber").GetValueAsString();
                                    newDev.Udn = device.GetElement("UDN").GetValueAsString();
                                    // Ip holds only the host part taken from the location, not the
                                    // port.
                                    newDev.Ip = ipAndPort;
                                    DBG.i("Found " + newDev.Manufacturer + " " + newDev.ModelName);  
                                                          
                                }
                                catch
                                {
                                }

                                if (newDev != null)
                                {
                                    RaiseDiscovery(newDev);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    #endregion
}
