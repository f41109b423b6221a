using System;
using System.Collections.Generic;

namespace Almetia.UserManagement.Common.Model;

public static class SignupTypeResolver
{
	/// <summary>
	/// Returns Signup when there are no invitations or no creation time, so callers need not supply
	/// either.
	/// </summary>
	public static SignupType Resolve(IEnumerable<Invitation>? invitations, DateTime? userCreatedAt)
    {
        if (invitations == null || !userCreatedAt.HasValue)
        {
            return SignupType.Signup;
        }

        // Filter invitations that we consider as onboarding invitations and that were created before the given date (signup) to get the original sign up type
        Invitation? onboardingInvitation = null;
        foreach (var invitation in invitations)
        {
            if (invitation == null)
                continue;

            if (invitation.Status != InvitationStatus.Accepted)
                continue;

            // Only invites created strictly before the user can explain how the account was first
            // made.
            if (invitation.CreatedAt >= userCreatedAt.Value) // if the invite was created after the user (or had the same timestamp)
                continue;

            if (!IsFirstTimeOnboardingInvite(invitation.InvitationType))
                continue;
            
            // pick earliest to make robust against deletions
            if (onboardingInvitation == null || invitation.CreatedAt < onboardingInvitation.CreatedAt)
            {
                onboardingInvitation = invitation;
            }
        }
        if (onboardingInvitation == null)
        {
            return SignupType.Signup;
        }
        // Organization and combined invites make a member; a project-only invite makes a guest.
        return onboardingInvitation.InvitationType != InvitationType.Project
                ? SignupType.InvitedMember
               : SignupType.InvitedGuest;
    }

    private static bool IsFirstTimeOnboardingInvite(InvitationType invitationType) => 
        invitationType == InvitationType.Organization ||
        invitationType == InvitationType.OrganizationAndProject ||
        invitationType == InvitationType.Project;
}
