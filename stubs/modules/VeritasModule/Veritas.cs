// Stand-in for the Veritas module: searches the recent backup job logs of a folder for a failure string.
using System;
using System.IO;
using System.Linq;
using dradaria.agent.framework;

namespace dradaria.agent.module.veritas
{
    public class Veritas : NBaseModule
    {
        public override DTOResponse Execute(DTORequest request)
        {
            string directory = ModuleResult.Parameter(request, Keys.VERITAS_DIRECTORY);
            if (directory != null && directory.Length > 1 && directory[1] == ':') directory = directory.Substring(2); // no drive letters here
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return ModuleResult.Scan(request, Constant.eCategoryState.MisConfigured, "No job log folder: " + directory);
            }
            string pattern = (ModuleResult.Parameter(request, Keys.VERITAS_PREFIX) ?? "") + "*" + (ModuleResult.Parameter(request, Keys.VERITAS_SUFFIX) ?? "");
            double minutes = double.Parse(ModuleResult.Parameter(request, Keys.VERITAS_OFFSET) ?? "1440");
            string search = ModuleResult.Parameter(request, Keys.VERITAS_SEARCH_STRING) ?? "Fail";
            string[] logs = Directory.GetFiles(directory, pattern)
                .Where(f => File.GetLastWriteTime(f) >= DateTime.Now.AddMinutes(-minutes)).ToArray();
            string[] failed = logs.Where(f => File.ReadAllText(f).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            return ModuleResult.Scan(request, failed.Length > 0 ? Constant.eCategoryState.Failed : Constant.eCategoryState.Normal,
                failed.Length > 0 ? "Failed jobs: " + string.Join(", ", failed.Select(Path.GetFileName)) : null,
                "JobLogs", logs.Length.ToString(), "FailedJobs", failed.Length.ToString());
        }
    }
}
