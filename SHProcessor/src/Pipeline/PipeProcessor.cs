/*
 * Runs a configured chain of pipeline components in order, and can itself sit as one step inside
 * another such chain. Initialize reads each step row, resolves its component name through the
 * shared config dictionary, creates the instance by reflection and hands it the settings, event
 * log, message factory and dictionary it supports. ExecPipeline then passes the same in/out
 * message strings through every stored instance. It also shares one Errors collection among them
 * and decides whether to skip later steps after a failure. ComponentDictionnary, and EventObject
 * when tracing is on, must be set before Initialize or Setting is used.
 */
using System;
using System.Data;
using System.Diagnostics;
using SYMPHONIA3ENGINELib;
using ZALNEZA.TELNORIA;
using ZALNEZA.TELNORIA.Setting;
using ZALNEZA.TELNORIA.Util;
using ZALNEZA.TELNORIA.Symphonia;

namespace ZALNEZA.TELNORIA.Pipeline
{
    public class PipeProcessor : IPipelineElement, ISetting, ISymphoniaFactory, ITracing, IPipelineProcessor
    {
        private const string CE_CONFIGSTEP = "Configuration_Etape_Execution";
        private const string CE_PIPELINEOBJECT = "Composante";
        private const string CE_MAINCONFIG = "Configuration_Principale";
        private const string CE_ENABLETRACING = "Active_Trace";

        /// <summary>
        /// Holds two tables: the main table with the Boolean tracing flag, and the step table whose
        /// component column lists one component name per pipeline step.
        /// </summary>
        private PipeSettings m_dsConfig = new PipeSettings();
        /// <summary>
        /// Keyed by the step's row index as a string ("0", "1", ...), so ExecPipeline can walk the
        /// steps in the same order as the config rows.
        /// </summary>
        private PipelineElementInterfaceDictionary m_PipeInstances = new PipelineElementInterfaceDictionary();
        private ConfigDictionary m_mainConfigDictionary;
        private DataColumn m_ComponentColumn;
        private bool m_blnTraceEnable = false;
        private	MessageFactoryClass m_FactoryObject;
        private EventLog m_objEvent;

        public PipeProcessor()
        {
            m_dsConfig.SetConfigKeyStruct(CE_MAINCONFIG, CE_ENABLETRACING);
            m_dsConfig.Tables[CE_MAINCONFIG].Columns[CE_ENABLETRACING].DataType = Type.GetType("System.Boolean");

            m_dsConfig.SetConfigKeyStruct(CE_CONFIGSTEP, CE_PIPELINEOBJECT);
            // Points at the column in this constructor-made settings object; after Setting is
            // replaced, InitComponentColumn re-points it to the new one.
            ComponentColumn = m_dsConfig.Tables[CE_CONFIGSTEP].Columns[CE_PIPELINEOBJECT];
        }

        #region IPipelineElement Members

        public bool ContinuOnError
        {
            get
            {
                // When this processor is a step in a parent pipeline, it is skipped whenever an
                // earlier step has failed.
                return false;
            }
        }

        public void ExecPipeline(ref string strInMessage, ref string strOutMessage)
        {
            bool blnThrowErrors = false;
            // The tracing flag is reread on every run, and the value stays in the field, which is
            // also what Initialize's trace check sees.
            m_blnTraceEnable = (m_dsConfig.GetConfigKey(CE_MAINCONFIG, CE_ENABLETRACING).ToString().ToUpper() == "TRUE");
            if (m_blnTraceEnable)
                m_objEvent.WriteEntry("Execution du Pipeline pour le PipeProcesseur", EventLogEntryType.Information);

            Errors objErrors = new Errors();
			for (int i = 0; i < m_PipeInstances.Count; i++)
			{
                if (ReflectionHelper.HasInterface(m_PipeInstances[i.ToString()].GetType(), "ZALNEZA.TELNORIA.Util.IErrors"))
                {
				    IErrors objErrorObject = (IErrors)m_PipeInstances[i.ToString()];
				    objErrorObject.ErrorsObject = objErrors;
                }
				IPipelineElement objPipelineElement = m_PipeInstances[i.ToString()];
				// A step runs unless an earlier step failed and this one does not continue on
				// error; running resets the flag. With steps A, B and C where only C continues on
				// error, an Errors thrown by A skips B and still runs C, which clears the flag.
				if (!(blnThrowErrors && !objPipelineElement.ContinuOnError))
				{
				    blnThrowErrors = false;
                    try
                    {
                        objPipelineElement.ExecPipeline(ref strInMessage, ref strOutMessage);
                    }
                    catch (Errors objCatchedErrors)
                    {
                        // Errors are accumulated and logged as warnings rather than rethrown, so
                        // the run keeps going; any other exception ends the whole run.
                        objErrors += objCatchedErrors;
                        ManageError(objCatchedErrors);
						blnThrowErrors = true;
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
				}
                // This trace entry is written for skipped steps as well as run ones.
                if (m_blnTraceEnable)
                    m_objEvent.WriteEntry("Creation de l'instance" + m_PipeInstances[i.ToString()].ToString(), EventLogEntryType.Information);
			}
        }

        public void Initialize()
        {
            for (int i = 0; i < m_dsConfig.Tables[CE_CONFIGSTEP].Rows.Count; i++)
            {
                if (m_blnTraceEnable)
                    m_objEvent.WriteEntry("Creation des objets de Pipeline en memoire " + m_dsConfig.Tables[CE_CONFIGSTEP].Rows[i].ToString(),EventLogEntryType.Information);
                // Each step's component name is the key into the main dictionary, which supplies
                // the assembly, class and settings path.
                ConfigDictionary.ConfigStruct stParameters = m_mainConfigDictionary.GetConfigStruct(m_dsConfig.Tables[CE_CONFIGSTEP].Rows[i][CE_PIPELINEOBJECT].ToString());
                object objFlux;
                string assemblyName = stParameters.Assembly;
                string className = stParameters.Class;
                string setSettingPath = stParameters.Path;
                try
                {
                    EventLog.WriteEntry("PipeProcessor.Initialize()", "will load asssembly " + assemblyName);
                    objFlux = ReflectionHelper.CreateInstance(assemblyName, className);
                }
                catch
                {
                    throw new Exception("Impossible de creer l'instance IPipeline");
                }

                if (!(ReflectionHelper.HasInterface(objFlux.GetType(), "ZALNEZA.TELNORIA.Pipeline.IPipelineElement")))
                    throw new Exception("Les objets du Pipeline doivent implémenter IPipelineElement : Erreur " + objFlux.ToString());

                IPipelineElement objInterface = (IPipelineElement)objFlux;

                if (ReflectionHelper.HasInterface(objFlux.GetType(), "ZALNEZA.TELNORIA.Setting.ISetting"))
                {
                    ISetting objSetting = (ISetting)objFlux;
                    // An empty path leaves the component with its default settings.
                    if (setSettingPath != "")
                    {
                        objSetting.Setting.Depersist(setSettingPath);
                    }
                }

                if (ReflectionHelper.HasInterface(objFlux.GetType(), "ZALNEZA.TELNORIA.Util.ITracing"))
                {
                    ITracing objTracing = (ITracing)objFlux;
                    objTracing.EventObject = m_objEvent;
                }

                if (ReflectionHelper.HasInterface(objFlux.GetType(), "ZALNEZA.TELNORIA.Symphonia.ISymphoniaFactory"))
                {
                    ISymphoniaFactory objSymphoniaFactory = (ISymphoniaFactory)objFlux;
                    // A null factory is not passed on, so the component keeps whatever factory it
                    // already has.
                    if (m_FactoryObject != null)
                        objSymphoniaFactory.FactoryObject = m_FactoryObject;
                }


                if (ReflectionHelper.HasInterface(objFlux.GetType(), "ZALNEZA.TELNORIA.Pipeline.IPipelineProcessor"))
                {
                    // Nested processors receive the same dictionary and are initialized here,
                    // recursively. Other components are not initialized by this method.
                    IPipelineProcessor objProcessor = (IPipelineProcessor)objFlux;
                    objProcessor.ComponentDictionnary = m_mainConfigDictionary;
                    objInterface.Initialize();
                }

                // The key matches the string index that ExecPipeline uses for lookups.
                m_PipeInstances.Add(i.ToString(), objInterface);
            }
        }

        #endregion

        #region ISetting Members

        public PipeSettings Setting
        {
            get { return m_dsConfig; }
            set
            {
                // New settings are checked against the component column through the main
                // dictionary, so ComponentDictionnary must already be set.
                if (!m_mainConfigDictionary.ValidateColumn(value, m_ComponentColumn, false))
                {
                    throw new Exception("Valeur invalide");
                }
                m_dsConfig = value;
            }
        }

        #endregion

        #region ISymphoniaFactory Members

        public MessageFactory FactoryObject
        {
            get
            {
                return m_FactoryObject;
            }
            set
            {
                // The cast means that any MessageFactory that is not a MessageFactoryClass fails
                // here with InvalidCastException.
                m_FactoryObject = (MessageFactoryClass)value;
            }
        }

        #endregion

        #region IPipelineProcessor Members

        public ConfigDictionary ComponentDictionnary
        {
            set { m_mainConfigDictionary = value; }
        }

        public DataColumn ComponentColumn
        {
            set { m_ComponentColumn = value; }
        }

        public void InitComponentColumn()
        {
            ComponentColumn = m_dsConfig.Tables[CE_CONFIGSTEP].Columns[CE_PIPELINEOBJECT];
        }

        #endregion

        #region ITracing Members

        public EventLog EventObject
        {
            get
            {
                return m_objEvent;
            }
            set
            {
                m_objEvent = value;
            }
        }

        #endregion

        #region private methods
        private void ManageError(Errors objErrors)
		{
			// Writes one warning entry per error in the form "code : message", using the event log
			// set through EventObject.
			for (int i = 0; i < objErrors.Count(); i++)
				m_objEvent.WriteEntry(objErrors.Item(i).Code + " : " + objErrors.Item(i).Message, EventLogEntryType.Warning);
		}
        #endregion

    }
}
