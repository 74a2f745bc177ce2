/*
 * Both members have empty bodies, so constructing or updating changes no state.
 */
namespace ZALNEZA.TELNORIA.Util
{
    public class SQLFileDatasetGenerator
    {
        public SQLFileDatasetGenerator(string strFileLocation)
        {

        }

        public void UpdateDataset(string strObjectName)
        {

        }
    }
}
