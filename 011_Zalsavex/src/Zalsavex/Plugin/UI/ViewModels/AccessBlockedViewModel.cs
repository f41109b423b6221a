using System.Windows.Input;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Commands;

namespace Zalsavex.Plugin.UI.ViewModels
{
    /// <summary>
    /// The access-blocked screen: why the user cannot work (no organization, an incomplete review
    /// account, a subscription that is not valid), its texts and what its button and help link do.
    /// </summary>
    public class AccessBlockedViewModel : NotifyPropertyChangedBase
    {
        private bool isAccessBlocked;
        private string title;
        private string description;
        private string ctaButtonLabel;
        private string note;
        private string helpLinkLabel;
        private ICommand ctaButtonClickedCommand;
        private ICommand helpLinkClickedCommand;

        public bool IsAccessBlocked
        {
            get => isAccessBlocked;
            private set => SetProperty(ref isAccessBlocked, value);
        }

        public string Title
        {
            get => title;
            private set => SetProperty(ref title, value);
        }

        public string Description
        {
            get => description;
            private set => SetProperty(ref description, value);
        }

        public string CtaButtonLabel
        {
            get => ctaButtonLabel;
            private set => SetProperty(ref ctaButtonLabel, value);
        }

        public string Note
        {
            get => note;
            private set => SetProperty(ref note, value);
        }

        public string HelpLinkLabel
        {
            get => helpLinkLabel;
            private set => SetProperty(ref helpLinkLabel, value);
        }

        public ICommand CtaButtonClickedCommand
        {
            get => ctaButtonClickedCommand;
            private set => SetProperty(ref ctaButtonClickedCommand, value);
        }

        public ICommand HelpLinkClickedCommand
        {
            get => helpLinkClickedCommand;
            private set => SetProperty(ref helpLinkClickedCommand, value);
        }

        /// <summary>
        /// Leaves the texts as they are; the page hides them with the blocked flag.
        /// </summary>
        public void Hide()
        {
            IsAccessBlocked = false;
        }

        /// <summary>
        /// The signed-in user belongs to no organization; the button asks again.
        /// </summary>
        public void NoOrganization(ICommand refreshCommand)
        {
            Show(UIStrings.NoOrganization_Title, UIStrings.NoOrganization_Description,
                 UIStrings.NoOrganization_Button_Refresh, refreshCommand, null, null, null);
        }

        /// <summary>
        /// The review account is not complete; the button opens the web app to finish it, the help
        /// link asks again.
        /// </summary>
        public void IncompleteReviewAccount(ICommand refreshCommand, string hiveEndpoint)
        {
            Show(UIStrings.IncompleteReviewAccount_Title, UIStrings.IncompleteReviewAccount_Description,
                 UIStrings.IncompleteReviewAccount_Label, Open(hiveEndpoint), null,
                 UIStrings.NoOrganization_Button_Refresh, refreshCommand);
        }

        /// <summary>
        /// The organization's subscription is not valid. Members without access are told to ask
        /// their admin; an ended trial and a subscription problem offer the web app.
        /// </summary>
        public void InvalidSubscription(SubscriptionStatus status, string designAppName, string hiveEndpoint)
        {
            switch (status)
            {
                case SubscriptionStatus.TrialEnded:
                    Show(UIStrings.SubscriptionStatus_Title_TrialEnded, UIStrings.SubscriptionStatus_Description_TrialEnded,
                         UIStrings.SubscriptionStatus_Button_SubscribeToZalsavex, Open(hiveEndpoint), null,
                         UIStrings.SubscriptionStatus_Label_LearnMore, Open(hiveEndpoint));
                    break;
                case SubscriptionStatus.SubscriptionProblem:
                    Show(UIStrings.SubscriptionStatus_Title_SubscriptionProblem, UIStrings.SubscriptionStatus_Description_SubscriptionProblem,
                         UIStrings.SubscriptionStatus_Button_ManageSubscription, Open(hiveEndpoint), UIStrings.SubscriptionStatus_Note_ContactAdmin,
                         UIStrings.SubscriptionStatus_Label_LearnMore, Open(hiveEndpoint));
                    break;
                default:
                    Show(UIStrings.SubscriptionStatus_Title_NoAccess, UIStrings.SubscriptionStatus_Description_NoAccess,
                         null, null, UIStrings.SubscriptionStatus_Note_ContactAdmin,
                         UIStrings.SubscriptionStatus_Label_LearnMore, Open(hiveEndpoint));
                    break;
            }
        }

        private static ICommand Open(string url) => new RelayCommand(() => ProcessUtilities.StartProcess(url));

        private void Show(string title, string description, string ctaLabel, ICommand ctaCommand, string note, string helpLabel, ICommand helpCommand)
        {
            Title = title;
            Description = description;
            CtaButtonLabel = ctaLabel;
            CtaButtonClickedCommand = ctaCommand;
            Note = note;
            HelpLinkLabel = helpLabel;
            HelpLinkClickedCommand = helpCommand;
            IsAccessBlocked = true;
        }
    }
}
