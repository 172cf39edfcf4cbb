// Replacement for the maker's UI library (Albeno.Common.Ui): fills static settings from /Name=value arguments.
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;

namespace Albeno.Common.Ui
{
    public static class SlimCommandLineParser
    {
        /// <summary>
        /// Sets the public static property of the given type named by each argument (case-insensitive). On an unknown
        /// name, a malformed argument or a value that does not convert, tells the user which argument it refused and
        /// returns false.
        /// </summary>
        public static bool TryParseToStaticClass(Type type, string[] args)
        {
            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                var property = arg.StartsWith("/") && separator > 1
                    ? type.GetProperty(arg.Substring(1, separator - 1), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)
                    : null;
                try
                {
                    property.SetValue(null, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(arg.Substring(separator + 1)));
                }
                catch (Exception)
                {
                    MessageBox.Show($"The command line argument '{arg}' is not valid. Arguments take the form /Name=value.", "Command line", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            return true;
        }
    }
}
