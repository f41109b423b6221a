// Stand-in for the product's backend: everything it holds, in memory. Users come from the access tokens they call
// with; each new user gets an organization of their own. Projects hold their members, the objects their changesets
// created (boards, assets, comments, ...), the changesets themselves and their artifacts. Backend 2's models are in
// ModelStore. One lock guards it all.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Backend.StandIn;

public static class Roles
{
    public const int ProjectOwner = 4;
    public const int ProjectEditor = 5;
    public const int ProjectReviewer = 6;
    public const int ProjectViewer = 7;
    public const int OrganizationAdmin = 100;
    public const int OrganizationMember = 101;

    private static readonly HashSet<string> EditorDenied =
    [
        "PROJECT:REMOVE_PROJECT", "PROJECT:MANAGE_PROJECT_ACCESS", "PROJECT:CAN_SET_ROLE_OWNER", "PROJECT:CAN_MANAGE_ROLE_OWNER",
    ];

    private static readonly HashSet<string> ReviewerAllowed =
    [
        "PROJECT:VIEW", "PROJECT:VIEW_BOARDS", "PROJECT:REVIEW", "PROJECT:COMMENT", "PROJECT:ADD_EDIT_MARKUP",
    ];

    private static readonly HashSet<string> OrganizationMemberAllowed =
    [
        "ORG:VIEW_ORGANIZATION", "ORG:VIEW_PROJECTS", "ORG:VIEW_ALL_ORG_USERS", "ORG:CREATE_PROJECTS",
    ];

    /// <summary>Whether a project role grants a permission; unknown permissions are granted to owners only.</summary>
    public static bool ProjectAllows(int? role, string permission) => role switch
    {
        ProjectOwner => permission.StartsWith("PROJECT:", StringComparison.Ordinal),
        ProjectEditor => permission.StartsWith("PROJECT:", StringComparison.Ordinal) && !EditorDenied.Contains(permission),
        ProjectReviewer => ReviewerAllowed.Contains(permission),
        ProjectViewer => permission is "PROJECT:VIEW" or "PROJECT:VIEW_BOARDS",
        _ => false,
    };

    public static bool OrganizationAllows(int? role, string permission) => role switch
    {
        OrganizationAdmin => permission.StartsWith("ORG:", StringComparison.Ordinal),
        OrganizationMember => OrganizationMemberAllowed.Contains(permission),
        _ => false,
    };

    /// <summary>The events' project role for one of the REST role numbers.</summary>
    public static Zalsavex.Events.V1.ProjectRole ToEventRole(int role) => role switch
    {
        ProjectOwner => Zalsavex.Events.V1.ProjectRole.Owner,
        ProjectEditor => Zalsavex.Events.V1.ProjectRole.Editor,
        ProjectReviewer => Zalsavex.Events.V1.ProjectRole.Reviewer,
        ProjectViewer => Zalsavex.Events.V1.ProjectRole.Viewer,
        _ => Zalsavex.Events.V1.ProjectRole.Unspecified,
    };
}

public sealed class UserRecord
{
    public Guid Id { get; init; }
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public JsonNode? Settings { get; set; }
}

public sealed class OrganizationRecord
{
    public Guid Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public Guid AccountId { get; init; }
    public Guid CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public Dictionary<Guid, int> Members { get; } = new();
}

public sealed class StoredObject
{
    public required JsonObject Json { get; set; }
    public Guid? AssetId { get; set; }
    public Guid? BoardId { get; set; }
}

public sealed class ChangesetRecord
{
    public Guid Id { get; init; }
    public Guid? ParentId { get; init; }
    public Guid Author { get; init; }
    public DateTime Timestamp { get; init; }
    public JsonArray Changes { get; init; } = new();
    public List<JsonObject> Artifacts { get; } = new();
}

public sealed class ProjectRecord
{
    public long Id { get; init; }
    public Guid Guid { get; init; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public JsonNode? Units { get; set; }
    public Guid CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public Guid ModifiedBy { get; set; }
    public DateTime ModifiedAt { get; set; }
    public Dictionary<Guid, int> Members { get; } = new();
    public Dictionary<Guid, StoredObject> Objects { get; } = new();
    public List<ChangesetRecord> Changesets { get; } = new();

    public IEnumerable<StoredObject> OfType(params uint[] types) => Objects.Values.Where(o => types.Contains(o.Json.ObjectType() ?? 0));
}

public sealed class RepresentationRecord
{
    public Guid Id { get; init; }
    public long ProjectId { get; init; }
    public string MimeType { get; init; } = string.Empty;
    public Guid CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public byte[]? Data { get; set; }
}

public sealed class BackendState
{
    public const uint DeletedObjectType = 1;
    public const uint CommentType = 5;
    public const uint BoardType = 6;
    public const uint AssetInstanceType = 10;
    public static readonly uint[] AssetTypes = [9, 11, 13, 14, 17];

    private readonly byte[] uploadKey = RandomNumberGenerator.GetBytes(32);
    private long nextProjectId = 1;

    public object Gate { get; } = new();
    public Dictionary<Guid, UserRecord> Users { get; } = new();
    public Dictionary<Guid, OrganizationRecord> Organizations { get; } = new();
    public Dictionary<long, ProjectRecord> Projects { get; } = new();
    public Dictionary<Guid, RepresentationRecord> Representations { get; } = new();
    public ModelStore Models { get; } = new();

    /// <summary>The caller's record, created with an organization of their own on first sight. Call under Gate.</summary>
    public UserRecord EnsureUser(ClaimsPrincipal principal)
    {
        var id = principal.UserId();
        if (!Users.TryGetValue(id, out var user))
        {
            user = new UserRecord { Id = id, CreatedAt = DateTime.UtcNow };
            Users[id] = user;
            var organization = new OrganizationRecord
            {
                Id = Guid.NewGuid(),
                AccountId = Guid.NewGuid(),
                CreatedBy = id,
                CreatedAt = user.CreatedAt,
            };
            organization.Members[id] = Roles.OrganizationAdmin;
            Organizations[organization.Id] = organization;
        }

        user.Email = principal.Email();
        user.Name = principal.Name();
        foreach (var organization in Organizations.Values.Where(o => o.CreatedBy == id && o.Name.Length == 0))
        {
            organization.Name = $"{user.Name}'s organization";
        }

        return user;
    }

    public ProjectRecord? FindProject(string idOrGuid)
    {
        if (long.TryParse(idOrGuid, out var id))
        {
            return Projects.GetValueOrDefault(id);
        }

        return Guid.TryParse(idOrGuid, out var guid) ? Projects.Values.FirstOrDefault(p => p.Guid == guid) : null;
    }

    public ProjectRecord? FindProject(Guid guid) => Projects.Values.FirstOrDefault(p => p.Guid == guid);

    /// <summary>The user's role on the project: their own, else owner for the organization's admins.</summary>
    public int? ProjectRole(ProjectRecord project, Guid userId)
    {
        if (project.Members.TryGetValue(userId, out var role))
        {
            return role;
        }

        return Organizations.TryGetValue(project.OrganizationId, out var organization)
               && organization.Members.GetValueOrDefault(userId) == Roles.OrganizationAdmin
            ? Roles.ProjectOwner
            : null;
    }

    public IEnumerable<OrganizationRecord> OrganizationsOf(Guid userId) =>
        Organizations.Values.Where(o => o.Members.ContainsKey(userId)).OrderBy(o => o.CreatedAt);

    public ProjectRecord CreateProject(string name, Guid organizationId, Guid creator, JsonNode? units)
    {
        var now = DateTime.UtcNow;
        var project = new ProjectRecord
        {
            Id = nextProjectId++,
            Guid = Guid.NewGuid(),
            OrganizationId = organizationId,
            Name = name,
            Units = units?.DeepClone(),
            CreatedBy = creator,
            CreatedAt = now,
            ModifiedBy = creator,
            ModifiedAt = now,
        };
        project.Members[creator] = Roles.ProjectOwner;
        Projects[project.Id] = project;
        return project;
    }

    /// <summary>Applies a changeset's changes (create, modify, delete by object id) and records it. Call under Gate.
    /// Returns the objects it touched, with the deleted ones as deleted-object records.</summary>
    public List<JsonObject> ApplyChangeset(ProjectRecord project, JsonNode request, Guid? assetId, Guid author)
    {
        var now = DateTime.UtcNow;
        var changes = request.Get("changes") as JsonArray ?? new JsonArray();
        var boardId = request.GuidOf("boardId");
        var touched = new List<JsonObject>();
        foreach (var change in changes)
        {
            if (change.Get("almetiaObject") is not JsonObject sent || sent.GuidOf("almetiaObjectId") is not { } objectId)
            {
                continue;
            }

            var changeType = change.LongOf("changeType") ?? 1;
            if (changeType == 3)
            {
                if (project.Objects.Remove(objectId, out var removed))
                {
                    touched.Add(new JsonObject
                    {
                        ["almetiaObjectType"] = DeletedObjectType,
                        ["almetiaObjectId"] = objectId.ToString(),
                        ["deletedAlmetiaObjectType"] = removed.Json.ObjectType() ?? 0,
                        ["parentObjectId"] = removed.Json.Text("parentObjectId"),
                    });
                }

                continue;
            }

            var json = (JsonObject)sent.DeepClone();
            if (project.Objects.TryGetValue(objectId, out var existing))
            {
                // A modification keeps who created the object and when.
                foreach (var key in new[] { "createdBy", "createdByUuid", "createdTimestamp" })
                {
                    json.Set(key, existing.Json.Get(key)?.DeepClone());
                }
            }
            else
            {
                json.Set("createdBy", Users[author].Name);
                json.Set("createdByUuid", author.ToString());
                json.Set("createdTimestamp", JsonHelpers.Iso(now));
            }

            json.Set("modifiedBy", Users[author].Name);
            json.Set("modifiedByUuid", author.ToString());
            json.Set("modifiedTimestamp", JsonHelpers.Iso(now));
            var isAsset = AssetTypes.Contains(json.ObjectType() ?? 0);
            project.Objects[objectId] = new StoredObject
            {
                Json = json,
                AssetId = isAsset ? null : assetId ?? existing?.AssetId,
                BoardId = boardId ?? existing?.BoardId,
            };
            touched.Add(json);
        }

        project.Changesets.Add(new ChangesetRecord
        {
            Id = request.GuidOf("changesetId") ?? Guid.NewGuid(),
            ParentId = request.GuidOf("parentChangesetId"),
            Author = author,
            Timestamp = now,
            Changes = (JsonArray)changes.DeepClone(),
        });
        project.ModifiedAt = now;
        project.ModifiedBy = author;
        return touched;
    }

    /// <summary>Whether the object lies in the asset: stored under it, or under it by its chain of parents.</summary>
    public bool IsInAsset(ProjectRecord project, StoredObject stored, Guid assetId)
    {
        var current = stored;
        for (var depth = 0; current != null && depth < 64; depth++)
        {
            if (current.AssetId == assetId)
            {
                return true;
            }

            var parent = current.Json.GuidOf("parentObjectId");
            if (parent == assetId)
            {
                return true;
            }

            current = parent is { } p ? project.Objects.GetValueOrDefault(p) : null;
        }

        return false;
    }

    public string UploadSignature(string key) =>
        Convert.ToHexString(HMACSHA256.HashData(uploadKey, Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
}
