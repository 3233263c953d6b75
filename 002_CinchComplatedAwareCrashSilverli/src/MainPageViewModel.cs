/*
 * View model for the main page, exported to MEFedMVVM under the name "MainPageViewModel". Pressing
 * the button runs ButtonPressedCommand, whose handler executes ProgressVisibilitySimpleCommand
 * with a fixed string.
 */
using System.Windows.Input;
using Cinch;
using Microsoft.Expression.Interactivity.Core;
using MEFedMVVM.ViewModelLocator;

namespace CinchComplatedAwareCrashSilverlight
{
    [ExportViewModel("MainPageViewModel")]
    public class MainPageViewModel : ViewModelBase
    {
        #region Constructor

        public MainPageViewModel()
        {
            // The can-execute predicate accepts only non-null, non-empty strings. The execute
            // delegate is empty, so running this command has no effect.
            ProgressVisibilitySimpleCommand = new SimpleCommand<string, string>(
                        parameter => { return !string.IsNullOrEmpty(parameter); },
                        input => { }
                    );


            // ActionCommand wraps the parameterless ButtonClicked handler.
            ButtonPressedCommand = new ActionCommand(ButtonClicked);

        }
        #endregion

        //This is the actual Event Handler...
        void ButtonClicked()
        {
            // "VisualState" is non-empty, so the predicate above returns true for it.
            ProgressVisibilitySimpleCommand.Execute("VisualState");

        }

        #region Commands
        /// <summary>
        /// Gets or sets the SimpleCommand
        /// </summary>
        public SimpleCommand<string, string> ProgressVisibilitySimpleCommand
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the Button Pressed Command
        /// </summary>
        public ICommand ButtonPressedCommand
        {
            get;
            set;
        }

        #endregion
    }
}
