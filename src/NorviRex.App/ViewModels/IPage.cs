/*
 * Pages get optional navigation hooks; both default to doing nothing.
 */
namespace NorviRex.App.ViewModels;

public interface IPage
{
    void OnNavigatedTo() { }
    void OnNavigatedFrom() { }
}
