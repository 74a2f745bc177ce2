using System.Data;
using ZALNEZA.TELNORIA.Setting;

namespace ZALNEZA.TELNORIA.Pipeline
{
    /// <summary>
    /// A pipeline element that builds its steps from the component dictionary. ComponentColumn is
    /// the settings column whose values must name components of that dictionary.
    /// </summary>
    public interface IPipelineProcessor
    {
        ConfigDictionary ComponentDictionnary { set; }

        DataColumn ComponentColumn { set; }

        void InitComponentColumn();
    }
}
