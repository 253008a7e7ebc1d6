/*
 * Models one editable map cell and one labelled display row. The cell keeps its original value and
 * text, exposes edited text, and reports text edits, selection changes and commits to its owning
 * MapRowVm. MapGridRowVm only holds a header, its width and a cell list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed partial class MapCellVm : ObservableObject
{
  private readonly MapRowVm _row;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(IsEdited))]
  private string _text;

  [ObservableProperty] private string _shown;

  [ObservableProperty] private bool _isSelected;

  [ObservableProperty] private bool _isChanged;

  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HasError))]
  private string _error = "";

  public MapRowVm Row => _row;
  public int Index { get; }
  public int RowIndex { get; }
  public int ColIndex { get; }
  public double Original { get; }
  public string OriginalText { get; }

  /// <summary>
  /// Null text counts as empty and is trimmed before an ordinal compare, so " 12.5 " against "12.5"
  /// is not edited.
  /// </summary>
  public bool IsEdited =>
    !string.Equals((Text ?? "").Trim(), OriginalText, StringComparison.Ordinal);
  /// <summary>
  /// Error starts empty, so new cells report no error.
  /// </summary>
  public bool HasError => Error.Length > 0;

  public MapCellVm(
    MapRowVm row, int index, int r, int c, double original, string originalText)
  {
    _row = row; Index = index; RowIndex = r; ColIndex = c; Original = original;
    OriginalText = originalText;
    // Setting the fields directly skips the generated change handlers, so the row is not notified
    // while the cell is being built.
    _text = originalText;
    _shown = originalText;
  }

  public void Commit() => _row.CommitCell(this);

  /// <summary>
  /// Runs on every Text change, including a change back to the original.
  /// </summary>
  partial void OnTextChanged(string value) => _row.OnCellEdited(this);

  partial void OnIsSelectedChanged(bool value) => _row.OnSelectionChanged();
}

public sealed class MapGridRowVm
{
  public string Header { get; }
  public double HeaderWidth { get; }
  public ObservableCollection<MapCellVm> Cells { get; } = new();

  public MapGridRowVm(string header, double headerWidth)
  {
    Header = header;
    HeaderWidth = headerWidth;
  }
}
