/*
 * Returns a project with a given name, creating it under the given organization when a lookup by
 * name finds none. TryGetTask reads and checks the organization and the trimmed name inputs. On
 * success it fills in a deferred task for the inherited EventTriggeredComponent flow to run with a
 * cancellation token. SetData writes a finished result to the single project output. When
 * TryGetTask adds a warning and returns false, no task is produced for that solve.
 */
using System.Drawing;
using Almetia.Core.Model;
using Grasshopper.Kernel;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Grasshopper.Extensions;
using Zalsavex.Plugin.Grasshopper.Parameters;
using Zalsavex.Plugin.VisualProgramming;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Zalsavex.Plugin.VisualProgramming.Wrappers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Grasshopper.Components
{
    public class CreateProjectComponent : EventTriggeredComponent<ZalsavexProject>
    {
        private static readonly ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();

        public CreateProjectComponent() : base(
            UIStrings_VP.CreateProjectName,
            UIStrings_VP.CreateProjectLabel,
            UIStrings_VP.CreateProjectDesc,
            "Create"
            )
        {
        }

        public override Guid ComponentGuid => GlobalIdentifiers.CreateProjectComponentGuid;
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => VisualProgramming.Utilities.ConvertResourceToBitmap(VisualProgramming.Resources.Icons.new_project);

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new OrganizationParam(
                UIStrings_VP.OrganizationParamName,
                UIStrings_VP.OrganizationParamLabel,
                UIStrings_VP.CreateProjectOrgInputDesc,
                GH_ParamAccess.item));
            pManager.AddTextParameter(
                UIStrings_VP.NameParamName,
                UIStrings_VP.NameParamLabel,
                UIStrings_VP.CreateProjectNameInputDesc,
                GH_ParamAccess.item);
            // The two inputs are added before the base registration, so they hold indices 0 and 1,
            // which TryGetTask reads by number.
            base.RegisterInputParams(pManager);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ProjectParam(
                UIStrings_VP.ProjectParamName,
                UIStrings_VP.ProjectParamLabel,
                UIStrings_VP.CreateProjectOutputDesc,
                GH_ParamAccess.item));
        }

        protected override bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<ZalsavexProject>> task)
        {
            ZalsavexOrganization organization = null;
            // GetData returns false when the input is empty or cannot be converted, and a null
            // organization is rejected too, so CreateProject can read organization.Id without a
            // check.
            if (!dataAccess.GetData(0, ref organization) || organization == null)
            {
                this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Warning,
                    string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.OrganizationParamName));
                return false;
            }
            string name = string.Empty;
            if (!dataAccess.GetData(1, ref name))
            {
                this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Warning,
                    string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.NameParamName));
                return false;
            }
            // Trimming makes a whitespace-only name fail the emptiness check, for example "   "
            // becomes "" and is rejected, while " Site A " is used as "Site A" for both the lookup
            // and the creation.
            name = name.Trim();
            if (string.IsNullOrEmpty(name))
            {
                this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Warning, UIStrings_VP.ErrorBadProjectName);
                return false;
            }
            // The lambda captures the validated organization and name, and the token arrives only
            // when the task is invoked.
            task = async token => await CreateProject(organization, name, token);
            return true;
        }

        protected override void SetData(IGH_DataAccess dataAccess, ZalsavexProject data)
        {
            dataAccess.SetData(0, data);
        }

        private static async Task<ZalsavexProject> CreateProject(ZalsavexOrganization organization, string name, CancellationToken token)
        {
            // The lookup passes only the name, so organization.Id is used only when a new project
            // is created; a null transport result stays null through the conditional conversion.
            Project project = (await Plugin.Instance.Transport.GetProject(name, token))?.ToAlmetiaProject();

            // If we didn't find the project, create it
            if (project == null)
            {
                // Reached only when the lookup gave nothing; a null create result again yields a
                // null project.
                project = (await Plugin.Instance.Transport.CreateProject(
                    name,
                    organization.Id,
                    null,
                    token))?.ToAlmetiaProject();
            }
            
            // Both calls returning null gives a null output rather than a wrapper around nothing.
            return project == null ? null :
                new ZalsavexProject(new ZalsavexProjectWrapper(project));
        }
    }
}
