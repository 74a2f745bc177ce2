namespace ZALNEZA.TELNORIA.Pipeline
{
    /// <summary>
    /// An element of a pipeline: it runs on a message, may rewrite it (strInMessage) and may
    /// produce the reply (strOutMessage).
    /// </summary>
    public interface IPipelineElement
    {
        void ExecPipeline(ref string strInMessage, ref string strOutMessage);

        void Initialize();

        /// <summary>
        /// Whether the element still runs after a preceding element of the pipeline failed.
        /// </summary>
        bool ContinuOnError { get; }
    }
}
