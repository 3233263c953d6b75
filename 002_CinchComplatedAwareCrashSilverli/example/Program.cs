// Does the host's part that Silverlight would: finds the view model exported as
// "MainPageViewModel", as the page's locator does, presses the page's button and prints what the
// commands answer.
using System;
using System.Linq;
using System.Reflection;
using CinchComplatedAwareCrashSilverlight;
using MEFedMVVM.ViewModelLocator;

class Program
{
    static void Main()
    {
        Type viewModelType = typeof(MainPageViewModel).Assembly.GetTypes().Single(type =>
            type.GetCustomAttribute<ExportViewModelAttribute>()?.ViewModelName == "MainPageViewModel");
        var viewModel = (MainPageViewModel)Activator.CreateInstance(viewModelType);
        Console.WriteLine("Found " + viewModelType.FullName);

        viewModel.ButtonPressedCommand.Execute(null);
        Console.WriteLine("Button pressed: ButtonPressedCommand ran");

        foreach (string state in new[] { "VisualState", "", null })
            Console.WriteLine("ProgressVisibilitySimpleCommand can execute {0}: {1}",
                state == null ? "null" : "\"" + state + "\"",
                viewModel.ProgressVisibilitySimpleCommand.CanExecute(state));
    }
}
