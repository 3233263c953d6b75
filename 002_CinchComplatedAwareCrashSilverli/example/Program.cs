// Does the host's part that Silverlight would: finds the view model exported as
// "MainPageViewModel", as the page's locator does, presses the page's button, prints the state name
// that reached ProgressVisibilitySimpleCommand's action, and prints what the commands answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cinch;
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

        // The page's action is empty: wrap it, keeping its can-execute gate, to see what reaches it.
        SimpleCommand<string, string> progressCommand = viewModel.ProgressVisibilitySimpleCommand;
        var received = new List<string>();
        viewModel.ProgressVisibilitySimpleCommand =
            new SimpleCommand<string, string>(progressCommand.CanExecute, received.Add);
        viewModel.ButtonPressedCommand.Execute(null);
        viewModel.ProgressVisibilitySimpleCommand = progressCommand;
        Console.WriteLine("Button pressed: ProgressVisibilitySimpleCommand's action received "
            + (received.Count == 0 ? "nothing" : string.Join(", ", received.Select(state => "\"" + state + "\""))));

        foreach (string state in new[] { "VisualState", "", null })
            Console.WriteLine("ProgressVisibilitySimpleCommand can execute {0}: {1}",
                state == null ? "null" : "\"" + state + "\"",
                viewModel.ProgressVisibilitySimpleCommand.CanExecute(state));
    }
}
