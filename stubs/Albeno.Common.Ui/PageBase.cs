// Replacement for the maker's UI library (Albeno.Common.Ui.Views): the base of the program's pages.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Albeno.Common.Ui.Views
{
    public class PageBase : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by the window that hosts the pages.
        /// </summary>
        public static Action NavigateForward { get; set; }
        public static Action NavigateBack { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void OnNavigatedTo(NavigationMode mode)
        {
        }

        public virtual void OnNavigatingFrom(NavigationMode mode)
        {
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
