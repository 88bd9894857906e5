/*
 * Holds the bindable state of one preview page. Number and label are fixed, while width, height
 * and image raise PropertyChanged only when their value changes. A small record carries one
 * label/value row for the details list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace GalroVik.Preview.Views
{
    /// <summary>One page shown in the shell preview's page list. Image stays null while virtualised, which shows as a blank page until the window renders it.</summary>
    public sealed class ShellPreviewPage : INotifyPropertyChanged
    {
        public ShellPreviewPage(int number, string label)
        {
            Number = number;
            Label = label;
        }

        public int Number { get; }
        public string Label { get; }

        private double _width;
        public double Width
        {
            get => _width;
            set => Set(ref _width, value);
        }

        private double _height;
        public double Height
        {
            get => _height;
            set => Set(ref _height, value);
        }

        private ImageSource? _image;
        public ImageSource? Image
        {
            get => _image;
            set => Set(ref _image, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Uses the default equality comparer, so assigning the same value again (such as a second
        /// null image) raises no event. CallerMemberName fills name with the calling property, e.g.
        /// "Image".
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// One row in the details list; rows with blank values are filtered out before display.
    /// </summary>
    public sealed record ShellPreviewDetail(string Label, string Value);
}
