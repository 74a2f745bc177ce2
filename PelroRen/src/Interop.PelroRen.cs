/*
 * Declares the .NET view of a COM TCP component: a factory that connects out or listens on a port,
 * connection objects that read, send and disconnect, and factory events raised through a COM
 * connection point. When a handler is added to a factory event, the event provider looks up the
 * connection point on first use, creates a sink helper holding only that delegate, and advises it,
 * keeping the returned cookie. The component then calls the sink through its dispatch interface,
 * and the sink forwards the TCPConnection to its delegate. Removing a handler unadvises the first
 * matching sink; removing the last sink releases the connection point.
 */
namespace PelroRen
{
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Threading;

    /// <summary>
    /// COM-callable sink passed to IConnectionPoint.Advise. ClassInterfaceType.None means COM sees
    /// only _IConnectionFactoryEvents. Each instance is created for one subscription and has
    /// exactly one of its three delegates set. Callbacks for the other two events therefore reach a
    /// null delegate and do nothing.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _IConnectionFactoryEvents_SinkHelper : _IConnectionFactoryEvents
    {
        public _IConnectionFactoryEvents_ConnectionClosedEventHandler m_ConnectionClosedDelegate;
        /// <summary>
        /// Cookie returned by Advise for this sink. Unadvise needs it, so it must be stored before
        /// the sink is kept in the provider's list.
        /// </summary>
        public int m_dwCookie;
        public _IConnectionFactoryEvents_NewConnectionEventHandler m_NewConnectionDelegate;
        public _IConnectionFactoryEvents_NewMessageEventHandler m_NewMessageDelegate;

        internal _IConnectionFactoryEvents_SinkHelper()
        {
            this.m_dwCookie = 0;
            this.m_NewConnectionDelegate = null;
            this.m_NewMessageDelegate = null;
            this.m_ConnectionClosedDelegate = null;
        }

        /// <summary>
        /// Invoked by the component when a connection closes. The null check makes the call a no-op
        /// for sinks subscribed to a different event, and for a sink whose delegate has not been
        /// assigned yet.
        /// </summary>
        public void ConnectionClosed([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection)
        {
            if (this.m_ConnectionClosedDelegate != null)
            {
                this.m_ConnectionClosedDelegate(connection);
            }
        }

        /// <summary>
        /// Same forwarding rule as ConnectionClosed, for the dispatch member called when a
        /// connection is made.
        /// </summary>
        public void NewConnection([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection)
        {
            if (this.m_NewConnectionDelegate != null)
            {
                this.m_NewConnectionDelegate(connection);
            }
        }

        /// <summary>
        /// Same forwarding rule as ConnectionClosed, for the dispatch member called when a message
        /// arrives.
        /// </summary>
        public void NewMessage([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection)
        {
            if (this.m_NewMessageDelegate != null)
            {
                this.m_NewMessageDelegate(connection);
            }
        }
    }

    internal sealed partial class _IConnectionFactoryEvents_EventProvider : _IConnectionFactoryEvents_Event, IDisposable
    {
        /// <summary>
        /// One list of sinks shared by all three events, in subscription order. It is null until
        /// the first add and is reset to null when the last sink is removed. Its Count therefore
        /// counts handlers of every event kind, not only one.
        /// </summary>
        private ArrayList m_aEventSinkHelpers;
        /// <summary>
        /// Connection point for the factory's event interface. A null value here is what tells an
        /// add to run Init.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// The COM object whose events are wrapped. It is set once in the constructor and kept
        /// across Init calls, so the connection point can be looked up again after a full release.
        /// </summary>
        private IConnectionPointContainer m_ConnectionPointContainer;

        /// <summary>
        /// Every add creates a new sink and a separate Advise. Adding the same delegate twice gives
        /// two sinks, two cookies and two callbacks per event, and needs two removes to undo.
        /// </summary>
        public event _IConnectionFactoryEvents_ConnectionClosedEventHandler ConnectionClosed
        {
            add
            {
                // The lock on this serializes all adds and removes for all three events, because
                // they share the list and the connection point.
                Monitor.Enter(this);
                try
                {
                    if (this.m_ConnectionPoint == null)
                    {
                        this.Init();
                    }
                    _IConnectionFactoryEvents_SinkHelper helper = new _IConnectionFactoryEvents_SinkHelper();
                    int pdwCookie = 0;
                    // Advise runs before the delegate is assigned. If Advise throws, the finally
                    // block still releases the lock, and the sink is never added to the list.
                    this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                    helper.m_dwCookie = pdwCookie;
                    helper.m_ConnectionClosedDelegate = value;
                    this.m_aEventSinkHelpers.Add(helper);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            remove
            {
                Monitor.Enter(this);
                try
                {
                    // The list is null if no handler was ever added or if all were removed. In
                    // that case a remove does nothing and raises no error.
                    if (this.m_aEventSinkHelpers != null)
                    {
                        // The count is captured before any removal. The check below relies on this
                        // old value.
                        int count = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        if (0 < count)
                        {
                            while (true)
                            {
                                _IConnectionFactoryEvents_SinkHelper helper = (_IConnectionFactoryEvents_SinkHelper)this.m_aEventSinkHelpers[index];
                                // Only sinks of this event with an equal delegate match. Delegate
                                // equality compares target and method, so an equivalent new
                                // delegate also matches. Only the first match in list order is
                                // removed.
                                if ((helper.m_ConnectionClosedDelegate != null) && (helper.m_ConnectionClosedDelegate.Equals(value) != false))
                                {
                                    this.m_aEventSinkHelpers.RemoveAt(index);
                                    this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                    // For example, with one NewMessage sink and this
                                    // ConnectionClosed sink, count is 2 and the point stays open.
                                    // If this was the only sink, count is 1, the list is now
                                    // empty, and the point is released. The next add then calls
                                    // Init again.
                                    if (count <= 1)
                                    {
                                        Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                        this.m_ConnectionPoint = null;
                                        this.m_aEventSinkHelpers = null;
                                    }
                                    return;
                                }
                                index++;
                                if (index < count)
                                {
                                    continue;
                                }
                                // No sink matched, so the handler was not subscribed and nothing
                                // changes.
                                return;
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Same subscribe and unsubscribe logic as ConnectionClosed, but it sets and compares the
        /// NewConnection delegate of each sink.
        /// </summary>
        public event _IConnectionFactoryEvents_NewConnectionEventHandler NewConnection
        {
            add
            {
                Monitor.Enter(this);
                try
                {
                    if (this.m_ConnectionPoint == null)
                    {
                        this.Init();
                    }
                    _IConnectionFactoryEvents_SinkHelper helper = new _IConnectionFactoryEvents_SinkHelper();
                    int pdwCookie = 0;
                    this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                    helper.m_dwCookie = pdwCookie;
                    helper.m_NewConnectionDelegate = value;
                    this.m_aEventSinkHelpers.Add(helper);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            remove
            {
                Monitor.Enter(this);
                try
                {
                    if (this.m_aEventSinkHelpers != null)
                    {
                        int count = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        if (0 < count)
                        {
                            while (true)
                            {
                                _IConnectionFactoryEvents_SinkHelper helper = (_IConnectionFactoryEvents_SinkHelper)this.m_aEventSinkHelpers[index];
                                if ((helper.m_NewConnectionDelegate != null) && (helper.m_NewConnectionDelegate.Equals(value) != false))
                                {
                                    this.m_aEventSinkHelpers.RemoveAt(index);
                                    this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                    if (count <= 1)
                                    {
                                        Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                        this.m_ConnectionPoint = null;
                                        this.m_aEventSinkHelpers = null;
                                    }
                                    return;
                                }
                                index++;
                                if (index < count)
                                {
                                    continue;
                                }
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Same subscribe and unsubscribe logic as ConnectionClosed, but it sets and compares the
        /// NewMessage delegate of each sink.
        /// </summary>
        public event _IConnectionFactoryEvents_NewMessageEventHandler NewMessage
        {
            add
            {
                Monitor.Enter(this);
                try
                {
                    if (this.m_ConnectionPoint == null)
                    {
                        this.Init();
                    }
                    _IConnectionFactoryEvents_SinkHelper helper = new _IConnectionFactoryEvents_SinkHelper();
                    int pdwCookie = 0;
                    this.m_ConnectionPoint.Advise(helper, out pdwCookie);
                    helper.m_dwCookie = pdwCookie;
                    helper.m_NewMessageDelegate = value;
                    this.m_aEventSinkHelpers.Add(helper);
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
            remove
            {
                Monitor.Enter(this);
                try
                {
                    if (this.m_aEventSinkHelpers != null)
                    {
                        int count = this.m_aEventSinkHelpers.Count;
                        int index = 0;
                        if (0 < count)
                        {
                            while (true)
                            {
                                _IConnectionFactoryEvents_SinkHelper helper = (_IConnectionFactoryEvents_SinkHelper)this.m_aEventSinkHelpers[index];
                                if ((helper.m_NewMessageDelegate != null) && (helper.m_NewMessageDelegate.Equals(value) != false))
                                {
                                    this.m_aEventSinkHelpers.RemoveAt(index);
                                    this.m_ConnectionPoint.Unadvise(helper.m_dwCookie);
                                    if (count <= 1)
                                    {
                                        Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                        this.m_ConnectionPoint = null;
                                        this.m_aEventSinkHelpers = null;
                                    }
                                    return;
                                }
                                index++;
                                if (index < count)
                                {
                                    continue;
                                }
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Runs this object's Finalize method directly. It then tells the GC not to call the
        /// finalizer later, so that cleanup is not repeated for a disposed provider.
        /// </summary>
        public void Dispose()
        {
            this.Finalize();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Looks up the connection point for the event interface and starts a new, empty sink list.
        /// Both are set together, so after Init the list is non-null whenever the point is
        /// non-null.
        /// </summary>
        private void Init()
        {
            IConnectionPoint point = null;
            Guid gUID = new Guid(new byte[] {
                0x71, 0xc5, 0x18, 0xe8, 0xf3, 0xda, 0xa7, 0x43, 0xad, 0x4d, 0xe1, 0xc2, 0x59, 0xfd, 0x5e,
                0xa6
             });
            // FindConnectionPoint fails with an exception if the object does not source this
            // interface. In that case neither field is updated, and the add that called Init
            // fails.
            this.m_ConnectionPointContainer.FindConnectionPoint(ref gUID, out point);
            this.m_ConnectionPoint = point;
            this.m_aEventSinkHelpers = new ArrayList();
        }

        /// <summary>
        /// The cast throws InvalidCastException when the object does not implement
        /// IConnectionPointContainer. No connection point is looked up until the first handler is
        /// added.
        /// </summary>
        public _IConnectionFactoryEvents_EventProvider(object objectWithEvents)
        {
            this.m_ConnectionPointContainer = (IConnectionPointContainer)objectWithEvents;
        }
    }

    #region Enumerations/Delegates

    /// <summary>
    /// Error codes of the component. They are consecutive, each one larger than the last, running
    /// from E_HOSTNOTFOUND to E_INVALIDSYSTEMCODEPAGE.
    /// </summary>
    [Guid("FFEEE58E-4C04-48EB-A8FA-2E411F52A8D7")]
    public enum ETCPErrors
    {
        E_HOSTNOTFOUND = -2147220992,
        E_SOCKETCREATEFAILED = -2147220991,
        E_CONNECTFAILED = -2147220990,
        E_CONNECTIONREFUSED = -2147220989,
        E_CONNECTIONTIMEOUT = -2147220988,
        E_NETWORKUNREACHABLE = -2147220987,
        E_CONNECTIONCLOSED = -2147220986,
        E_SENDFAILURE = -2147220985,
        E_BINDFAILED = -2147220984,
        E_LISTENFAILED = -2147220983,
        E_ALREADYLISTENING = -2147220982,
        E_GETPEERNAMEFAILED = -2147220981,
        E_GETHOSTBYADDRFAILED = -2147220980,
        E_NOTCONNECTED = -2147220979,
        E_CONVERSIONFAILED = -2147220978,
        E_RECOVERABLEERROR = -2147220977,
        E_INVALIDSYSTEMCODEPAGE = -2147220976
    }

    /// <summary>
    /// Text encoding choices. The values run from 0 for CE_DEFAULT to 3 for CE_UNICODEBIG.
    /// </summary>
    [Guid("B963EE88-EFB7-4163-BA07-B7E8AA088223")]
    public enum EEncodingMode
    {
        CE_DEFAULT,
        CE_CODEPAGE,
        CE_UNICODELITTLE,
        CE_UNICODEBIG
    }

    /// <summary>
    /// All three event delegates take the TCPConnection that the event concerns, marshaled as a COM
    /// interface pointer.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IConnectionFactoryEvents_ConnectionClosedEventHandler([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection);

    [ComVisible(false)]
    public delegate void _IConnectionFactoryEvents_NewConnectionEventHandler([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection);

    [ComVisible(false)]
    public delegate void _IConnectionFactoryEvents_NewMessageEventHandler([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection);

    /// <summary>
    /// Holds the same names and values as ETCPErrors, member for member. Casting a value between
    /// the two enums through int keeps its meaning.
    /// </summary>
    public enum __MIDL___MIDL_itf_BririRio_0000_0001
    {
        E_HOSTNOTFOUND = -2147220992,
        E_SOCKETCREATEFAILED = -2147220991,
        E_CONNECTFAILED = -2147220990,
        E_CONNECTIONREFUSED = -2147220989,
        E_CONNECTIONTIMEOUT = -2147220988,
        E_NETWORKUNREACHABLE = -2147220987,
        E_CONNECTIONCLOSED = -2147220986,
        E_SENDFAILURE = -2147220985,
        E_BINDFAILED = -2147220984,
        E_LISTENFAILED = -2147220983,
        E_ALREADYLISTENING = -2147220982,
        E_GETPEERNAMEFAILED = -2147220981,
        E_GETHOSTBYADDRFAILED = -2147220980,
        E_NOTCONNECTED = -2147220979,
        E_CONVERSIONFAILED = -2147220978,
        E_RECOVERABLEERROR = -2147220977,
        E_INVALIDSYSTEMCODEPAGE = -2147220976
    }

    /// <summary>
    /// Holds the same members and values as EEncodingMode, 0 through 3.
    /// </summary>
    public enum __MIDL___MIDL_itf_BririRio_0000_0002
    {
        CE_DEFAULT,
        CE_CODEPAGE,
        CE_UNICODELITTLE,
        CE_UNICODEBIG
    }
    #endregion

    #region Inteface Declarations

    /// <summary>
    /// The flag value 4160 combines TypeLibTypeFlags FDual (64) and FDispatchable (4096), so the
    /// interface can be called both through its vtable and through IDispatch by DispId.
    /// </summary>
    [ComImport, TypeLibType((short)4160), Guid("80117291-7B6A-4303-A17E-42F79BCED00D")]
    public interface IConnection
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(1)][return: MarshalAs(UnmanagedType.BStr)]
        string ReadMessage();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(2)]
        void SendMessage([MarshalAs(UnmanagedType.BStr), In] string message);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(3)]
        void Disconnect();

        /// <summary>
        /// Exposed as an int rather than a bool. Callers must compare it to a value instead of
        /// using it as a condition.
        /// </summary>
        [DispId(4)]
        int Connected { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(4)] get; }

        [DispId(5)]
        string PeerName { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(5)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(6)]
        string PeerAddress { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(6)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    /// <summary>
    /// Shares the GUID of IConnection. Because of the CoClass attribute, `new TCPConnection()` in
    /// C# creates a TCPConnectionClass instance.
    /// </summary>
    [ComImport, Guid("80117291-7B6A-4303-A17E-42F79BCED00D"), CoClass(typeof(TCPConnectionClass))]
    public interface TCPConnection : IConnection
    {
    }

    [ComImport, Guid("8D2B43C0-7FEC-4C59-8FB4-6FD061044AAD"), TypeLibType((short)4160)]
    public interface IConnectionFactory
    {
        /// <summary>
        /// Returns the new connection as a TCPConnection. The host is passed as a BSTR and the port
        /// as a plain int.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(1)][return: MarshalAs(UnmanagedType.Interface)]
        TCPConnection Connect([MarshalAs(UnmanagedType.BStr), In] string host, [In] int port);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(2)]
        void Listen([In] int port);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(3)]
        void StopListening();
    }

    /// <summary>
    /// Adds the event interface to IConnectionFactory, so handlers can be attached directly to a
    /// factory reference. Instances are created through TCPConnectionFactoryClass.
    /// </summary>
    [ComImport, Guid("8D2B43C0-7FEC-4C59-8FB4-6FD061044AAD"), CoClass(typeof(TCPConnectionFactoryClass))]
    public interface TCPConnectionFactory : IConnectionFactory, _IConnectionFactoryEvents_Event
    {
    }

    #endregion

    #region COM Class Wrappers

    /// <summary>
    /// Flag value 2 is TypeLibTypeFlags FCanCreate. All members are extern and run in the COM
    /// object through the runtime.
    /// </summary>
    [ComImport, ClassInterface(ClassInterfaceType.None), Guid("AB984BC2-95FE-4334-A5B1-B9E9BA274DBD"), TypeLibType((short)2)]
    public class TCPConnectionClass : IConnection, TCPConnection
    {
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(1)][return: MarshalAs(UnmanagedType.BStr)]
        public virtual extern string ReadMessage();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(2)]
        public virtual extern void SendMessage([MarshalAs(UnmanagedType.BStr), In] string message);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(3)]
        public virtual extern void Disconnect();

        [DispId(4)]
        public virtual extern int Connected { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(4)] get; }

        [DispId(5)]
        public virtual extern string PeerName { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(5)][return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(6)]
        public virtual extern string PeerAddress { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(6)][return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    /// <summary>
    /// The ComSourceInterfaces string lists source interfaces separated by null characters and ends
    /// with a double null. It names _IConnectionFactoryEvents as the only source interface.
    /// </summary>
    [ComSourceInterfaces("PelroRen._IConnectionFactoryEvents\0\0"), ComImport, ClassInterface(ClassInterfaceType.None), TypeLibType((short)2), Guid("E8DC049C-D1E9-48F9-89CA-22764640BA99")]
    public class TCPConnectionFactoryClass : IConnectionFactory, TCPConnectionFactory, _IConnectionFactoryEvents_Event
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.Interface)]
        public virtual extern TCPConnection Connect([MarshalAs(UnmanagedType.BStr), In] string host, [In] int port);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(2)]
        public virtual extern void Listen([In] int port);
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        public virtual extern void StopListening();

        /// <summary>
        /// These events have no body. Through the ComEventInterface attribute on
        /// _IConnectionFactoryEvents_Event, the runtime routes their add and remove calls to an
        /// _IConnectionFactoryEvents_EventProvider built around this object.
        /// </summary>
        public virtual extern event _IConnectionFactoryEvents_NewConnectionEventHandler NewConnection;
        public virtual extern event _IConnectionFactoryEvents_NewMessageEventHandler NewMessage;
        public virtual extern event _IConnectionFactoryEvents_ConnectionClosedEventHandler ConnectionClosed;
    }

    #endregion

    #region Event Interfaces
    /// <summary>
    /// A pure IDispatch interface, so the component calls sinks by DispId: 1 for a new connection,
    /// 2 for a new message, 3 for a closed connection. The sink helper implements it.
    /// </summary>
    [TypeLibType((short)4096), ComImport, Guid("E818C571-DAF3-43A7-AD4D-E1C259FD5EA6"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IConnectionFactoryEvents
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void NewConnection([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection);
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void NewMessage([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection);
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        void ConnectionClosed([MarshalAs(UnmanagedType.Interface), In] TCPConnection connection);
    }

    /// <summary>
    /// The .NET view of the event interface: each event is wired to the native connection point
    /// through _IConnectionFactoryEvents_EventProvider.
    /// </summary>
    [ComEventInterface(typeof(_IConnectionFactoryEvents), typeof(_IConnectionFactoryEvents_EventProvider)), TypeLibType((short)16), ComVisible(false)]
    public interface _IConnectionFactoryEvents_Event
    {
        event _IConnectionFactoryEvents_NewConnectionEventHandler NewConnection;
        event _IConnectionFactoryEvents_NewMessageEventHandler NewMessage;
        event _IConnectionFactoryEvents_ConnectionClosedEventHandler ConnectionClosed;
    }
    #endregion
}
