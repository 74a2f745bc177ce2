using System;
using System.Data;
using System.IO;
using ZALNEZA.TELNORIA.Util;

namespace ZALNEZA.TELNORIA.Setting
{
	/// <summary>
	/// PipeSettings.
	/// </summary>
    public class PipeSettings : DataSet
    {
        private string m_strComponentColumn;
        private ConfigDictionary m_objConfig;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PipeSettings() : base()
        {

        }

        /// <summary>
        /// Set config key.
        /// </summary>
        /// <param name="strTableName">Table Name.</param>
        /// <param name="strFieldName">Field Name.</param>
        /// <param name="strRowFilterName">Row fileter Name.</param>
        /// <param name="strRowFilterValue">Row FIlter value.</param>
        /// <param name="strValue">Value.</param>
        public void SetConfigKey(string strTableName, string strFieldName, string strRowFilterName, string strRowFilterValue, string strValue)
        {
            DataTable objTable;
            DataRow objRow;
            try
            {
                // Tables.Add throws when a table with this name already exists, so the catch falls
                // back to the existing table. Repeated calls therefore reuse one table.
                objTable = this.Tables.Add(strTableName);
            }
            catch
            {
                objTable = this.Tables[strTableName];
            }
            try
            {
                // Only the first row matching the filter is used. When none matches, indexing [0]
                // throws and a new row holding the filter value is appended instead. Single quotes
                // in the value are doubled so they stay inside the quoted filter literal.
                objRow = objTable.Select(strRowFilterName + " = '" + strRowFilterValue.Replace("'", "''") + "'")[0];
            }
            catch
            {
                // The new row gets the filter value, so a later Select on it finds the row.
                objRow = objTable.NewRow();
                objTable.Rows.Add(objRow);
                SetConfigKeyStruct(strTableName, strRowFilterName);
                objRow[strRowFilterName] = strRowFilterValue;
            }
            try
            {
                // Columns.Add throws when the column already exists, and the catch then assigns
                // the value to the existing column. Either way the value ends up written to the
                // row.
                objTable.Columns.Add(new DataColumn(strFieldName));
                objRow[strFieldName] = strValue;
            }
            catch
            {
                objRow[strFieldName] = strValue;
            }
        }

        /// <summary>
        /// Set config key.
        /// </summary>
        /// <param name="strTableName">Table name.</param>
        /// <param name="strFieldName">Field name.</param>
        /// <param name="strValue">Value.</param>
        public void SetConfigKey(string strTableName, string strFieldName, string strValue)
        {
            DataTable objTable;
            DataRow objRow;
            try
            {
                objTable = this.Tables.Add(strTableName);
            }
            catch
            {
                objTable = this.Tables[strTableName];
            }
            try
            {
                // This overload treats the table as a single-row record: row 0 is read or created,
                // and any later rows are ignored.
                objRow = objTable.Rows[0];
            }
            catch
            {
                objRow = objTable.NewRow();
                objTable.Rows.Add(objRow);
            }
            try
            {
                objTable.Columns.Add(new DataColumn(strFieldName));
                objRow[strFieldName] = strValue;
            }
            catch
            {
                objRow[strFieldName] = strValue;
            }
        }

        /// <summary>
        /// Set configuration key struct.
        /// </summary>
        /// <param name="strTableName">Table name.</param>
        /// <param name="strFieldName">Field Name.</param>
        /// <param name="strRowFilterName">Row Filter name.</param>
        /// <param name="strRowFilterValue">Row filter value.</param>
        public void SetConfigKeyStruct(string strTableName, string strFieldName, string strRowFilterName, string strRowFilterValue)
        {
            DataTable objTable;
            DataRow objRow;
            //---Create table called component containing its properties
            try
            {
                objTable = this.Tables.Add(strTableName);
            }
            catch
            {
                objTable = this.Tables[strTableName];
            }
            //---Add a search row of component in the table component
            try
            {
                // The matching row is looked up but never stored or changed, and nothing is added
                // when no row matches. This method only guarantees that the table and column
                // exist.
                objRow = objTable.Select(strRowFilterName + " = '" + strRowFilterValue.Replace("'", "''") + "'")[0];
            }
            catch
            {
            }
            //---Create column that dependent of name
            try
            {
                objTable.Columns.Add(new DataColumn(strFieldName));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Set configuration struct.
        /// </summary>
        /// <param name="strTableName">Table</param>
        /// <param name="strFieldName">Field.</param>
        public void SetConfigKeyStruct(string strTableName, string strFieldName)
        {
            DataTable objTable;
            //---Create table called component containing its properties
            try
            {
                objTable = this.Tables.Add(strTableName);
            }
            catch
            {
                objTable = this.Tables[strTableName];
            }
            //---Create column that dependent of name
            try
            {
                objTable.Columns.Add(new DataColumn(strFieldName));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Get Config Key.
        /// </summary>
        /// <param name="strTableName">Table name.</param>
        /// <param name="strFieldName">Field name.</param>
        /// <param name="strRowFilterName">Filter name.</param>
        /// <param name="strRowFilterValue">Filter value.</param>
        public string GetConfigKey(string strTableName, string strFieldName, string strRowFilterName, string strRowFilterValue)
        {
            try{
                // A missing table, no matching row, or an unknown column all return an empty
                // string, so callers cannot tell a missing key from an empty value.
                return (Tables[strTableName].Select(strRowFilterName+" = '" + strRowFilterValue.Replace("'", "''") + "'")[0][strFieldName]).ToString();
            }
            catch {
                return "";
            }
        
        }

        /// <summary>
        /// Get Config Key.
        /// </summary>
        /// <param name="strTableName">Table Name.</param>
        /// <param name="strFieldName">Field Name.</param>
        public string GetConfigKey(string strTableName, string strFieldName)
        {
            try{
                // Returns an empty string when the table is missing, has no rows, or lacks the
                // column.
                return (Tables[strTableName].Rows[0][strFieldName]).ToString();
            }
            catch {
                return "";
            }
        }

        /// <summary>
        /// Write configuration file.
        /// </summary>
        /// <param name="strFilePath">File path.</param>
        public void Persist(string strFilePath)
        {
            // The schema is written along with the data, so column types and the unique
            // constraints set in InitConfig survive a round trip through Depersist.
            WriteXml(strFilePath, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Read configuration file.
        /// </summary>
        /// <param name="strFilePath">File path.</param>
        public void Depersist(string strFilePath)
        {
            // ReadSchema applies the schema embedded in the file, which must have been written by
            // Persist or in the same format.
            ReadXml(strFilePath, XmlReadMode.ReadSchema);
        }

        /// <summary>
        /// Set component column name.
        /// </summary>
        /// <param name="strColumnName">Column name.</param>
        /// <param name="objConf">Configuration dictionary.</param>
        public void SetComponentColumn(string strColumnName, ConfigDictionary objConf)
        {
            m_strComponentColumn = strColumnName;
            m_objConfig = objConf;
        }
    }

	/// <summary>
	/// Dictionary configuration.
	/// </summary>
    public class ConfigDictionary
        : ISetting
    {
        private PipeSettings m_dsConfig = new PipeSettings();

        /// <summary>
        /// Valid configuration type.
        /// </summary>
        public enum ConfigType
        {
            /// <summary>
            /// Configuration for listener.
            /// </summary>
            configListener,
            /// <summary>
            /// Configuration for processor.
            /// </summary>
            configProcessor,
            /// <summary>
            /// Configuration for step.
            /// </summary>
            configStep
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ConfigDictionary()
        {
            InitConfig();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strConfigPath">Configuration file path.</param>
        public ConfigDictionary(string strConfigPath)
        {
            // Loading from a file skips InitConfig, so the table layout and constraints come only
            // from the schema in the file.
            m_dsConfig.Depersist(strConfigPath);
        }

        private void InitConfig()
        {
            m_dsConfig.SetConfigKeyStruct("Configuration_Composante", "NomLogique");
            m_dsConfig.SetConfigKeyStruct("Configuration_Composante", "Assembly");
            m_dsConfig.SetConfigKeyStruct("Configuration_Composante", "Class");
            m_dsConfig.SetConfigKeyStruct("Configuration_Composante", "Emplacement_config");
            m_dsConfig.SetConfigKeyStruct("Configuration_Composante", "Est_Type_Processeur");
            m_dsConfig.SetConfigKeyStruct("Configuration_Composante", "Description");
            // Tables[0] is the catalogue table only because InitConfig creates it first on a new,
            // empty set. Both unique constraints reject a second component with the same config
            // location or logical name.
            m_dsConfig.Tables[0].Columns["Emplacement_config"].Unique = true;
            m_dsConfig.Tables[0].Columns["NomLogique"].Unique = true;
            // The type is changed while the table is still empty, which DataColumn requires. The
            // Boolean type lets ValidateColumn filter with Est_Type_Processeur = true.
            m_dsConfig.Tables[0].Columns["Est_Type_Processeur"].DataType = Type.GetType("System.Boolean");
        }

        /// <summary>
        /// Get the settings.
        /// </summary>
        public PipeSettings Setting
        {
            get
            {
                return m_dsConfig;
            }
            set
            {
                m_dsConfig = value;
            }
        }

        /// <summary>
        /// Validate column .
        /// </summary>
        /// <param name="pipeConfig">Pipe configuration.</param>
        /// <param name="dataColumn">Column.</param>
        /// <param name="mustBeTypeProcessor">The type processor.</param>
        /// <returns>True if success otherwise false.</returns>
        public bool ValidateColumn(PipeSettings pipeConfig, DataColumn dataColumn, bool mustBeTypeProcessor)
        {
            // Each value of the given column in pipeConfig must name a catalogue entry. The check
            // stops at the first value that is not found, and a table with no rows counts as
            // valid.
            for (int index = 0; index < pipeConfig.Tables[dataColumn.Table.TableName].Rows.Count; index++)
            {
                // A DBNull cell becomes an empty string, which fails validation unless the
                // catalogue holds an entry with an empty name.
                string strName = pipeConfig.Tables[dataColumn.Table.TableName].Rows[index][dataColumn.ColumnName].ToString().Replace("'", "''");
                string filter;
                if (!mustBeTypeProcessor)
                    filter = "NomLogique = '" + strName + "'";
                else
                    filter = "NomLogique = '" + strName + "' and Est_Type_Processeur = true";
                if (this.m_dsConfig.Tables["Configuration_Composante"].Select(filter).Length == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Get configuration structure.
        /// </summary>
        /// <param name="strNomLogique">Name.</param>
        /// <returns>Return the info in a configuration structure.</returns>
        public ConfigStruct GetConfigStruct(string strNomLogique)
        {
            DataRow[] dc;
            ConfigStruct configStruct = new ConfigStruct();
            try
            {
                // A null name is searched as an empty string, and quotes are doubled so names such
                // as O'Brien filter correctly.
                dc = this.m_dsConfig.Tables["Configuration_Composante"].
                    Select("NomLogique = '" + (strNomLogique ?? "").Replace("'", "''") + "'");
              
            }
            catch
            {
                // Any Select failure, such as a missing catalogue table, is reported as an invalid
                // logical name.
                throw new Exception("Nom logique invalide");
                
            }
            // An unknown name also throws, so a returned struct always comes from a catalogue row.
            if (dc.Length == 0)
            {
                throw new Exception("Nom logique invalide"); ;
            }
            configStruct.Assembly = StringUtilities.RemoveEscapeCharacters(dc[0]["Assembly"].ToString());
            configStruct.Class = StringUtilities.RemoveEscapeCharacters(dc[0]["Class"].ToString());
            configStruct.Path = StringUtilities.RemoveEscapeCharacters(dc[0]["Emplacement_config"].ToString());
            // The Boolean flag is kept as text, so Type holds "True", "False", or an empty string
            // when the cell is null.
            configStruct.Type = StringUtilities.RemoveEscapeCharacters(dc[0]["Est_Type_Processeur"].ToString());
			configStruct.Description = StringUtilities.RemoveEscapeCharacters(dc[0]["Description"].ToString());
            // The name is stored exactly as passed in, not as it appears in the catalogue row.
            configStruct.NomLogique = strNomLogique;
            return configStruct;

        }

        /// <summary>
        /// Struct definition for config struct.
        /// </summary>
        public struct ConfigStruct
        {
            public string NomLogique;
            public string Assembly;
            public string Class;
            public string Path;
            public string Type;
			public string Description;
        }

    }

    /// <summary>
    /// Define setting.
    /// </summary>
    public interface ISetting
    {
        /// <summary>
        /// Settings.
        /// </summary>
        PipeSettings Setting
        {
            get;
            set;
        }
    }
}
