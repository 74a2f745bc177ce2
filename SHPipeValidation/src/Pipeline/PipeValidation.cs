/*
 * Runs one pipeline step that, when a boolean setting enables it, parses the incoming message with
 * a Symphonia message factory and validates it. Any validation errors are gathered and thrown as
 * one Errors exception. Both settings are declared in the constructor and read again on each
 * ExecPipeline call. FactoryObject, and EventObject when tracing is on, must be set before
 * ExecPipeline runs.
 */
using System;
using SYMPHONIA3ENGINELib;
using ZALNEZA.TELNORIA.Util;
using ZALNEZA.TELNORIA.Symphonia;
using ZALNEZA.TELNORIA.Setting;

namespace ZALNEZA.TELNORIA.Pipeline
{
	/// <summary>
	/// Summary description for PipeValidation.
	/// </summary>
	
	public class PipeValidation : IPipelineElement, ISetting, ISymphoniaFactory,ITracing
	{
		private const string CE_MAINCONFIG ="Configuration_Principale";
		private const string CE_ENABLEVALIDATION = "Active_Validation";
		private const string CE_ENABLETRACING = "Active_Trace";

		private PipeSettings m_dsConfig = new PipeSettings();
		private SYMPHONIA3ENGINELib.MessageFactoryClass m_FactoryObject ;
		private System.Diagnostics.EventLog m_objEvent ;
		private bool m_blnTraceEnable = false ;
		
		public PipeValidation()
		{
			// Registers both keys in the main configuration table, so the next two lines can type
			// those columns as Boolean.
			m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG,CE_ENABLEVALIDATION);
			m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG,CE_ENABLETRACING);
			m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_ENABLEVALIDATION].DataType = Type.GetType("System.Boolean");
			m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_ENABLETRACING].DataType = Type.GetType("System.Boolean");
		}
		#region IPipelineElement Members

		public System.Diagnostics.EventLog EventObject
		{
			set
			{
				m_objEvent = value ;
			}
			get
			{
				return m_objEvent ;
			}
			
		}

		public void ExecPipeline(ref string strInMessage, ref string strOutMessage)
		{
			// Tracing is read again on every call, and the upper-cased comparison makes "true" and
			// "True" equally valid.
			m_blnTraceEnable = (m_dsConfig.GetConfigKey(CE_MAINCONFIG,CE_ENABLETRACING).ToString().ToUpper()=="TRUE" );
			bool blnEnable ;
			MessageElementClass objDocument;
			ValidationErrorListClass objErrorList;
			Errors objErrors = new Errors();
			
			if (m_dsConfig.GetConfigKey(CE_MAINCONFIG,CE_ENABLEVALIDATION).ToUpper()=="TRUE")
			{
				blnEnable = true;
				if (m_blnTraceEnable)m_objEvent.WriteEntry("PipeValidation: Le pipe est Actif",System.Diagnostics.EventLogEntryType.Information);

			}
			else
			{
				blnEnable = false;
				if (m_blnTraceEnable)m_objEvent.WriteEntry("PipeValidation: Le pipe n'est pas Actif",System.Diagnostics.EventLogEntryType.Information);
			}

			if (blnEnable)
			{
				try
				{
					// A parse failure becomes an Errors with code -1 and low level, and the
					// original exception is discarded.
					objDocument =(MessageElementClass) m_FactoryObject.Parse(strInMessage);
				}
				catch
				{
					throw new Errors(-1,"Impossible de parser le message",Error.ErrorLevel.Low,this.ToString());
				}			

				objErrorList =(ValidationErrorListClass)objDocument.Validate();

				// Each validation error is appended to the same Errors object, and its text is
				// built as ", Path=" plus the path, a comma and the error text.
				for (int i=0 ; i<objErrorList.Count;i++)
				{
					objErrors.AddError( objErrorList.Item(i).ErrorNumber,", Path=" + objErrorList.Item(i).Path +"," + objErrorList.Item(i).Error,Error.ErrorLevel.Medium,this.ToString());
					if (m_blnTraceEnable)m_objEvent.WriteEntry("PipeValidation: objErrorList - " + objErrors.Message,System.Diagnostics.EventLogEntryType.Information);
				}
				// The exception is thrown only after the loop, so the caller receives every error
				// at once.
				if (objErrorList.Count >0)
				{
					throw objErrors ;
				}
			}
		}

		public void Initialize()
		{}

		public bool ContinuOnError
		{
			get
			{
				return false;
			}
		}


		#endregion

		#region ISetting Members

		/// <summary>
		/// A replacement dataset does not get the Boolean typing that the constructor applied.
		/// </summary>
		PipeSettings ISetting.Setting
		{
			get
			{
				return m_dsConfig;
			}
			set
			{
				m_dsConfig= value;
			}
		}

		#endregion

		#region ISymphoniaFactory Members

		public SYMPHONIA3ENGINELib.MessageFactory FactoryObject
		{
			set
			{
				// A MessageFactory that is not a MessageFactoryClass fails this cast with
				// InvalidCastException.
				m_FactoryObject = (SYMPHONIA3ENGINELib.MessageFactoryClass)value;
			}
			get
			{
				return m_FactoryObject;
			}
		}

		#endregion
	}
}
