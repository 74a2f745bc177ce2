using System.Diagnostics;

namespace ZALNEZA.TELNORIA.Util
{
    /// <summary>
    /// A component that writes its trace to the event log handed in by its host.
    /// </summary>
    public interface ITracing
    {
        EventLog EventObject { get; set; }
    }
}
