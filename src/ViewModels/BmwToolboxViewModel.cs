/*
 * The BMW Toolbox page: the search over a folder of ECU reads or the KIS index, and the read that
 * the search hands over. The KIS index is read once from bmw_kis_index.csv; the search starts in
 * the folder last picked. A loaded read shows its size and what its name says.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.BmwTools;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class BmwToolboxViewModel : ViewModelBase
{
    public List<IndexRow>? KisIndex { get; } = IndexRow.Load();
    public string? SearchDefaultFolder { get; } = LastOpenFolderService.Load();
    public BmwToolboxSearchViewModel Search { get; }

    [ObservableProperty] private string _readPath = "";
    [ObservableProperty] private string _readInfo = "";

    public BmwToolboxViewModel() => Search = new BmwToolboxSearchViewModel(this);

    /// <summary>Takes the read picked in the search as the page's read.</summary>
    public Task LoadReadFromSearchAsync(string path)
    {
        var r = FileIndex.Describe(path, Path.GetDirectoryName(path) ?? "");
        (string Label, string Value)[] facts = [("R-code", r.RCode), ("Model", r.Model), ("Chassis", r.Chassis),
            ("Engine", r.Engine), ("DME", r.Dme), ("SW", r.Sw)];
        ReadPath = path;
        ReadInfo = $"{r.Name}: {new FileInfo(path).Length:N0} bytes\n"
            + string.Join("   ", facts.Where(f => f.Value.Length > 0).Select(f => f.Label + " " + f.Value));
        return Task.CompletedTask;
    }
}
