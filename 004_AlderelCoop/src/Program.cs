/*
 * Entry point: creates the WPF App on an STA thread, merges Theme.xaml into its resources, then
 * runs it.
 */
using System;
using System.Windows;

namespace AlderelCoop
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            var app = new App();
            app.Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(
                new Uri("/AlderelCoop;component/src/Theme.xaml", UriKind.Relative)));
            app.Run();
        }
    }
}
