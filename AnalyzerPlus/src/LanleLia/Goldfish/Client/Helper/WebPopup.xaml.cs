/*
 * Shows a web page in a topmost window. Show and ShowDialog each build a new window, set its title
 * and point the web control at the URL before opening it; Show returns at once, while ShowDialog
 * blocks until the window closes.
 */
using System;
using System.Windows;
using LanleLia.Squid.Resources;
using System.Windows.Media.Imaging;

namespace LanleLia.Goldfish.Client.Helper
{
    /// <summary>
    /// Interaction logic for WebPopup.xaml
    /// </summary>
    public partial class WebPopup : Window
    {
        public WebPopup()
        {
            InitializeComponent();
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Topmost = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public static void Show(string title, string url)
        {
            WebPopup obj = new WebPopup();
            obj.Title = title;
            // new Uri throws on a string that is not an absolute URI, before any window opens.
            obj.web.Navigate(new Uri(url));
            obj.Show();
        }

        public static void ShowDialog(string title, string url)
        {
            WebPopup obj = new WebPopup();
            obj.Title = title;
            obj.web.Navigate(new Uri(url));
            obj.ShowDialog();
        }
    }
}
