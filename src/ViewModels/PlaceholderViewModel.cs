/*
 * Hold a fixed title and note, both set once in the constructor.
 */
namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class PlaceholderViewModel : ViewModelBase
{
    public string Title { get; }
    public string Note { get; }

    public PlaceholderViewModel(string title, string note)
    {
        Title = title;
        Note = note;
    }
}
