namespace ZALNEZA.TELNORIA.Util
{
    /// <summary>
    /// A component that is handed the errors raised before it ran.
    /// </summary>
    public interface IErrors
    {
        Errors ErrorsObject { set; }
    }
}
