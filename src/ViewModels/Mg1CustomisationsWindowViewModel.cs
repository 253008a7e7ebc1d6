/*
 * Hold plain public fields passed in and out: availability flags, AllowLeave and current Cat and
 * sound values in, and the chosen Cat and Sound spec out.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace J2534RamLogger.Avalonia.ViewModels;

public sealed class Mg1CustomisationsInput
{
    public bool CatAvailable = true;
    public bool SoundAvailable = true;
    public bool AllowLeave;
    public int Cat;
    public int[] SoundCurrent;
}

public sealed class Mg1CustomisationsResult
{
    public int Cat;
    public Mg1SoundTuning.Spec Sound;
}
