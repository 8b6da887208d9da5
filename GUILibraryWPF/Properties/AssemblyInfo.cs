using System.Windows;

// The controls' default styles (WPFSplitButton, ClosableTabItem) are in Themes/Generic.xaml of
// this assembly.
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
