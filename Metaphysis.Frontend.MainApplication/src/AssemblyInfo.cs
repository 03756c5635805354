using System.Windows;

// Default styles of the program's own controls come from Themes/Generic.xaml in this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
