using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Utilities
{
    public class PublishingUtilities
    {
        public static Task<bool> CreateZalsavexProjectIfNotExists(
            Func<IEnumerable<DomainProject>> projectsRepository,
            StreamingState state,
            ITransport transport,
            bool isZalsavex2,
            CancellationToken cancellationToken)
        {
            // If the token is already cancelled, the task is cancelled without the body running.
            return Task.Run(async () =>
            {
                // Returns false and leaves state untouched when there is no organization, the
                // project is already connected, or isZalsavex2 is set.
                if (!state.OrganizationId.HasValue || !state.Project.IsDisconnected() || isZalsavex2)
                {
                    return false;
                }

                // Keep the previous Zalsavex project, in case something happens to prevent switching to a new one
                var oldZalsavexProject = state.Project;

                // Set the Zalsavex project to new one
                state.Project = new DomainProject
                {
                    ProjectName = Zalsavex.Plugin.Resources.UIStrings.ProjectNewName,
                    ProjectId = 0,
                };

                // Any failure from here on, cancellation included, restores oldZalsavexProject before
                // rethrowing.
                try
                {
                    // Try fetching updated project list directly from server
                    IEnumerable<DomainProject> projects;
                    try
                    {
                        // Cancellation propagates, but any other fetch failure falls back to the
                        // local repository. That list may be stale, and the null-result retry
                        // below covers a resulting name clash.
                        projects = await transport.GetOrganizationProjects(state.OrganizationId.Value, false, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // honor the token
                    }
                    catch (Exception)
                    {
                        // fallback
                        projects = projectsRepository();
                    }

                    var baseName = Zalsavex.Plugin.Resources.UIStrings.ProjectNewName;
                    var projectName = CreateUniqueProjectName(baseName, projects);

                    var projectBoardId = Guid.NewGuid();

                    // The placeholder with ProjectId 0 shows the chosen name until the server
                    // confirms the project.
                    state.Project = new DomainProject
                    {
                        ProjectName = projectName,
                        ProjectId = 0,
                    };

                    // create new project with unique name
                    var project = await transport.CreateProject(projectName, state.OrganizationId, projectBoardId, cancellationToken)
                        .ConfigureAwait(false);

                    // Possible race condition: another process beat us to it and won getting the unique name
                    // Try again with new unique name.
                    if (project == null)
                    {
                        // Cancellation is checked before the second server call.
                        cancellationToken.ThrowIfCancellationRequested();

                        // The timestamped name skips CreateUniqueProjectName, and its format
                        // follows the current culture.
                        projectName = baseName + " " + DateTime.Now.ToString(System.Globalization.CultureInfo.CurrentCulture);
                        projectBoardId = Guid.NewGuid(); // create a new board id

                        // set the new project name in case server retains Zalsavex default name
                        state.Project = new DomainProject
                        {
                            ProjectName = projectName,
                            ProjectId = 0,
                        };

                        project = await transport.CreateProject(projectName, state.OrganizationId, projectBoardId, cancellationToken)
                            .ConfigureAwait(false);
                    }

                    // A second null result ends the attempt, and the catch restores the old
                    // project.
                    if (project == null)
                    {
                        throw new InvalidOperationException("Unable to create a new project.");
                    }

                    // short spin to allow updateCache to land
                    var reflected = SpinWait.SpinUntil(
                        () => projectsRepository().Any(p => p.ProjectId == project.ProjectId) || cancellationToken.IsCancellationRequested,
                        TimeSpan.FromSeconds(10));

                    // SpinUntil also stops early on cancellation, so cancellation is checked first
                    // to surface it as OperationCanceledException rather than as "not found". The
                    // wait blocks a pool thread while polling for up to 10 seconds.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (!reflected)
                    {
                        throw new InvalidOperationException("The new project does not appear in the project list.");
                    }

                    // ProjectBoardId is set only on success, and always to the board ID used by
                    // the create call that succeeded.
                    state.Project = project;
                    state.ProjectBoardId = projectBoardId;
                    return true;
                }
                catch
                {
                    // Return the old Zalsavex project back
                    // fixes potential issue when publishing was aborted by the user at a stage after new project creation,
                    // where state.Project doesn't point to ActiveProject anymore and remains a brand new project not synced
                    // with the portal, so it's just as good as null and needs to be switched to the previous valid project.
                    state.Project = oldZalsavexProject;
                    // A bare throw keeps the original exception and stack trace.
                    throw; // let the caller handle and surface errors
                }
            }, cancellationToken);
        }

        private static string CreateUniqueProjectName(string baseName, IEnumerable<DomainProject> existingProjects)
        {
            // Matches the base name alone or followed by a space and digits, ignoring case. With
            // "Base", "base 2" and "Base 5" present the result is "Base 6"; with only "Base" it is
            // "Base 1"; with neither it is "Base".
            var re = new System.Text.RegularExpressions.Regex("^" +
                         System.Text.RegularExpressions.Regex.Escape(baseName) +
                         @"(?: (\d+))?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            var max = 0;
            var used = false;

            foreach (var p in existingProjects)
            {
                var name = p.ProjectName;
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                var m = re.Match(name);
                if (!m.Success)
                {
                    continue;
                }

                used = true;

                // m.Groups[1] is digits if present; empty means the base name itself
                if (m.Groups[1].Success && int.TryParse(m.Groups[1].Value, out var n))
                {
                    max = Math.Max(max, n);
                }
            }

            return !used ? baseName : $"{baseName} {max + 1}";
        }
    }
}
