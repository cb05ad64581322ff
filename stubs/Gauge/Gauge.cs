// Stand-in for the gauge component (gauge.dll) that the web service hands to the core as a COM object for
// drawing gauges. Graphs are drawn by the core stand-in itself, so the control only has to exist.
using System.Runtime.InteropServices;

namespace Gauge
{
    [ComVisible(true), Guid("5B0C1A52-3E0F-4A4D-9C71-0E86D2A5C3F1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface GaugeInterface
    {
    }

    [ComVisible(true)]
    public class GaugeControl : GaugeInterface
    {
    }
}
