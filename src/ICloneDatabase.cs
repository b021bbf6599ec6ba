/*
 * Declares the steps of cloning a database: validating a target, rejecting a target that is the
 * source itself, creating the target database with a given SRID, and copying one data source into
 * another.
 */
using LANNOLOR.Amelia.DataModule.Interface.Services;
using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;

namespace LANNOLOR.Amelia.Tools.SubmodelManager
{
    public interface ICloneDatabase
    {
        bool Validate(ProjectModuleSelectionData target, out string error);

        bool ValidateSelfReflection(ProjectModuleSelectionData source, ProjectModuleSelectionData target, out string error);

        IDataSource CreateDatabase(ProjectModuleSelectionData projectModuleSelectionData, int srid, out string error);

        void CopyDatabase(BaseDataSource source, BaseDataSource target);
    }
}
