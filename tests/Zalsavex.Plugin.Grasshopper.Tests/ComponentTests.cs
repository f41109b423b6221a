/*
 * Runs the plug-in's Grasshopper components end to end through the shared fixture's host session
 * against the backend it started. It checks outputs, runtime messages and, through the fixture's
 * Get, what the backend stored. Solve hands a component nickname and "Name=value" input strings to
 * the session and fails with the captured host output if nothing is solved. The tests write inputs
 * such as $n.Project Name to read an output of the n-th component solved so far, so n is computed
 * from Solved.Count around each solve. Since the fixture is shared, each test creates its projects
 * under its own name.
 */
using Grasshopper.Kernel;
using Xunit;

namespace Zalsavex.Plugin.Grasshopper.Tests;

/// <summary>
/// All classes in this collection share one GrasshopperFixture, so one backend and one host
/// session; xUnit does not run tests of one collection in parallel.
/// </summary>
[Collection("Grasshopper")]
public sealed class ComponentTests(GrasshopperFixture fixture)
{
    /// <summary>
    /// Collects host output across solves so a failed Solve can show it in its assertion message.
    /// </summary>
    private readonly StringWriter output = new();

    [Fact]
    public void HostLoadsThePluginAndFindsItsComponents()
    {
        var plugin = fixture.Session.Plugin!;

        Assert.Equal("Zalsavex", plugin.Info!.Name);
        Assert.Equal(GH_LoadingInstruction.Proceed, plugin.Instruction);
        Assert.Equal('M', global::Grasshopper.Instances.ComponentServer.CategorySymbols["Zalsavex"]);
        // The nickname set must match exactly, so adding or renaming a component fails this test.
        Assert.Equal(new HashSet<string>
        {
            "Get Assets", "Get Boards", "Get Flat Scene Asset Ids", "Get Organization Users", "Create Project", "Create Board",
            "Create Asset", "Create Dynamic Asset", "Create Asset Instance", "Add User to Project",
        }, plugin.Components.Select(c => c.NickName).ToHashSet());
        Assert.All(plugin.Components, c => Assert.Equal("Zalsavex", c.Category));
    }

    [Fact]
    public void GetOrganizationUsersListsTheOrganizationsUsersByEmail()
    {
        var component = Solve("Get Organization Users", $"Organization Name={fixture.Organization}");

        Assert.Empty(component.RuntimeMessages);
        Assert.Contains("User: \"ann@example.com\"", Items(component));
        // Comparing with the ordered list checks that the users come out sorted.
        Assert.Equal(Items(component).Order(), Items(component));
    }

    [Fact]
    public void CreateComponentsRunOnTheTriggerAndPublishTheirResultInTheNextSolution()
    {
        var solutions = fixture.Session.Document.SolutionCount;
        var project = Solve("Create Project", $"Organization Name={fixture.Organization}", "Name=Tower", "Run=true");

        // One Solve with Run=true must cause two solutions, the one that runs the create and the
        // next that publishes its result; Message must be a clock time in two-digit fields.
        Assert.Equal(solutions + 2, fixture.Session.Document.SolutionCount);
        Assert.Matches(@"^\d\d:\d\d:\d\d$", project.Message);
        Assert.StartsWith("Project: \"Tower\"", Assert.Single(Items(project)));

        // Right after the project solve, Solved.Count is the project component's position, so this
        // input reads its Project Name output.
        var board = Solve("Create Board", $"Project Name=${fixture.Session.Solved.Count}.Project Name", "Name=Level 1", "Run=true");
        Assert.StartsWith("Board: \"Level 1\", created by: Ann", Assert.Single(Items(board)));

        // After the board solve the project component is one back, hence Count - 1; later
        // references count back further as more components are solved.
        var boards = Solve("Get Boards", $"Project Name=${fixture.Session.Solved.Count - 1}.Project Name");
        Assert.Equal(Items(board), Items(boards));

        // With Run=false the create component outputs nothing, and the project still lists just
        // one board.
        var idle = Solve("Create Board", $"Project Name=${fixture.Session.Solved.Count - 2}.Project Name", "Name=Level 2", "Run=false");
        Assert.Empty(Items(idle));
        Assert.Single(Items(Solve("Get Boards", $"Project Name=${fixture.Session.Solved.Count - 3}.Project Name")));
    }

    [Fact]
    public void AddUserToProjectTakesTheRoleTextAndKeepsTheMenuRoleForAnUnknownOne()
    {
        var project = Solve("Create Project", $"Organization Name={fixture.Organization}", "Name=Roles", "Run=true");
        // If the create did not give exactly one item, the id falls back to 0 and the lookup is
        // skipped.
        var projectId = Items(project).Count == 1 ? (long)fixture.Get("/v1/projects?name=Roles")[0]!["projectId"]! : 0;
        // The email input is the serialized user object, type name then JSON, carrying Bob's id
        // from the fixture.
        var bob = "@Almetia.UserManagement.Common.Model.User{\"userGuid\":\"" + fixture.BobId + "\",\"email\":\"bob@example.com\"}";
        var projectInput = $"Project Name=${fixture.Session.Solved.Count}.Project Name";

        var added = Solve("Add User to Project", projectInput, $"Email={bob}", "Role=REVIEWER", "Run=true");
        Assert.Equal("True", Assert.Single(Items(added)));
        // RoleOfBob must read 6 after the text REVIEWER, then 5 after the unknown text Owner,
        // which also raises an error listing the accepted roles.
        Assert.Equal(6, RoleOfBob(projectId));

        var unknown = Solve("Add User to Project", projectInput, $"Email={bob}", "Role=Owner", "Run=true");
        Assert.Contains(unknown.RuntimeMessages, m => m.Level == GH_RuntimeMessageLevel.Error && m.Text.StartsWith("The Role must be one of"));
        Assert.Equal(5, RoleOfBob(projectId));
    }

    [Fact]
    public void EmptyOrMissingInputsAreReportedAndNothingIsSent()
    {
        var project = Solve("Create Project", $"Organization Name={fixture.Organization}", "Name=Inputs", "Run=true");
        // A whitespace-only name must give exactly one error and no output, and the project's
        // empty board list shows nothing reached the backend.
        var blank = Solve("Create Board", $"Project Name=${fixture.Session.Solved.Count}.Project Name", "Name=   ", "Run=true");
        Assert.Equal((GH_RuntimeMessageLevel.Error, "Board Name cannot be empty"), Assert.Single(blank.RuntimeMessages));
        Assert.Empty(Items(blank));
        Assert.Empty(Items(Solve("Get Boards", $"Project Name=${fixture.Session.Solved.Count - 1}.Project Name")));

        // Leaving out the organization input gives the host's missing-data warning; the earlier
        // project result must still hold one item.
        var missing = Solve("Create Project", "Name=Nowhere", "Run=true");
        Assert.Equal((GH_RuntimeMessageLevel.Warning, "Input parameter Organization Name failed to collect data"), Assert.Single(missing.RuntimeMessages));
        Assert.Single(Items(project));
    }

    [Fact]
    public void CreateAssetUploadsTheFilesAndCreateAssetInstancePlacesThemOnABoard()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gh-files-" + Guid.NewGuid().ToString("N"))).FullName;
        // Four file inputs follow: a PNG and a minimal PDF written here, a file with extension
        // .xyz, and a path that does not exist.
        File.WriteAllBytes(Path.Combine(folder, "plan.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR4nGP4z8AARww4OQD1MQv1NXv7ggAAAABJRU5ErkJggg=="));
        File.WriteAllText(Path.Combine(folder, "spec.pdf"), "%PDF-1.1\ntrailer<<>>\n%%EOF\n");
        File.WriteAllText(Path.Combine(folder, "data.xyz"), "1");
        Solve("Create Project", $"Organization Name={fixture.Organization}", "Name=Files", "Run=true");
        var project = $"Project Name=${fixture.Session.Solved.Count}.Project Name";
        var board = Solve("Create Board", project, "Name=Sheet", "Run=true");

        // Output items stay aligned with the inputs. The image takes Asset Name with its trailing
        // space trimmed, the PDF keeps its file name, and the two failing files give null items
        // and two warnings.
        var assets = Solve("Create Asset", project, $"File Path={folder}/plan.png", $"File Path={folder}/spec.pdf",
            $"File Path={folder}/data.xyz", $"File Path={folder}/missing.png", "Asset Name=Plan ", "Run=true");
        Assert.Equal(2, assets.RuntimeMessages.Count(m => m.Level == GH_RuntimeMessageLevel.Warning));
        Assert.Collection(Items(assets), a => Assert.StartsWith("Image: \"Plan\"", a), a => Assert.StartsWith("PDF: \"spec.pdf\"", a),
            a => Assert.Equal("<null>", a), a => Assert.Equal("<null>", a));

        // The asset input reads the Create Asset component just solved, and the board input reads
        // the board two components back, at Count - 1.
        var instances = Solve("Create Asset Instance", $"Board Name=${fixture.Session.Solved.Count - 1}.Board Name",
            $"Zalsavex Asset=${fixture.Session.Solved.Count}.Zalsavex Asset", "Transform=translate 10,0,0", "Run=true");
        var projectId = (long)fixture.Get("/v1/projects?name=Files")[0]!["projectId"]!;
        // The last word of the board item is used as its asset id. Its flat scene state must hold
        // exactly the created instances, each with element 12 of the transformation matrix equal
        // to 10.
        var scene = fixture.Get($"/v1/projects/{projectId}/assets/{Items(board)[0].Split(' ').Last()}/flatSceneState").AsArray();
        Assert.Equal(Items(instances).Select(i => i.Split(' ').Last()).Order(), scene.Select(o => (string)o!["almetiaObjectId"]!).Order());
        Assert.All(scene, o => Assert.Equal(10, (double)o!["transform"]!["transformationMatrix"]![12]!));
    }

    [Fact]
    public void CreateDynamicAssetPublishesTheGeometryAsOneModelAsset()
    {
        Solve("Create Project", $"Organization Name={fixture.Organization}", "Name=Geometry", "Run=true");
        var asset = Solve("Create Dynamic Asset", $"Project Name=${fixture.Session.Solved.Count}.Project Name", "Geometry=point 1,2,3",
            "Geometry=line 0,0,0 10,0,0", "Geometry=circle 0,0,0 5", "Geometry=arc 0,0,0 5 90", "Geometry=rectangle 0,0,0 4,3,0",
            "Asset Name=Massing ", "Run=true");

        Assert.StartsWith("3d model: \"Massing\"", Assert.Single(Items(asset)));
        var assetId = Items(asset)[0].Split(' ').Last();
        var projectId = (long)fixture.Get("/v1/projects?name=Geometry")[0]!["projectId"]!;
        var objects = fixture.Get($"/v1/projects/{projectId}/assets/{assetId}/flatSceneState").AsArray();
        // Five geometry inputs become five objects of one asset in input order. Type codes are
        // 1001, 1002, then 1003 for the last three, and external ids are the asset id plus a dash
        // and the index 0 to 4.
        Assert.Equal(new[] { 1001, 1002, 1003, 1003, 1003 }, objects.Select(o => (int)o!["almetiaObjectType"]!));
        Assert.Equal(Enumerable.Range(0, 5).Select(i => $"{assetId}-{i}"), objects.Select(o => (string)o!["externalId"]!));
    }

    /// <summary>
    /// Returns the solved component, or fails with the text the host wrote to output.
    /// </summary>
    private GH_Component Solve(string component, params string[] inputs)
    {
        var solved = fixture.Session.Solve(component, inputs, output);
        Assert.True(solved != null, output.ToString());
        return solved!;
    }

    /// <summary>
    /// Reads only the first output parameter's volatile data.
    /// </summary>
    private static List<string> Items(GH_Component component) =>
        component.Params.Output[0].VolatileData.Select(g => g?.ToString() ?? "<null>").ToList();

    /// <summary>
    /// Fetches the project's users and returns Bob's first project relation as an int; Single
    /// throws unless Bob is listed exactly once.
    /// </summary>
    private int RoleOfBob(long projectId) =>
        (int)fixture.Get($"/v1/projects/{projectId}/user").AsArray().Single(u => (string)u!["userGuid"]! == fixture.BobId)!["projectRelations"]![0]!;
}
