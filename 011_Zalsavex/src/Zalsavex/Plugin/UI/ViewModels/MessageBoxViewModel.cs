using System.Windows.Input;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.UI.Models.MessageBox;

namespace Zalsavex.Plugin.UI.ViewModels
{
    /// <summary>
    /// The state of one message box page: texts, buttons, the optional input and the commands the
    /// page's events run.
    /// </summary>
    public class MessageBoxViewModel : NotifyPropertyChangedBase
    {
        private bool isLightTheme;
        private bool isFill = true;
        private bool isShowCloseButton = true;
        private string title = string.Empty;
        private string subTitle = string.Empty;
        private TextEntity[] content;
        private bool isEnableInput;
        private string inputValue = string.Empty;
        private MessageBoxButton[] buttons = [];

        public MessageBoxViewModel(UIThemeProvider uiThemeProvider)
        {
            isLightTheme = uiThemeProvider.IsLightTheme;
        }

        public bool IsLightTheme
        {
            get => isLightTheme;
            set => SetProperty(ref isLightTheme, value);
        }

        public bool IsFill
        {
            get => isFill;
            set => SetProperty(ref isFill, value);
        }

        public bool IsShowCloseButton
        {
            get => isShowCloseButton;
            set => SetProperty(ref isShowCloseButton, value);
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public string SubTitle
        {
            get => subTitle;
            set => SetProperty(ref subTitle, value);
        }

        public TextEntity[] Content
        {
            get => content;
            set => SetProperty(ref content, value);
        }

        public bool IsEnableInput
        {
            get => isEnableInput;
            set => SetProperty(ref isEnableInput, value);
        }

        public string InputValue
        {
            get => inputValue;
            set => SetProperty(ref inputValue, value);
        }

        public MessageBoxButton[] Buttons
        {
            get => buttons;
            set => SetProperty(ref buttons, value);
        }

        /// <summary>
        /// Run by the page's close button.
        /// </summary>
        public ICommand Close { get; set; }

        /// <summary>
        /// Run with the id of the clicked button.
        /// </summary>
        public ICommand ButtonClicked { get; set; }

        /// <summary>
        /// Run with the input's text as the user types.
        /// </summary>
        public ICommand InputValueChanged { get; set; }
    }
}
