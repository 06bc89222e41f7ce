/*
 * Holds a discovered UPnP device's description fields as settable strings and gives a short
 * display form.
 */
namespace Janus.Discovery
{
  public class UpnpDevice
  {
    public string DeviceType        { get; set; }
    public string FriendlyName      { get; set; }
    public string Manufacturer      { get; set; }
    public string ManufacturerUrl   { get; set; }
    public string ModelDescription  { get; set; }
    public string ModelName         { get; set; }
    public string ModelNumber       { get; set; }
    public string SerialNumber      { get; set; }
    public string Udn               { get; set; }           // Unique Device Name
    public string Ip                { get; set; }

    public override string ToString()
    {
      // For example, Manufacturer "M", ModelName "X1" and FriendlyName "Lounge" give "M X1
      // (Lounge)", and null fields print as empty.
      return string.Format("{0} {1} ({2})", Manufacturer, ModelName, FriendlyName);
    }
  }
}
