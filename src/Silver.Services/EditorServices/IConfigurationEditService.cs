/*
 * Declares loading of solution configuration edit models, with an optional forced reload and load
 * events, and saving of a single solution edit model.
 */
using Silver.Core;
using Silver.Models.EditModel.Solution;
using System;
using System.Collections.Generic;

namespace Silver.Services.EditorServices
{
    public interface IConfigurationEditService
    {
        event Action OnLoadComplete;
        event Action<int, int> OnLoadProgress;
        List<SASolutionEditModel> GetSolutionConfigurations(bool forceReload = false);
        void SaveSolution(SASolutionEditModel solutionEditModel);
    }
}
