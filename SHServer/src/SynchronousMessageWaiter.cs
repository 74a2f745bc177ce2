/*
 * Waits in the background for a confirmation of a sent pipe-delimited message and answers the
 * client with an ACK. WaitForResponse packs its arguments and starts a thread. The thread sleeps
 * FirstDelay, then polls the confirmation manager by the message's control id, sleeping NextDelay
 * between attempts. It stops when a status arrives (it sends AA or AE), when MessageTimeout
 * minutes have passed since SendDate, when the connection is gone, or on any error. WaitingMessage
 * keeps one pending message in a static slot; NewMessage fills it, and the worker clears it after
 * sending or failing.
 */
namespace ZALNEZA.TELNORIA
{
	using PelroRen;
	using SYMPHONIA3ENGINELib;
	using System;
	using System.Data;
	using System.Diagnostics;
	using System.Threading;
	using ZALNEZA.TELNORIA.Server;
	using SHL7MessageConfirmationMessageManagement;

	/// <summary>
	/// Synchronous message waiter.
	/// </summary>
	internal class SynchronousMessageWaiter
	{
		#region Private methods

		/// <summary>
		/// Initializes a new instance of the <see cref="SynchronousMessageWaiter"/> class.
		/// </summary>
		private SynchronousMessageWaiter() { }

		#endregion Private methods

		#region Public methods

		/// <summary>
		/// Waits for response.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="hl7MessageConfirmConfigHelper">The HL 7 message confirm config helper.</param>
		/// <param name="factory">The factory.</param>
		public static void WaitForResponse(WaitingMessage message, ConfigHelper hl7MessageConfirmConfigHelper, IMessageFactory factory)
		{
			// The worker reads slot 0 as the WaitingMessage and slot 2 as the factory, so this
			// order must not change.
			object[] parms = { message, hl7MessageConfirmConfigHelper, factory };

			ParameterizedThreadStart threadDelegate = new ParameterizedThreadStart(WaitForResponse);
			Thread thread = new Thread(threadDelegate);
			// The caller returns at once; the ACK is sent later from this thread.
			thread.Start(parms);
		}

		/// <summary>
		/// Waits for response.
		/// </summary>
		/// <param name="param">The parameter.</param>
		public static void WaitForResponse(object param)
		{
			// FirstDelay and NextDelay go to Thread.Sleep, so they are milliseconds, while
			// MessageTimeout is compared in minutes.
			System.Diagnostics.Trace.WriteLine("Thread started. Time-out in " + ((WaitingMessage)((Object[])param)[0]).MessageTimeout + " minutes. First delay: " + ((WaitingMessage)((Object[])param)[0]).FirstDelay.ToString());
			System.Threading.Thread.Sleep(((WaitingMessage)((Object[])param)[0]).FirstDelay);
			while (true)
			{
				try
				{
					// Index 9 after splitting on '|' is used as the control id; a message with
					// fewer than ten fields throws, and the catch below ends the thread.
					string[] message = ((WaitingMessage)((Object[])param)[0]).Message.Split('|');
					string messageID = message[9];
					System.Diagnostics.Trace.WriteLine("Get Confirmation for message control id: " + messageID);
					SHL7MessageConfirmationMessageManagement.MCRootNode mcNode = null;
					// The manager fills mcNode by reference; a null node or an empty list means no
					// confirmation yet, so the loop waits and retries.
					SHL7MessageConfirmationMessageManagement.SHL7MessageConfirmationMessageManager.Instance.downloadSHL7MessageConfirmation(messageID, ref mcNode);
					if (mcNode is SHL7MessageConfirmationMessageManagement.MCRootNode && mcNode.McList.Count > 0)
					{
						SHL7MessageConfirmationMessageManagement.MC node = mcNode.McList[0];
						// Only the first entry is checked, and an empty StatutID counts as not yet
						// confirmed.
						if (!string.IsNullOrEmpty(node.StatutID))
						{
							System.Diagnostics.Trace.WriteLine("Confirmation received");
							MessageElementClass outMessage = (MessageElementClass)((IMessageFactory)((Object[])param)[2]).CreateMessage("ACK");
							try
							{
								// If parsing OutMessage fails, the factory is switched to generic
								// messages and parsing is retried; a second failure reaches the
								// outer catch and no ACK is sent.
								outMessage = (MessageElementClass)((IMessageFactory)((Object[])param)[2]).Parse(((WaitingMessage)((Object[])param)[0]).OutMessage);
							}
							catch
							{
								((IMessageFactory)((Object[])param)[2]).CreateGenericMessages = true;
								outMessage = (MessageElementClass)((IMessageFactory)((Object[])param)[2]).Parse(((WaitingMessage)((Object[])param)[0]).OutMessage);
							}
							// Status "1" gives AA; any other status gives AE with the error text.
							if (!string.IsNullOrEmpty(node.StatutID) && node.StatutID != "1")
							{
								string description = node.ErreurDescription;
								// The text is cut to 80 characters, e.g. a 95-character
								// description keeps its first 80.
								if (description.Length > 80)
									description = description.Substring(0, 80);
								outMessage.GetElementAt("MSA/AcknowledgementCode").SetValue("AE");
								outMessage.GetElementAt("MSA/TextMessage").SetValue(description);
							}
							else
							{
								outMessage.GetElementAt("MSA/AcknowledgementCode").SetValue("AA");
							}
							((WaitingMessage)((Object[])param)[0]).Connection.SendMessage(outMessage.GetValue());
							// The setter ignores the value and always empties the shared slot.
							WaitingMessage.LastMessage = null;
							System.Diagnostics.Trace.WriteLine("Message sent. Thread closed.");
							return;
						}
					}
				}
				catch (Exception ex)
				{
					// Any failure is traced and written to the application event log, then the
					// slot is cleared and the thread ends without replying.
					Trace.WriteLine("Error while processing message. " + ex.Message);
					Listener.DoWriteEntryApp(ex.Message, EventLogEntryType.Error);
					WaitingMessage.LastMessage = null;
					return;
				}
				System.Diagnostics.Trace.WriteLine("Confirmation not received. Next delay: " + ((WaitingMessage)((Object[])param)[0]).NextDelay.ToString());
				// The sleep comes before the timeout check, so the last wait can pass the timeout
				// by up to NextDelay.
				System.Threading.Thread.Sleep(((WaitingMessage)((Object[])param)[0]).NextDelay);
				// E.g. SendDate 10:00 and MessageTimeout 5: the first check at or after 10:05 ends
				// the thread.
				if (System.DateTime.Now.Subtract(((WaitingMessage)((Object[])param)[0]).SendDate).TotalMinutes >= ((WaitingMessage)((Object[])param)[0]).MessageTimeout)
				{
					System.Diagnostics.Trace.WriteLine("Time elapsed trying to retreive confirmation. Thread closed.");
					return;
				}
				//In case of cliente closed during wainting time
				if (((WaitingMessage)((Object[])param)[0]).Connection == null || ((WaitingMessage)((Object[])param)[0]).Connection.Connected == 0)
				{
					((WaitingMessage)((Object[])param)[0]).Connection = null;
					// A connection with Connected equal to 0 is also cleared on the shared object
					// before the thread exits.
					System.Diagnostics.Trace.WriteLine("Connection reset. Thread closed.");
					return;
				}
			}
		}

		#endregion Public methods
	}

	/// <summary>
	/// Waiting message.
	/// </summary>
	internal class WaitingMessage
	{
		#region Variables

		public string Message;
		public string OutMessage;
		public IConnection Connection;
		/// <summary>
		/// Set when the object is built, this is the start point for the timeout.
		/// </summary>
		public DateTime SendDate;
		public int MessageTimeout;
		/// <summary>
		/// The constructor does not set the delays or the timeout, so the caller assigns them; left
		/// at 0, there is no sleep, and the thread stops after its first failed poll.
		/// </summary>
		public int FirstDelay;
		public int NextDelay;

		private static WaitingMessage _currentInstance;

		#endregion Variables

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="WaitingMessage"/> class.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="outMessage">The out message.</param>
		/// <param name="connection">The connection.</param>
		private WaitingMessage(string message, string outMessage, IConnection connection)
		{
			this.Message = message;
			this.OutMessage = outMessage;
			this.Connection = connection;
			this.SendDate = DateTime.Now;
		}

		#endregion Constructors

		#region Singleton

		/// <summary>
		/// Creates a new waiting message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="outMessage">The out message.</param>
		/// <param name="connection">The connection.</param>
		public static void NewMessage(string message, string outMessage, IConnection connection)
		{
			// Each call replaces any message still in the slot.
			WaitingMessage._currentInstance = new WaitingMessage(message, outMessage, connection);
		}

		/// <summary>
		/// Gets the last message; setting it clears it.
		/// </summary>
		/// <value>The last message.</value>
		public static WaitingMessage LastMessage
		{
			get
			{
				return WaitingMessage._currentInstance;
			}

			set
			{
				WaitingMessage._currentInstance = null;
			}
		}

		#endregion Singleton
	}
}
