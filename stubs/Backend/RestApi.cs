// Stand-in for the product's backend: the REST API under /v1 that the plug-in core calls, for both backends (a
// project is found by its number or its GUID). Bodies may come gzip-compressed. Objects sent in changesets are kept
// as the JSON they came in, stamped with who changed them and when, and handed back by the asset, scene-state and
// comment routes. Representations get an upload target on this server (/uploads), signed per representation.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Backend.StandIn;

public static class RestApi
{
    private static readonly SymmetricSecurityKey CommunityKey = new(RandomNumberGenerator.GetBytes(32));

    public static void MapRestApi(this WebApplication app)
    {
        MapUsersAndOrganizations(app);
        MapProjects(app);
        MapAssetsAndChangesets(app);
        MapRepresentations(app);
    }

    private static void MapUsersAndOrganizations(WebApplication app)
    {
        app.MapGet("/v1/user", (HttpContext c, BackendState s) => Locked(s, () => JsonHelpers.Json(UserJson(s.EnsureUser(c.User)))));

        app.MapGet("/v1/user/settings", (HttpContext c, BackendState s) => Locked(s, () =>
        {
            // A user who has saved nothing yet has empty settings, which the plug-ins then fill in.
            var user = s.EnsureUser(c.User);
            return JsonHelpers.Json(user.Settings ?? new JsonObject { ["propertyBlob"] = new JsonObject() });
        }));

        app.MapPut("/v1/user/settings", async (HttpContext c, BackendState s) =>
        {
            var body = await JsonHelpers.ReadBodyAsync(c.Request);
            return Locked(s, () =>
            {
                if (body is not JsonObject)
                {
                    return Results.BadRequest("A settings object is expected.");
                }

                s.EnsureUser(c.User).Settings = body;
                return JsonHelpers.Json(body);
            });
        });

        app.MapPost("/v1/community/auth", (HttpContext c, BackendState s) => Locked(s, () =>
        {
            var user = s.EnsureUser(c.User);
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Claims = new Dictionary<string, object> { ["sub"] = user.Id.ToString(), ["email"] = user.Email, ["name"] = user.Name },
                Audience = "community",
                Expires = DateTime.UtcNow.AddHours(1),
                SigningCredentials = new SigningCredentials(CommunityKey, SecurityAlgorithms.HmacSha256),
            });
            return JsonHelpers.Json(new JsonObject { ["accessToken"] = token });
        }));

        // Backend 1 names the user; backend 2 lists the caller's own organizations.
        app.MapGet("/v1/organizations/{userId:guid}/organizations", (Guid userId, HttpContext c, BackendState s) => Locked(s, () =>
            s.EnsureUser(c.User).Id != userId
                ? Results.StatusCode(StatusCodes.Status403Forbidden)
                : JsonHelpers.Json(new JsonArray(s.OrganizationsOf(userId).Select(o => (JsonNode)OrganizationJson(o, s)).ToArray()))));

        app.MapGet("/v1/organizations", (HttpContext c, BackendState s) => Locked(s, () =>
            JsonHelpers.Json(new JsonArray(s.OrganizationsOf(s.EnsureUser(c.User).Id).Select(o => (JsonNode)OrganizationJson(o, s)).ToArray()))));

        app.MapGet("/v1/organizations/{organizationId:guid}/user", (Guid organizationId, HttpContext c, BackendState s) => Locked(s, () =>
        {
            var caller = s.EnsureUser(c.User);
            if (!s.Organizations.TryGetValue(organizationId, out var organization) || !organization.Members.ContainsKey(caller.Id))
            {
                return Results.NotFound();
            }

            return JsonHelpers.Json(new JsonArray(organization.Members
                .Select(m => (JsonNode)OrganizationUserJson(s.Users[m.Key], m.Value)).ToArray()));
        }));

        app.MapGet("/v1/organizations/{organizationId:guid}/user/{userId:guid}", (Guid organizationId, Guid userId, HttpContext c, BackendState s) => Locked(s, () =>
        {
            var caller = s.EnsureUser(c.User);
            return s.Organizations.TryGetValue(organizationId, out var organization)
                   && organization.Members.ContainsKey(caller.Id)
                   && organization.Members.TryGetValue(userId, out var role)
                ? JsonHelpers.Json(OrganizationUserJson(s.Users[userId], role))
                : Results.NotFound();
        }));

        app.MapGet("/v1/authorize/user/{userId:guid}/projects/{projectId}/check", (Guid userId, string projectId, HttpContext c, BackendState s) => Locked(s, () =>
        {
            s.EnsureUser(c.User);
            var project = s.FindProject(projectId);
            var role = project == null ? null : s.ProjectRole(project, userId);
            return Checks(c, permission => Roles.ProjectAllows(role, permission));
        }));

        app.MapGet("/v1/authorize/user/{userId:guid}/organization/{organizationId:guid}/check", (Guid userId, Guid organizationId, HttpContext c, BackendState s) => Locked(s, () =>
        {
            s.EnsureUser(c.User);
            int? role = s.Organizations.TryGetValue(organizationId, out var organization) && organization.Members.TryGetValue(userId, out var r) ? r : null;
            return Checks(c, permission => Roles.OrganizationAllows(role, permission));
        }));

        // Billing: every account answers unpaid, and its latest agreement has ended.
        app.MapGet("/v1/accounts/{accountId:guid}", (Guid accountId, HttpContext c, BackendState s) => Locked(s, () =>
        {
            var caller = s.EnsureUser(c.User);
            var organizations = s.Organizations.Values.Where(o => o.AccountId == accountId && o.Members.ContainsKey(caller.Id)).ToList();
            if (organizations.Count == 0)
            {
                return Results.NotFound();
            }

            var account = new JsonObject
            {
                ["accountId"] = accountId.ToString(),
                ["name"] = organizations[0].Name,
                ["isPaymentCurrent"] = false,
                ["organizationIds"] = new JsonArray(organizations.Select(o => (JsonNode)o.Id.ToString()).ToArray()),
                ["createdAt"] = JsonHelpers.Iso(organizations[0].CreatedAt),
            };
            if (c.Request.Query["includeOwnerUserIds"] == "true")
            {
                account["ownerUserIds"] = new JsonArray(organizations.Select(o => (JsonNode)o.CreatedBy.ToString()).Distinct().ToArray());
            }

            return JsonHelpers.Json(account);
        }));

        app.MapGet("/v1/accounts/{accountId:guid}/latestAgreement", (Guid accountId, HttpContext c, BackendState s) => Locked(s, () =>
        {
            var caller = s.EnsureUser(c.User);
            var organization = s.Organizations.Values.FirstOrDefault(o => o.AccountId == accountId && o.Members.ContainsKey(caller.Id));
            if (organization == null)
            {
                return Results.NotFound();
            }

            var started = JsonHelpers.Iso(organization.CreatedAt);
            return JsonHelpers.Json(new JsonObject
            {
                ["agreementId"] = new Guid(MD5.HashData(accountId.ToByteArray())).ToString(),
                ["accountId"] = accountId.ToString(),
                ["startedAt"] = started,
                ["endsAt"] = started,
                ["isActive"] = false,
                ["isTrialPeriodActive"] = false,
            });
        }));
    }

    private static void MapProjects(WebApplication app)
    {
        app.MapGet("/v1/projects", (HttpContext c, BackendState s) => Locked(s, () =>
        {
            var caller = s.EnsureUser(c.User);
            var query = c.Request.Query;
            var permission = query["permission"].ToString();
            Guid? organizationId = Guid.TryParse(query["organizationId"], out var o) ? o : null;
            var name = query["name"].ToString();
            var projects = s.Projects.Values
                .Where(p => (organizationId == null || p.OrganizationId == organizationId)
                            && (name.Length == 0 || p.Name == name)
                            && s.ProjectRole(p, caller.Id) is { } role
                            && (permission.Length == 0 || Roles.ProjectAllows(role, permission)))
                .OrderBy(p => p.Id)
                .Select(p => (JsonNode)ProjectJson(p, s));
            return JsonHelpers.Json(new JsonArray(projects.ToArray()));
        }));

        app.MapPost("/v1/projects", async (HttpContext c, BackendState s, Notifier notifier) =>
        {
            var body = await JsonHelpers.ReadBodyAsync(c.Request);
            JsonObject json;
            ProjectRecord project;
            List<Guid> viewers;
            lock (s.Gate)
            {
                var caller = s.EnsureUser(c.User);
                var name = body.Text("projectName");
                if (string.IsNullOrWhiteSpace(name))
                {
                    return Results.BadRequest("projectName is required.");
                }

                var organizationId = body.GuidOf("organizationId")
                                     ?? (Guid.TryParse(c.Request.Query["organizationId"], out var q) ? q : s.OrganizationsOf(caller.Id).First().Id);
                if (!s.Organizations.TryGetValue(organizationId, out var organization) || !organization.Members.ContainsKey(caller.Id))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                project = s.CreateProject(name, organizationId, caller.Id, body.Get("units"));
                if (body.GuidOf("defaultBoardId") is { } boardId)
                {
                    AddBoard(s, project, boardId, "Board 1", caller.Id);
                }

                json = ProjectJson(project, s);
                viewers = Viewers(s, project);
            }

            await notifier.ProjectAddedAsync(json, project.Guid, project.OrganizationId, viewers, c.User.UserId());
            return JsonHelpers.Json(json, StatusCodes.Status201Created);
        });

        app.MapGet("/v1/projects/{projectId}", (string projectId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) => JsonHelpers.Json(ProjectJson(project, s))));

        app.MapDelete("/v1/projects/{projectId}", async (string projectId, HttpContext c, BackendState s, Notifier notifier) =>
        {
            ProjectRecord? project = null;
            List<Guid> viewers = [];
            var result = WithProject(c, s, projectId, false, (p, caller) =>
            {
                if (!Roles.ProjectAllows(s.ProjectRole(p, caller.Id), "PROJECT:REMOVE_PROJECT"))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                viewers = Viewers(s, p);
                s.Projects.Remove(p.Id);
                foreach (var model in s.Models.Models.Values.Where(m => m.ProjectId == p.Guid).ToList())
                {
                    s.Models.Models.Remove(model.Id);
                }

                project = p;
                return Results.NoContent();
            });
            if (project != null)
            {
                await notifier.ProjectRemovedAsync(project.Id, project.Guid, project.OrganizationId, viewers, c.User.UserId());
            }

            return result;
        });

        app.MapPost("/v1/projects/{projectId}/copy", async (string projectId, HttpContext c, BackendState s, Notifier notifier) =>
        {
            var body = await JsonHelpers.ReadBodyAsync(c.Request);
            ProjectRecord? copy = null;
            JsonObject? json = null;
            List<Guid> viewers = [];
            var result = WithProject(c, s, projectId, false, (source, caller) =>
            {
                var organizationId = body.GuidOf("organizationId")
                                     ?? (Guid.TryParse(c.Request.Query["targetOrganizationId"], out var q) ? q : source.OrganizationId);
                if (!s.Organizations.TryGetValue(organizationId, out var organization) || !organization.Members.ContainsKey(caller.Id))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                var name = body.Text("projectName");
                copy = s.CreateProject(string.IsNullOrWhiteSpace(name) ? $"{source.Name} (copy)" : name, organizationId, caller.Id, source.Units);
                CopyObjects(source, copy, body.GuidOf("changesetId"));
                json = ProjectJson(copy, s);
                viewers = Viewers(s, copy);
                return JsonHelpers.Json(json, StatusCodes.Status201Created);
            });
            if (copy != null)
            {
                await notifier.ProjectAddedAsync(json!, copy.Guid, copy.OrganizationId, viewers, c.User.UserId());
            }

            return result;
        });

        app.MapGet("/v1/projects/{projectId}/boards", (string projectId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) =>
                JsonHelpers.Json(new JsonArray(project.OfType(BackendState.BoardType).Select(b => b.Json.DeepClone()).ToArray()))));

        app.MapPost("/v1/projects/{projectId}/boards", async (string projectId, HttpContext c, BackendState s, Notifier notifier) =>
        {
            var body = await JsonHelpers.ReadBodyAsync(c.Request);
            JsonObject? board = null;
            long id = 0;
            var result = WithProject(c, s, projectId, true, (project, caller) =>
            {
                var boardId = body.GuidOf("almetiaObjectId") ?? Guid.NewGuid();
                if (project.Objects.ContainsKey(boardId))
                {
                    return Results.Conflict($"Object {boardId} exists.");
                }

                board = AddBoard(s, project, boardId, body.Text("name") ?? "Board", caller.Id);
                id = project.Id;
                return JsonHelpers.Json(board, StatusCodes.Status201Created);
            });
            if (board != null)
            {
                await notifier.ChangesetAsync(id, ChangesetJson(s, s.Projects[id], s.Projects[id].Changesets[^1]), [board]);
            }

            return result;
        });

        app.MapPost("/v1/projects/{projectId}/boards/{boardId:guid}/duplicate/{variant?}", async (string projectId, Guid boardId, HttpContext c, BackendState s, Notifier notifier) =>
        {
            var body = await JsonHelpers.ReadBodyAsync(c.Request);
            JsonObject? board = null;
            long id = 0;
            var result = WithProject(c, s, projectId, true, (project, caller) =>
            {
                if (!project.Objects.TryGetValue(boardId, out var source) || source.Json.ObjectType() != BackendState.BoardType)
                {
                    return Results.NotFound();
                }

                var copyId = body.GuidOf("almetiaObjectId") ?? Guid.NewGuid();
                board = AddBoard(s, project, copyId, body.Text("name") ?? source.Json.Text("name") + " (copy)", caller.Id, source.Json);
                foreach (var child in project.Objects.Values.Where(o => o.Json.GuidOf("parentObjectId") == boardId).ToList())
                {
                    var childCopy = (JsonObject)child.Json.DeepClone();
                    var childId = Guid.NewGuid();
                    childCopy.Set("almetiaObjectId", childId.ToString());
                    childCopy.Set("parentObjectId", copyId.ToString());
                    project.Objects[childId] = new StoredObject { Json = childCopy, AssetId = child.AssetId, BoardId = copyId };
                }

                id = project.Id;
                return JsonHelpers.Json(board);
            });
            if (board != null)
            {
                await notifier.ChangesetAsync(id, ChangesetJson(s, s.Projects[id], s.Projects[id].Changesets[^1]), [board]);
            }

            return result;
        });

        app.MapGet("/v1/projects/{projectId}/user", (string projectId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) => JsonHelpers.Json(new JsonArray(s.Users.Values
                .Where(u => s.ProjectRole(project, u.Id) != null)
                .Select(u => (JsonNode)ProjectUserJson(u, s.ProjectRole(project, u.Id)!.Value)).ToArray()))));

        app.MapPost("/v1/projects/{projectId}/user/{userId:guid}/role/{role:int}", async (string projectId, Guid userId, int role, HttpContext c, BackendState s, Notifier notifier) =>
        {
            ProjectRecord? changed = null;
            int? previous = null;
            var result = WithProject(c, s, projectId, false, (project, caller) =>
            {
                if (!Roles.ProjectAllows(s.ProjectRole(project, caller.Id), "PROJECT:MANAGE_PROJECT_ACCESS"))
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                if (!s.Users.ContainsKey(userId) || role is < Roles.ProjectOwner or > Roles.ProjectViewer)
                {
                    return Results.NotFound();
                }

                previous = project.Members.TryGetValue(userId, out var p) ? p : null;
                project.Members[userId] = role;
                if (s.Organizations.TryGetValue(project.OrganizationId, out var organization))
                {
                    organization.Members.TryAdd(userId, Roles.OrganizationMember);
                }

                changed = project;
                return Results.NoContent();
            });
            if (changed != null)
            {
                await notifier.MemberChangedAsync(changed.Id, changed.Guid, userId, role, previous, c.User.UserId());
            }

            return result;
        });
    }

    private static void MapAssetsAndChangesets(WebApplication app)
    {
        app.MapGet("/v1/projects/{projectId}/assets", (string projectId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) =>
            {
                var types = c.Request.Query["object_types"].Select(t => uint.TryParse(t, out var u) ? u : 0).ToArray();
                var excluded = c.Request.Query["exclude_fields"].ToHashSet(StringComparer.OrdinalIgnoreCase);
                var assets = project.OfType(types.Length > 0 ? types : BackendState.AssetTypes)
                    .Select(a => (JsonNode)Without((JsonObject)a.Json.DeepClone(), excluded));
                return JsonHelpers.Json(new JsonArray(assets.ToArray()));
            }));

        app.MapGet("/v1/projects/{projectId}/assets/{assetId:guid}", (string projectId, Guid assetId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) =>
                project.Objects.TryGetValue(assetId, out var asset) ? JsonHelpers.Json(asset.Json) : Results.NoContent()));

        app.MapGet("/v1/projects/{projectId}/assets/{assetId:guid}/relations", (string projectId, Guid assetId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) =>
            {
                var instances = project.OfType(BackendState.AssetInstanceType)
                    .Where(i => i.Json.Get("asset").GuidOf("almetiaObjectId") == assetId)
                    .ToList();
                var boards = instances.Select(i => i.BoardId ?? i.Json.GuidOf("parentObjectId"))
                    .Where(b => b is { } id && project.Objects.TryGetValue(id, out var o) && o.Json.ObjectType() == BackendState.BoardType)
                    .Distinct();
                return JsonHelpers.Json(new JsonArray(new JsonObject
                {
                    ["assetId"] = assetId.ToString(),
                    ["instanceIds"] = new JsonArray(instances.Select(i => (JsonNode)i.Json.Text("almetiaObjectId")!).ToArray()),
                    ["boardIds"] = new JsonArray(boards.Select(b => (JsonNode)b!.Value.ToString()).ToArray()),
                }));
            }));

        app.MapGet("/v1/projects/{projectId}/assets/{assetId:guid}/flatSceneState", (string projectId, Guid assetId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) => JsonHelpers.Json(SceneState(s, project, [assetId], c.Request.Query))));

        app.MapPost("/v1/projects/{projectId}/assets/bulk/flatSceneState", async (string projectId, HttpContext c, BackendState s) =>
        {
            var body = await JsonHelpers.ReadBodyAsync(c.Request);
            var assetIds = (body.Get("assetIds") as JsonArray ?? new JsonArray())
                .Select(a => Guid.TryParse(a?.ToString(), out var g) ? g : Guid.Empty).ToList();
            return WithProject(c, s, projectId, false, (project, _) => JsonHelpers.Json(SceneState(s, project, assetIds, c.Request.Query)));
        });

        app.MapPost("/v1/projects/{projectId}/assets/{assetId:guid}/changesets", (string projectId, Guid assetId, HttpContext c, BackendState s, Notifier n) =>
            PostChangeset(projectId, assetId, c, s, n));

        app.MapPost("/v1/projects/{projectId}/assets/changesets", (string projectId, HttpContext c, BackendState s, Notifier n) =>
            PostChangeset(projectId, null, c, s, n));

        app.MapGet("/v1/projects/{projectId}/changesets", (string projectId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) =>
            {
                var after = Guid.TryParse(c.Request.Query["lastChangesetId"], out var last)
                    ? project.Changesets.FindIndex(x => x.Id == last) + 1
                    : 0;
                return JsonHelpers.Json(new JsonArray(project.Changesets.Skip(after).Select(x => (JsonNode)ChangesetJson(s, project, x)).ToArray()));
            }));

        app.MapPost("/v1/projects/{projectId}/changesets/{changesetId:guid}/artifacts", async (string projectId, Guid changesetId, HttpContext c, BackendState s) =>
        {
            var body = await JsonHelpers.ReadBodyAsync(c.Request);
            return WithProject(c, s, projectId, true, (project, _) =>
            {
                var changeset = project.Changesets.FirstOrDefault(x => x.Id == changesetId);
                if (changeset == null || body.Get("data") is not JsonArray data)
                {
                    return changeset == null ? Results.NotFound() : Results.BadRequest("data is required.");
                }

                changeset.Artifacts.AddRange(data.OfType<JsonObject>().Select(a => (JsonObject)a.DeepClone()));
                return Results.StatusCode(StatusCodes.Status201Created);
            });
        });

        app.MapGet("/v1/projects/{projectId}/assets/{assetId:guid}/comments", (string projectId, Guid assetId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) =>
                JsonHelpers.Json(new JsonArray(RootComments(s, project, assetId).Select(x => x.Json.DeepClone()).ToArray()))));

        app.MapGet("/v1/projects/{projectId}/comments/{commentId:guid}/replies", (string projectId, Guid commentId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) => JsonHelpers.Json(new JsonArray(project.OfType(BackendState.CommentType)
                .Where(x => x.Json.GuidOf("parentObjectId") == commentId)
                .OrderBy(x => x.Json.Text("createdTimestamp"), StringComparer.Ordinal)
                .Select(x => x.Json.DeepClone()).ToArray()))));

        app.MapGet("/v1/projects/{projectId}/assets/{assetId:guid}/commentsWithRelations", (string projectId, Guid assetId, HttpContext c, BackendState s) =>
            WithProject(c, s, projectId, false, (project, _) =>
            {
                var wanted = c.Request.Query["commentIds"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty).ToHashSet();
                var comments = RootComments(s, project, assetId)
                    .Where(x => wanted.Count == 0 || wanted.Contains(x.Json.GuidOf("almetiaObjectId") ?? Guid.Empty)).ToList();
                var instances = new JsonObject();
                var boards = new JsonObject();
                foreach (var comment in comments)
                {
                    var id = comment.Json.Text("almetiaObjectId")!;
                    var target = comment.Json.Get("target").GuidOf("almetiaObjectId");
                    if (target is { } t && project.Objects.TryGetValue(t, out var o) && o.Json.ObjectType() == BackendState.AssetInstanceType)
                    {
                        instances[id] = new JsonArray(t.ToString());
                    }

                    if (comment.BoardId is { } board)
                    {
                        boards[id] = new JsonArray(board.ToString());
                    }
                }

                return JsonHelpers.Json(new JsonObject
                {
                    ["comments"] = new JsonArray(comments.Select(x => x.Json.DeepClone()).ToArray()),
                    ["commentAssetInstanceIds"] = instances,
                    ["commentBoardIds"] = boards,
                });
            }));
    }

    private static void MapRepresentations(WebApplication app)
    {
        app.MapPost("/v1/projects/{projectId}/representations/bulk", async (string projectId, HttpContext c, BackendState s) =>
        {
            var body = await JsonHelpers.ReadBodyAsync(c.Request);
            var uploadUri = $"{c.Request.Scheme}://{c.Request.Host}/uploads";
            return WithProject(c, s, projectId, true, (project, caller) =>
            {
                var representations = new JsonArray();
                var postFields = new JsonObject();
                foreach (var requested in (body.Get("data") as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var record = new RepresentationRecord
                    {
                        Id = Guid.NewGuid(),
                        ProjectId = project.Id,
                        MimeType = requested.Text("mimeType") ?? "application/octet-stream",
                        CreatedBy = caller.Id,
                        CreatedAt = DateTime.UtcNow,
                    };
                    s.Representations[record.Id] = record;
                    representations.Add(RepresentationJson(record, s, null));
                    var key = $"{project.Id}/{record.Id}";
                    postFields[record.Id.ToString()] = new JsonObject { ["key"] = key, ["x-stand-in-signature"] = s.UploadSignature(key) };
                }

                return JsonHelpers.Json(new JsonObject
                {
                    ["representations"] = representations,
                    ["representationPostFields"] = postFields,
                    ["presignedPost"] = new JsonObject
                    {
                        ["uri"] = uploadUri,
                        ["dataFormFields"] = new JsonObject { ["bucket"] = "representations" },
                    },
                });
            });
        });

        app.MapGet("/v1/resources/{resourceKey}", (string resourceKey, HttpContext c, BackendState s) => Locked(s, () =>
        {
            var caller = s.EnsureUser(c.User);
            var id = Guid.TryParse(resourceKey.Split('/').Last(), out var g) ? g : Guid.Empty;
            if (!s.Representations.TryGetValue(id, out var record) || record.Data == null
                || !s.Projects.TryGetValue(record.ProjectId, out var project) || s.ProjectRole(project, caller.Id) == null)
            {
                return Results.NotFound();
            }

            var key = $"{record.ProjectId}/{record.Id}";
            return JsonHelpers.Json(RepresentationJson(record, s, $"{c.Request.Scheme}://{c.Request.Host}/uploads/{key}?signature={s.UploadSignature(key)}"));
        }));

        // The upload target: a multipart POST as to a presigned storage URL, checked by the signature of its key. The
        // file part may come without a file name, so the parts are read as they are.
        app.MapPost("/uploads", async (HttpContext c, BackendState s) =>
        {
            var boundary = Microsoft.Net.Http.Headers.MediaTypeHeaderValue.TryParse(c.Request.ContentType, out var type)
                ? Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(type.Boundary).Value
                : null;
            if (string.IsNullOrEmpty(boundary))
            {
                return Results.BadRequest("A multipart form is expected.");
            }

            var fields = new Dictionary<string, string>();
            byte[]? data = null;
            var reader = new Microsoft.AspNetCore.WebUtilities.MultipartReader(boundary, c.Request.Body);
            // This reads every part of the form in any order, so fields sent after the file still
            // count; Amazon S3 takes the file as the last field of a POST form and ignores any
            // fields after it.
            while (await reader.ReadNextSectionAsync() is { } section)
            {
                var name = Microsoft.Net.Http.Headers.ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition)
                    ? Microsoft.Net.Http.Headers.HeaderUtilities.RemoveQuotes(disposition.Name).Value ?? string.Empty
                    : string.Empty;
                using var memory = new MemoryStream();
                await section.Body.CopyToAsync(memory);
                if (name == "file")
                {
                    data = memory.ToArray();
                }
                else
                {
                    fields[name] = System.Text.Encoding.UTF8.GetString(memory.ToArray());
                }
            }

            var key = fields.GetValueOrDefault("key") ?? string.Empty;
            if (data == null || !CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(fields.GetValueOrDefault("x-stand-in-signature") ?? string.Empty),
                    System.Text.Encoding.UTF8.GetBytes(s.UploadSignature(key))))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            if (fields.TryGetValue("x-amz-checksum-sha256", out var checksum) && checksum != Convert.ToBase64String(SHA256.HashData(data)))
            {
                return Results.BadRequest("The checksum does not match the file.");
            }

            lock (s.Gate)
            {
                // A key whose last segment names no known representation gets 404 here, whereas
                // Amazon S3 stores an object under any key the signed policy allows.
                if (!Guid.TryParse(key.Split('/').Last(), out var id) || !s.Representations.TryGetValue(id, out var record))
                {
                    return Results.NotFound();
                }

                record.Data = data;
            }

            return Results.NoContent();
        });

        app.MapGet("/uploads/{projectId:long}/{representationId:guid}", (long projectId, Guid representationId, HttpContext c, BackendState s) => Locked(s, () =>
        {
            var key = $"{projectId}/{representationId}";
            // This signature depends only on the key and carries no expiry, so the same URL keeps
            // working for the life of the process. An Amazon S3 presigned GET URL carries its own
            // expiry and signing parameters and stops working once it expires.
            return c.Request.Query["signature"] != s.UploadSignature(key) || !s.Representations.TryGetValue(representationId, out var record) || record.Data == null
                ? Results.StatusCode(StatusCodes.Status403Forbidden)
                : Results.Bytes(record.Data, record.MimeType);
        }));
    }

    private static async Task<IResult> PostChangeset(string projectId, Guid? assetId, HttpContext c, BackendState s, Notifier notifier)
    {
        var body = await JsonHelpers.ReadBodyAsync(c.Request);
        if (body is not JsonObject)
        {
            return Results.BadRequest("A changeset is expected.");
        }

        List<JsonObject> touched = [];
        JsonObject? metadata = null;
        long id = 0;
        var result = WithProject(c, s, projectId, true, (project, caller) =>
        {
            if (body.GuidOf("changesetId") is { } changesetId && project.Changesets.Any(x => x.Id == changesetId))
            {
                return Results.Conflict($"Changeset {changesetId} exists.");
            }

            touched = s.ApplyChangeset(project, body, assetId, caller.Id);
            metadata = ChangesetJson(s, project, project.Changesets[^1]);
            id = project.Id;
            return JsonHelpers.Json(metadata, StatusCodes.Status201Created);
        });
        if (metadata != null)
        {
            await notifier.ChangesetAsync(id, metadata, touched);
        }

        return result;
    }

    private static IResult Locked(BackendState s, Func<IResult> action)
    {
        lock (s.Gate)
        {
            return action();
        }
    }

    /// <summary>Runs an action on a project the caller can see (or edit), under the lock; 404 or 403 otherwise.</summary>
    private static IResult WithProject(HttpContext c, BackendState s, string projectId, bool edit, Func<ProjectRecord, UserRecord, IResult> action)
    {
        lock (s.Gate)
        {
            var caller = s.EnsureUser(c.User);
            var project = s.FindProject(projectId);
            var role = project == null ? null : s.ProjectRole(project, caller.Id);
            if (project == null || role == null)
            {
                return Results.NotFound();
            }

            return edit && !Roles.ProjectAllows(role, "PROJECT:EDIT") ? Results.StatusCode(StatusCodes.Status403Forbidden) : action(project, caller);
        }
    }

    private static IResult Checks(HttpContext c, Func<string, bool> allows)
    {
        var result = new JsonObject();
        foreach (var permission in c.Request.Query["permission"])
        {
            result[permission!] = allows(permission!);
        }

        return JsonHelpers.Json(result);
    }

    private static List<Guid> Viewers(BackendState s, ProjectRecord project) =>
        s.Users.Keys.Where(u => s.ProjectRole(project, u) != null).ToList();

    private static JsonObject AddBoard(BackendState s, ProjectRecord project, Guid boardId, string name, Guid author, JsonObject? template = null)
    {
        var board = (JsonObject?)template?.DeepClone() ?? new JsonObject();
        board.Set("almetiaObjectType", BackendState.BoardType);
        board.Set("almetiaObjectId", boardId.ToString());
        board.Set("name", name);
        s.ApplyChangeset(project, new JsonObject
        {
            ["changesetId"] = Guid.NewGuid().ToString(),
            ["changes"] = new JsonArray(new JsonObject { ["almetiaObject"] = board, ["changeType"] = 1 }),
        }, null, author);
        return project.Objects[boardId].Json;
    }

    private static void CopyObjects(ProjectRecord source, ProjectRecord copy, Guid? upToChangeset)
    {
        // Up to a changeset: the objects as its changes and the ones before left them.
        if (upToChangeset is { } last && source.Changesets.FindIndex(x => x.Id == last) is var index and >= 0)
        {
            foreach (var change in source.Changesets.Take(index + 1).SelectMany(x => x.Changes))
            {
                if (change.Get("almetiaObject") is JsonObject json && json.GuidOf("almetiaObjectId") is { } id)
                {
                    if (change.LongOf("changeType") == 3)
                    {
                        copy.Objects.Remove(id);
                    }
                    else
                    {
                        copy.Objects[id] = new StoredObject { Json = (JsonObject)json.DeepClone(), AssetId = source.Objects.GetValueOrDefault(id)?.AssetId };
                    }
                }
            }

            return;
        }

        foreach (var (id, stored) in source.Objects)
        {
            copy.Objects[id] = new StoredObject { Json = (JsonObject)stored.Json.DeepClone(), AssetId = stored.AssetId, BoardId = stored.BoardId };
        }
    }

    private static JsonArray SceneState(BackendState s, ProjectRecord project, IReadOnlyCollection<Guid> assetIds, IQueryCollection query)
    {
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (query["includeProperties"] == "false")
        {
            excluded.Add("properties");
        }

        if (query["includeExternalProperties"] == "false")
        {
            excluded.Add("externalProperties");
        }

        var objects = project.Objects.Values
            .Where(o => assetIds.Any(a => s.IsInAsset(project, o, a)))
            .Select(o => (JsonNode)Without((JsonObject)o.Json.DeepClone(), excluded));
        return new JsonArray(objects.ToArray());
    }

    private static IEnumerable<StoredObject> RootComments(BackendState s, ProjectRecord project, Guid assetId) =>
        project.OfType(BackendState.CommentType)
            .Where(x => s.IsInAsset(project, x, assetId)
                        && !(x.Json.GuidOf("parentObjectId") is { } parent
                             && project.Objects.TryGetValue(parent, out var p) && p.Json.ObjectType() == BackendState.CommentType))
            .OrderBy(x => x.Json.Text("createdTimestamp"), StringComparer.Ordinal);

    private static JsonObject Without(JsonObject json, ISet<string> excluded)
    {
        foreach (var key in json.Select(p => p.Key).Where(excluded.Contains).ToList())
        {
            json.Remove(key);
        }

        return json;
    }

    private static JsonObject UserJson(UserRecord user)
    {
        var names = user.Name.Split(' ', 2);
        return new JsonObject
        {
            ["userGuid"] = user.Id.ToString(),
            ["displayName"] = user.Name,
            ["customDisplayName"] = user.Name,
            ["email"] = user.Email,
            ["firstName"] = names[0],
            ["lastName"] = names.Length > 1 ? names[1] : string.Empty,
            ["createdAt"] = JsonHelpers.Iso(user.CreatedAt),
        };
    }

    private static JsonObject OrganizationUserJson(UserRecord user, int role)
    {
        var json = UserJson(user);
        json["organizationRoles"] = new JsonArray(role);
        json["isGuest"] = false;
        return json;
    }

    private static JsonObject ProjectUserJson(UserRecord user, int role)
    {
        var json = UserJson(user);
        json["projectRelations"] = new JsonArray(role);
        json["isGuest"] = false;
        return json;
    }

    private static JsonObject OrganizationJson(OrganizationRecord organization, BackendState s) => new()
    {
        ["organizationId"] = organization.Id.ToString(),
        ["name"] = organization.Name,
        ["status"] = 1,
        ["accountId"] = organization.AccountId.ToString(),
        ["createdAt"] = JsonHelpers.Iso(organization.CreatedAt),
        ["createdBy"] = s.Users.TryGetValue(organization.CreatedBy, out var u) ? u.Name : organization.CreatedBy.ToString(),
    };

    private static JsonObject ProjectJson(ProjectRecord project, BackendState s) => new()
    {
        ["projectId"] = project.Id,
        ["projectGuid"] = project.Guid.ToString(),
        ["organizationId"] = project.OrganizationId.ToString(),
        ["projectName"] = project.Name,
        ["numAssets"] = project.OfType(BackendState.AssetTypes).Count(),
        ["numBoards"] = project.OfType(BackendState.BoardType).Count(),
        ["numUsers"] = s.Users.Keys.Count(u => s.ProjectRole(project, u) != null),
        ["units"] = project.Units?.DeepClone(),
        ["createdTimestamp"] = JsonHelpers.Iso(project.CreatedAt),
        ["modifiedTimestamp"] = JsonHelpers.Iso(project.ModifiedAt),
        ["createdBy"] = project.CreatedBy.ToString(),
        ["modifiedBy"] = project.ModifiedBy.ToString(),
    };

    private static JsonObject ChangesetJson(BackendState s, ProjectRecord project, ChangesetRecord changeset) => new()
    {
        ["changesetId"] = changeset.Id.ToString(),
        ["parentChangesetId"] = changeset.ParentId?.ToString(),
        ["changeByUser"] = s.Users.TryGetValue(changeset.Author, out var u) ? u.Email : changeset.Author.ToString(),
        ["timestamp"] = JsonHelpers.Iso(changeset.Timestamp),
        ["projectId"] = project.Id,
        ["objectTypes"] = new JsonArray(changeset.Changes.Select(x => x.Get("almetiaObject").ObjectType() ?? 0)
            .Distinct().Select(t => (JsonNode)t).ToArray()),
        ["changes"] = changeset.Changes.DeepClone(),
    };

    private static JsonObject RepresentationJson(RepresentationRecord record, BackendState s, string? signedUri) => new()
    {
        ["representationId"] = record.Id.ToString(),
        ["mimeType"] = record.MimeType,
        ["signedUri"] = signedUri,
        ["createdBy"] = s.Users.TryGetValue(record.CreatedBy, out var u) ? u.Name : null,
        ["createdTimestamp"] = JsonHelpers.Iso(record.CreatedAt),
    };
}
