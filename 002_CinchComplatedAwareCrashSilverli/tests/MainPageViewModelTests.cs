/*
 * Tests how the main page view model wires its button command to the progress visibility command,
 * and which state names that command accepts.
 */
using System.Collections.Generic;
using Cinch;
using CinchComplatedAwareCrashSilverlight;
using Xunit;

public class MainPageViewModelTests
{
    [Fact]
    public void ButtonPassesItsStateNameToTheProgressCommand()
    {
        var viewModel = new MainPageViewModel();
        var received = new List<string>();
        var canExecute = viewModel.ProgressVisibilitySimpleCommand;
        // The wrapper keeps the original CanExecute check but records every parameter passed to
        // Execute.
        viewModel.ProgressVisibilitySimpleCommand =
            new SimpleCommand<string, string>(state => canExecute.CanExecute(state), received.Add);

        viewModel.ButtonPressedCommand.Execute(null);

        // The button must pass exactly one call, and its argument must be the state name.
        Assert.Equal(new[] { "VisualState" }, received);
    }

    [Theory]
    [InlineData("VisualState", true)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void ProgressCommandAcceptsOnlyANonEmptyStateName(string state, bool expected)
    {
        var viewModel = new MainPageViewModel();

        // Both empty and null names must be rejected.
        Assert.Equal(expected, viewModel.ProgressVisibilitySimpleCommand.CanExecute(state));
    }
}
