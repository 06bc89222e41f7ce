using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Crestron.SimplSharp.Net.Http;
using Janus.Comms;
using Janus.Discovery;
using Janus.Xml;
using Xunit;

namespace AVSwitcherTests
{
    /// <summary>UPnP discovery against a device played by the test on 127.0.0.1:1900.</summary>
    public class UpnpTests
    {
        /// <summary>
        /// {0} takes the root's attributes, either empty or an xmlns. {1} takes the serial number,
        /// which tells the tests which description was parsed.
        /// </summary>
        private const string DESCRIPTION = "<root{0}><specVersion><major>1</major></specVersion><device>"
            + "<deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName>Lounge</friendlyName>"
            + "<manufacturer>WelneVan</manufacturer><manufacturerURL>http://welnevan.example/</manufacturerURL>"
            + "<modelDescription>Multi-zone amplifier</modelDescription><modelName>Director</modelName><modelNumber>M6400</modelNumber>"
            + "<serialNumber>{1}</serialNumber><UDN>uuid:1234</UDN></device></root>";

        /// <summary>Answers each M-SEARCH with each of Answers, in order, from one UDP socket.</summary>
        private class SsdpDevice : IDisposable
        {
            public readonly List<string> Searches = new List<string>();
            public string[] Answers;
            /// <summary>
            /// Bound to the SSDP port on loopback. Only one instance can hold it at a time, so each
            /// Discover disposes its own before it returns.
            /// </summary>
            private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1900));

            public SsdpDevice()
            {
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        string search = Encoding.ASCII.GetString(_udp.Receive(ref from));
                        lock (Searches)
                        {
                            Searches.Add(search);
                        }
                        // For every search received, each answer goes back to the search's sender
                        // in array order.
                        foreach (string answer in Answers)
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(answer);
                            _udp.Send(bytes, bytes.Length, from);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            public void Dispose()
            {
                _udp.Close();
            }
        }

        private static string Answer(string location)
        {
            // A null location leaves out the LOCATION header, giving an answer with no description
            // to fetch.
            return "HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\n" + (location == null ? "" : "LOCATION: " + location + "\r\n") + "ST: upnp:rootdevice\r\n\r\n";
        }

        private static List<UpnpDevice> Discover(params string[] answers)
        {
            return Discover(new UpnpDiscoverer(), "urn:schemas-upnp-org:device:MediaRenderer:1", answers);
        }

        /// <summary>Search for the service type (null: the parameterless search) with the given answers and return what was discovered.</summary>
        private static List<UpnpDevice> Discover(UpnpDiscoverer discoverer, string serviceType, string[] answers)
        {
            int port = HttpTests.FreePort();
            string url = "http://127.0.0.1:" + port;
            HTTPServer descriptions = new HTTPServer();
            descriptions.Initialise(port, delegate(object sender, OnHttpRequestArgs e)
            {
                // The serial number "plain" or "ns" marks which description was served. Any other
                // path gets text that is not XML.
                e.Response.ContentString = e.Request.Path == "/plain.xml" ? string.Format(DESCRIPTION, "", "plain")
                    : e.Request.Path == "/ns.xml" ? string.Format(DESCRIPTION, " xmlns=\"urn:schemas-upnp-org:device-1-0\"", "ns")
                    : "not xml at all";
            });
            List<UpnpDevice> found = new List<UpnpDevice>();
            discoverer.SearchAddress = "127.0.0.1";
            // Devices may be reported on another thread, so additions lock on found. The handler
            // is removed again in the finally block.
            Discoverer<UpnpDevice>.DiscoveredEventHandler onFound = delegate(Discoverer<UpnpDevice> from, UpnpDevice device) { lock (found) { found.Add(device); } };
            discoverer.DeviceDiscovered += onFound;
            using (SsdpDevice device = new SsdpDevice())
            {
                // {url} in a location becomes the description server's base URL, and a null
                // location stays null.
                device.Answers = Array.ConvertAll(answers, location => Answer(location == null ? null : location.Replace("{url}", url)));
                if (serviceType == null)
                {
                    discoverer.StartDiscovery();
                }
                else
                {
                    discoverer.StartDiscovery(serviceType);
                }
                try
                {
                    Assert.True(Host.Eventually(() => found.Count > 0, 5000), "nothing discovered");
                    Thread.Sleep(300);      // Time for an answer handled twice to show
                    Assert.True(discoverer.DiscoveryOn);
                    // The first search must carry an ST line with the requested type, or ssdp:all
                    // when no type was given.
                    Assert.Contains("ST: " + (serviceType ?? "ssdp:all") + "\r\n", device.Searches[0]);
                }
                finally
                {
                    // Stopping and unsubscribing here means a reused discoverer carries no handler
                    // or running search from this run into the next.
                    discoverer.StopDiscovery();
                    discoverer.DeviceDiscovered -= onFound;
                    descriptions.StopListener();
                }
                // DiscoveryOn is expected to be false once StopDiscovery has run.
                Assert.False(discoverer.DiscoveryOn);
            }
            return found;
        }

        [Fact]
        public void AnSsdpAnswerLeadsToTheDescriptionAndADiscoveredDevice()
        {
            List<UpnpDevice> found = Discover("{url}/ns.xml");
            Assert.Single(found);
            UpnpDevice device = found[0];
            Assert.Equal("urn:schemas-upnp-org:device:MediaRenderer:1", device.DeviceType);
            Assert.Equal("Lounge", device.FriendlyName);
            Assert.Equal("WelneVan", device.Manufacturer);
            Assert.Equal("http://welnevan.example/", device.ManufacturerUrl);
            Assert.Equal("Multi-zone amplifier", device.ModelDescription);
            Assert.Equal("Director", device.ModelName);
            Assert.Equal("M6400", device.ModelNumber);
            Assert.Equal("ns", device.SerialNumber);
            Assert.Equal("uuid:1234", device.Udn);
            Assert.Equal("127.0.0.1", device.Ip);

            // The description without a default namespace parses too, as its serial number "plain"
            // shows.
            Assert.Equal("plain", Discover("{url}/plain.xml")[0].SerialNumber);
        }

        [Fact]
        public void AnswersWithNoLocationAnUnreachableOrANonXmlDescriptionDiscoverNothing()
        {
            // Each bad answer comes before a good one: only the good one is discovered
            List<UpnpDevice> found = Discover(null, "http://127.0.0.1:" + HttpTests.FreePort() + "/ns.xml", "{url}/notxml", "{url}/plain.xml");
            // In order, the answers have no LOCATION, point at a port with no listener, and point
            // at a path served as non-XML. Only the last answer, plain.xml, yields a device.
            Assert.Single(found);
            Assert.Equal("plain", found[0].SerialNumber);
        }

        [Fact]
        public void TheParameterlessSearchAsksForAllAndARestartedDiscoveryHandlesEachAnswerOnce()
        {
            UpnpDiscoverer discoverer = new UpnpDiscoverer();
            // A null service type takes the parameterless StartDiscovery, whose search is expected
            // to ask for ssdp:all.
            Assert.Single(Discover(discoverer, null, new string[] { "{url}/plain.xml" }));
            // The same discoverer runs again. A single device here shows that the restart does not
            // handle the answer twice.
            Assert.Single(Discover(discoverer, null, new string[] { "{url}/plain.xml" }));
        }

        [Fact]
        public void ElementListsFollowTheDefaultNamespaceAndAreEmptyForAMissingPath()
        {
            Element root = Element.Parse(string.Format(DESCRIPTION, " xmlns=\"urn:schemas-upnp-org:device-1-0\"", "ns"));
            // With the xmlns on root, an unprefixed path still finds the one device element.
            Assert.Single(root.GetElementList("device"));
            // The description has no iconList. Looking up icons under that missing path is
            // expected to give an empty list rather than throw.
            Assert.Empty(root.GetElement("device.iconList").GetElementList("icon"));
        }
    }
}
