using System;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// A change to the projects an organization's user can see, as pushed by the notifications
/// client. For access changes, <see cref="SubjectUserId"/> is the user whose access changed, when
/// known.
/// </summary>
public sealed class ProjectsChange
{
    public ProjectsChangeType Type { get; }

    public DomainProject Project { get; }

    public Guid? SubjectUserId { get; }

    public ProjectsChange(ProjectsChangeType type, DomainProject project, Guid? subjectUserId = null)
    {
        Type = type;
        Project = project.ThrowIfNull(nameof(project));
        SubjectUserId = subjectUserId;
    }

    public override string ToString() => $"{Type} {Project}";
}
