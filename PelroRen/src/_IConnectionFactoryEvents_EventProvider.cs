namespace PelroRen
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;

    internal sealed partial class _IConnectionFactoryEvents_EventProvider
    {
        /// <summary>
        /// Detaches every sink still advised and releases the connection point. Dispose calls it;
        /// the provider can be used again afterwards, since the next add runs Init.
        /// </summary>
        public void Finalize()
        {
            Monitor.Enter(this);
            try
            {
                if (this.m_ConnectionPoint != null)
                {
                    int count = this.m_aEventSinkHelpers.Count;
                    for (int index = 0; index < count; index++)
                    {
                        _IConnectionFactoryEvents_SinkHelper helper = (_IConnectionFactoryEvents_SinkHelper)this.m_aEventSinkHelpers[index];
                        this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                    }
                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                    this.m_ConnectionPoint = null;
                    this.m_aEventSinkHelpers = null;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}
