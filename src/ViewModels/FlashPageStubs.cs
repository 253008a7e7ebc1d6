/*
 * Flash pages that the main window lists, but of which the program holds nothing beyond their
 * names: no family handler, file or request of theirs exists. They open as a page that says so
 * (see the README).
 */
namespace J2534RamLogger.Avalonia.ViewModels;

/// <summary>"BMW EGS (Gearbox)".</summary>
public sealed class EgsFlashViewModel : ViewModelBase;

/// <summary>"CP44 Flash".</summary>
public sealed class Cp44FlashViewModel : ViewModelBase;

/// <summary>"SQ7 MDG1 Flash".</summary>
public sealed class Sq7Mdg1FlashViewModel : ViewModelBase;
