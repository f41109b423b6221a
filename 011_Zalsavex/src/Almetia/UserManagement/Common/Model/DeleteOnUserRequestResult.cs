/*
 * Result records for a user deletion request: one step outcome for each operation on the user,
 * plus a tree of account, organization and project outcomes. Each step starts as Ok, so a step the
 * caller never sets counts as succeeded, and AllStepsSucceeded combines only the user-level steps,
 * not the Accounts tree.
 */
namespace Almetia.UserManagement.Common.Model;

/// <summary>
/// Outcome of one step; the factories give three states: succeeded, skipped, or failed with an
/// error text.
/// </summary>
public class DeleteOnUserRequestStepResult
{
    public bool Success { get; set; } = true;

    public bool Skipped { get; set; }
    public string? Error { get; set; }

    public static DeleteOnUserRequestStepResult Ok()
        => new();

    /// <summary>
    /// A skipped step reports Success as false, so it makes AllStepsSucceeded false just as a
    /// failure does; Skipped tells the two apart.
    /// </summary>
    public static DeleteOnUserRequestStepResult WasSkipped()
        => new() { Success = false, Skipped = true };

    public static DeleteOnUserRequestStepResult Fail(string error)
        => new() { Success = false, Error = error };
}

public class DeleteOnUserRequestResult
{
    public Guid UserId { get; set; }

    public DeleteOnUserRequestStepResult UpdateUserStatus { get; set; } = DeleteOnUserRequestStepResult.Ok();
    public DeleteOnUserRequestStepResult DeleteCognitoUser { get; set; } = DeleteOnUserRequestStepResult.Ok();
    public DeleteOnUserRequestStepResult DeleteHubSpotContact { get; set; } = DeleteOnUserRequestStepResult.Ok();
    public DeleteOnUserRequestStepResult DeleteAmplitudeUser { get; set; } = DeleteOnUserRequestStepResult.Ok();
    public DeleteOnUserRequestStepResult DeleteChameleonUser { get; set; } = DeleteOnUserRequestStepResult.Ok();
    public DeleteOnUserRequestStepResult SuppressCustomerIoProfile { get; set; } = DeleteOnUserRequestStepResult.Ok();
    public DeleteOnUserRequestStepResult MarkOwnedAccountTreeForDelete { get; set; } = DeleteOnUserRequestStepResult.Ok();
    public DeleteOnUserRequestStepResult CancelActiveSubscriptions { get; set; } = DeleteOnUserRequestStepResult.Ok();
    public DeleteOnUserRequestStepResult DeleteFgaRelations { get; set; } = DeleteOnUserRequestStepResult.Ok();

    /// <summary>
    /// Per-account results, nested as accounts, then organizations, then projects; each level
    /// carries its own Success and Error, and none of them feeds into AllStepsSucceeded.
    /// </summary>
    public IList<DeleteOnUserRequestAccountResult> Accounts { get; set; } = new List<DeleteOnUserRequestAccountResult>();

    /// <summary>
    /// True only when all nine step results have Success set; for example, a single WasSkipped step
    /// makes it false.
    /// </summary>
    public bool AllStepsSucceeded =>
        UpdateUserStatus.Success &&
        DeleteCognitoUser.Success &&
        DeleteHubSpotContact.Success &&
        DeleteAmplitudeUser.Success &&
        DeleteChameleonUser.Success &&
        SuppressCustomerIoProfile.Success &&
        MarkOwnedAccountTreeForDelete.Success &&
        CancelActiveSubscriptions.Success &&
        DeleteFgaRelations.Success;
}

public class DeleteOnUserRequestAccountResult
{
    public Guid AccountId { get; set; }
    public bool Success { get; set; } = true;
    public string? Error { get; set; }
    public IList<DeleteOnUserRequestOrganizationResult> Organizations { get; set; } = new List<DeleteOnUserRequestOrganizationResult>();
}

public class DeleteOnUserRequestOrganizationResult
{
    public Guid OrganizationId { get; set; }
    public bool Success { get; set; } = true;
    public string? Error { get; set; }
    public IList<DeleteOnUserRequestProjectResult> Projects { get; set; } = new List<DeleteOnUserRequestProjectResult>();
}

public class DeleteOnUserRequestProjectResult
{
    public long ProjectId { get; set; }
    public bool Success { get; set; } = true;
    public string? Error { get; set; }
}
