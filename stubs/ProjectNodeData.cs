// Stand-in for the host program's project node data: the database kinds and the selection of a
// model database that the submodel manager works on.
namespace LANNOLOR.Amelia.ProjectNodeData.Interface
{
    public enum DBTypes
    {
        PostGIS,
        SpatiaLite
    }
}

namespace LANNOLOR.Amelia.ProjectNodeData.SetupCommon
{
    using LANNOLOR.Amelia.ProjectNodeData.Interface;

    public class ProjectModuleSelectionData
    {
        public DBTypes DBType { get; set; }
        public string ServerName { get; set; }
        public string DBName { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DBFilePath { get; set; }
    }
}
