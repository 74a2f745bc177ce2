using SYMPHONIA3ENGINELib;

namespace ZALNEZA.TELNORIA.Symphonia
{
    /// <summary>
    /// A component that parses and builds messages with the Symphonia factory handed in by its
    /// host, loaded with the definition of the message version.
    /// </summary>
    public interface ISymphoniaFactory
    {
        MessageFactory FactoryObject { get; set; }
    }
}
