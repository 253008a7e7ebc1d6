/*
 * A plain mutable holder whose public fields all start non-null, so a new series can be read
 * before anything is set.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using J2534RamLogger.Avalonia;
using J2534RamLogger.Avalonia.Services;
using J2534RamLogger.Core;

namespace J2534RamLogger.Avalonia.Views
{
    public sealed class ChartStaticSeries
    {
        public string    Name     = "";
        public string    Unit     = "";
        public string    Comment  = "";
        /// <summary>
        /// Starts as the shared empty array, not null, so a new series reports zero values.
        /// </summary>
        public double[]  Data     = Array.Empty<double>();
        public bool      OwnAxis;
        public int       ColorArgb;
        /// <summary>
        /// Starts at 1, not 0.
        /// </summary>
        public int       Set      = 1;
    }
}
