using System;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Models.MessageBox;

namespace Zalsavex.Plugin.UI.ViewModels
{
    /// <summary>
    /// A message box with a text input, e.g. for a new asset name: the input starts with the
    /// current value and keeps what the user types; OK and Cancel close through the given actions.
    /// </summary>
    public class InputModalViewModel : MessageBoxViewModel
    {
        public InputModalViewModel(string currentValue, Action closeCancel, Action closeOk, UIThemeProvider uiThemeProvider, string title)
            : base(uiThemeProvider)
        {
            Title = title;
            IsEnableInput = true;
            InputValue = currentValue ?? string.Empty;
            Buttons = new[]
            {
                new MessageBoxButton("ok", UIStrings.Literal_OK, "primary"),
                new MessageBoxButton("cancel", UIStrings.Literal_Cancel, "secondary")
            };
            Close = new RelayCommand(closeCancel);
            InputValueChanged = new RelayCommand<string>(value => InputValue = value ?? string.Empty);
            ButtonClicked = new RelayCommand<string>(buttonId =>
            {
                if (buttonId == "ok")
                {
                    closeOk();
                }
                else if (buttonId == "cancel")
                {
                    closeCancel();
                }
            });
        }
    }
}
