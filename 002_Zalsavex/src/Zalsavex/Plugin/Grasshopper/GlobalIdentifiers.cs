using System;

namespace Zalsavex.Plugin.Grasshopper
{
    /// <summary>
    /// Global identifiers which is not specified anywhere else.
    /// </summary>
    internal static class GlobalIdentifiers
    {
        /// <summary>
        /// The guid for the Zalsavex Plugin.
        /// </summary>
        internal static readonly Guid ZalsavexPluginGuid = Guid.Parse("F8253DAB-69B8-4F12-8D4B-76D0C8E2F079");

        /// <summary>
        /// The guid for the Get Boards component.
        /// </summary>
        internal static readonly Guid GetBoardsComponentGuid = Guid.Parse("3698BCE2-7BD6-4FBA-BB3D-E7DF6B865BB4");

        /// <summary>
        /// The guid for the Get Projects component.
        /// </summary>
        internal static readonly Guid GetProjectsComponentGuid = Guid.Parse("EE425E65-8AB4-47D5-B08A-F4871F8DE007");

        /// <summary>
        /// The guid for the Get Assets component.
        /// </summary>
        internal static readonly Guid GetAssetsComponentGuid = Guid.Parse("AE96EDA5-CC75-4E3A-B251-4CDE2AC72F4B");

        /// <summary>
        /// The guid for the Project Param.
        /// </summary>
        internal static readonly Guid ProjectParameterGuid = Guid.Parse("9917DBAB-337C-46ED-B94F-616D49E3753E");

        /// <summary>
        /// The guid for the Board Param.
        /// </summary>
        internal static readonly Guid BoardParameterGuid = Guid.Parse("A4117AC2-32C0-4E23-9137-F807A6672B6B");

        /// <summary>
        /// The guid for the Asset Param.
        /// </summary>
        internal static readonly Guid AssetParameterGuid = Guid.Parse("E4960526-6FFE-402D-8423-9B6856D8640F");

        /// <summary>
        /// The guid for the Bitmap Param.
        /// </summary>
        internal static readonly Guid BitmapParameterGuid = Guid.Parse("A6D8879F-31B7-46B3-B990-13FBBCC2B01C");

        /// <summary>
        /// The guid for the Asset Instance Param.
        /// </summary>
        internal static readonly Guid AssetInstanceParameterGuid = Guid.Parse("DEA47893-83EE-4C8A-BB59-47AC8AB90711");

        /// <summary>
        /// The guid for the Create Asset component.
        /// </summary>
        internal static readonly Guid CreateStaticAssetComponentGuid = Guid.Parse("E6419AF6-2CCE-4807-946A-F48E6C89B428");

        /// <summary>
        /// The guid for the Create Dynamic Asset component.
        /// </summary>
        internal static readonly Guid CreateDynamicAssetComponentGuid = Guid.Parse("8317C32D-4DD4-4E7A-9845-DE5B729B4785");

        /// <summary>
        /// The guid for the Create Asset Instance component.
        /// </summary>
        internal static readonly Guid CreateAssetInstanceComponentGuid = Guid.Parse("61E4E7C1-2ADC-451D-90D3-4B2DB51D7E2B");

        /// <summary>
        /// The guid for the Create Board component.
        /// </summary>
        internal static readonly Guid CreateBoardComponentGuid = Guid.Parse("FE6D8AE3-B9DF-41E7-99C9-DAA77430D5C9");

        /// <summary>
        /// The guid for the Create Project component.
        /// </summary>
        internal static readonly Guid CreateProjectComponentGuid = Guid.Parse("B30D8AD4-3849-40FC-A5C1-386DDE64E00B");

        /// <summary>
        /// The guid for the Organization Param.
        /// </summary>
        internal static readonly Guid GetOrganizationsComponentGuid = Guid.Parse("6C172D99-F0D7-4200-B98C-BACF73A4125B");

        /// <summary>
        /// The guid for the Organization Param.
        /// </summary>
        internal static readonly Guid OrganizationParameterGuid = Guid.Parse("9D139948-81B4-4C3F-8A9E-EC0624D5D669");

        /// <summary>
        /// The guid for the Add User To Project component.
        /// </summary>
        internal static readonly Guid AddUserToProjectComponentGuid = Guid.Parse("5A8125D8-FBEA-4ED7-98B7-4298BBD409A4");

        /// <summary>
        /// The unique identifier for the "Get Comment" component.
        /// </summary>
        internal static readonly Guid GetCommentsComponentGuid = Guid.Parse("4979E485-CB91-4601-8135-ACCE3B2F82A3");

        /// <summary>
        /// The unique identifier for a comment parameter.
        /// </summary>
        internal static readonly Guid CommentParameterGuid = Guid.Parse("15F6C199-B5DD-4CAD-AEBF-3479998A27BE");

        /// <summary>
        /// The unique identifier for the "Get Flat Scene" component.
        /// </summary>
        internal static readonly Guid GetFlatSceneComponentGuid = Guid.Parse("B1828C99-5597-4618-999A-17C9C4E09B4F");

        /// <summary>
        /// The guid for the Text Param.
        /// </summary>
        internal static readonly Guid TextParameterGuid = Guid.Parse("A83C1B75-C889-4BA2-93E9-922BF1DE6C52");

        /// <summary>
        /// The guid for the Zalsavex Object Param.
        /// </summary>
        internal static readonly Guid ZalsavexObjectParameterGuid = Guid.Parse("1F41B974-C6AE-43C5-BA0A-5007828B2DD9");

        /// <summary>
        /// The guid for the Zalsavex Object With Id Param.
        /// </summary>
        internal static readonly Guid ZalsavexObjectWithIdParameterGuid = Guid.Parse("B81426B3-EA17-4C1B-85F6-2F7243015212");

        /// <summary>
        /// The guid for the Container Param.
        /// </summary>
        internal static readonly Guid ContainerParameterGuid = Guid.Parse("990BF9D2-BD77-4727-AEE5-103F09B321E7");

        /// <summary>
        /// The guid for the User Param.
        /// </summary>
        internal static readonly Guid UserParameterGuid = Guid.Parse("AB26EA8C-450B-488D-B75E-1CF330FFD068");

        /// <summary>
        /// The guid for the Organization Param.
        /// </summary>
        internal static readonly Guid GetOrganizationUsersComponentGuid = Guid.Parse("6FC1D7A3-7677-42A5-A35A-C5E2FBF34A75");
    }
}
