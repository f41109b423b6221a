using Grasshopper.Kernel;
using Xunit;

namespace Zalsavex.Plugin.Grasshopper.Tests;

[Collection("Grasshopper")]
public sealed class ComponentTests(GrasshopperFixture fixture)
{
    private readonly StringWriter output = new();

    [Fact]
    public void HostLoadsThePluginAndFindsItsComponents()
    {
        var plugin = fixture.Session.Plugin!;

        Assert.Equal("Zalsavex", plugin.Info!.Name);
        Assert.Equal(GH_LoadingInstruction.Proceed, plugin.Instruction);
        Assert.Equal('M', global::Grasshopper.Instances.ComponentServer.CategorySymbols["Zalsavex"]);
        Assert.Subset(plugin.Components.Select(c => c.NickName).ToHashSet(), new HashSet<string>
        {
            "Get Assets", "Get Boards", "Get Flat Scene Asset Ids", "Get Organization Users",
            "Create Project", "Create Board", "Add User to Project",
        });
        Assert.All(plugin.Components, c => Assert.Equal("Zalsavex", c.Category));
        Assert.True(plugin.Components.Count >= 7);
    }

    [Fact]
    public void GetOrganizationUsersListsTheOrganizationsUsersByEmail()
    {
        var component = Solve("Get Organization Users", $"Organization Name={fixture.Organization}");

        Assert.Empty(component.RuntimeMessages);
        Assert.Contains("User: \"ann@example.com\"", Items(component));
        Assert.Equal(Items(component).Order(), Items(component));
    }

    [Fact]
    public void CreateComponentsRunOnTheTriggerAndPublishTheirResultInTheNextSolution()
    {
        var solutions = fixture.Session.Document.SolutionCount;
        var project = Solve("Create Project", $"Organization Name={fixture.Organization}", "Name=Tower", "Run=true");

        Assert.Equal(solutions + 2, fixture.Session.Document.SolutionCount);
        Assert.Matches(@"^\d\d:\d\d:\d\d$", project.Message);
        Assert.StartsWith("Project: \"Tower\"", Assert.Single(Items(project)));

        var board = Solve("Create Board", $"Project Name=${fixture.Session.Solved.Count}.Project Name", "Name=Level 1", "Run=true");
        Assert.StartsWith("Board: \"Level 1\", created by: Ann", Assert.Single(Items(board)));

        var boards = Solve("Get Boards", $"Project Name=${fixture.Session.Solved.Count - 1}.Project Name");
        Assert.Equal(Items(board), Items(boards));

        var idle = Solve("Create Board", $"Project Name=${fixture.Session.Solved.Count - 2}.Project Name", "Name=Level 2", "Run=false");
        Assert.Empty(Items(idle));
        Assert.Single(Items(Solve("Get Boards", $"Project Name=${fixture.Session.Solved.Count - 3}.Project Name")));
    }

    [Fact]
    public void AddUserToProjectTakesTheRoleTextAndKeepsTheMenuRoleForAnUnknownOne()
    {
        var project = Solve("Create Project", $"Organization Name={fixture.Organization}", "Name=Roles", "Run=true");
        var projectId = Items(project).Count == 1 ? (long)fixture.Get("/v1/projects?name=Roles")[0]!["projectId"]! : 0;
        var bob = "@Almetia.UserManagement.Common.Model.User{\"userGuid\":\"" + fixture.BobId + "\",\"email\":\"bob@example.com\"}";
        var project1 = $"Project Name=${fixture.Session.Solved.Count}.Project Name";

        var added = Solve("Add User to Project", project1, $"Email={bob}", "Role=REVIEWER", "Run=true");
        Assert.Equal("True", Assert.Single(Items(added)));
        Assert.Equal(6, RoleOfBob(projectId));

        var unknown = Solve("Add User to Project", project1, $"Email={bob}", "Role=Owner", "Run=true");
        Assert.Contains(unknown.RuntimeMessages, m => m.Level == GH_RuntimeMessageLevel.Error && m.Text.StartsWith("The Role must be one of"));
        Assert.Equal(5, RoleOfBob(projectId));
    }

    [Fact]
    public void EmptyOrMissingInputsAreReportedAndNothingIsSent()
    {
        var project = Solve("Create Project", $"Organization Name={fixture.Organization}", "Name=Inputs", "Run=true");
        var blank = Solve("Create Board", $"Project Name=${fixture.Session.Solved.Count}.Project Name", "Name=   ", "Run=true");
        Assert.Equal((GH_RuntimeMessageLevel.Error, "Board Name cannot be empty"), Assert.Single(blank.RuntimeMessages));
        Assert.Empty(Items(blank));
        Assert.Empty(Items(Solve("Get Boards", $"Project Name=${fixture.Session.Solved.Count - 1}.Project Name")));

        var missing = Solve("Create Project", "Name=Nowhere", "Run=true");
        Assert.Equal((GH_RuntimeMessageLevel.Warning, "Input parameter Organization Name failed to collect data"), Assert.Single(missing.RuntimeMessages));
        Assert.Single(Items(project));
    }

    private GH_Component Solve(string component, params string[] inputs)
    {
        var solved = fixture.Session.Solve(component, inputs, output);
        Assert.True(solved != null, output.ToString());
        return solved!;
    }

    private static List<string> Items(GH_Component component) =>
        component.Params.Output[0].VolatileData.Select(g => g?.ToString() ?? "<null>").ToList();

    private int RoleOfBob(long projectId) =>
        (int)fixture.Get($"/v1/projects/{projectId}/user").AsArray().Single(u => (string)u!["userGuid"]! == fixture.BobId)!["projectRelations"]![0]!;
}
