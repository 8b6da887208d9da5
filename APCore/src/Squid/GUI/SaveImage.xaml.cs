/*
 * Drives a small WPF dialog that exports a graph to an image file. Window_Loaded fills the size
 * list and labels the three marker checkboxes, whose meaning depends on aP; choosing the Custom
 * entry enables the width and height boxes. On Save, button1_Click turns the chosen size entry
 * into pixel dimensions and asks for a file name. It then passes the size and checkbox states to
 * Graph.Export and closes the window whether or not a file was chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LanleLia.GUI;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;
namespace LanleLia.Squid.GUI {
    public partial class SaveImage : System.Windows.Window {
        
        private LanleLia.GUI.Graph graph;
        
        /// <summary>
        /// Chooses which marker kinds the checkboxes control; it stays false under the one-argument
        /// constructor.
        /// </summary>
        private bool aP;
        
        public SaveImage(LanleLia.GUI.Graph graph) {
            this.InitializeComponent();
            this.graph = graph;
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new System.Uri(ImageManager.GetPath("window")));
        }
        
        public SaveImage(LanleLia.GUI.Graph graph, bool aP) : 
                this(graph) {
            this.aP = aP;
        }
        
        private void comboBox1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // A NullReferenceException, raised if a referenced control field is still null when
            // the selection changes, is ignored and leaves the boxes as they are.
            try {
                // Index 3 is the Custom entry added last in Window_Loaded; only then can the width
                // and height boxes be edited.
                if ((comboBox1.SelectedIndex == 3)) {
                    textBox1.IsEnabled = true;
                    textBox2.IsEnabled = true;
                    label2.IsEnabled = true;
                    label3.IsEnabled = true;
                }
                else {
                    textBox1.IsEnabled = false;
                    textBox2.IsEnabled = false;
                    label2.IsEnabled = false;
                    label3.IsEnabled = false;
                }
            }
            catch (System.NullReferenceException) {
            }
        }
        
        private void button1_Click(object sender, System.Windows.RoutedEventArgs e) {
            int width = 0;
            int height = 0;
            // Indices match the entries added in Window_Loaded: 0 (on screen) leaves both sizes at
            // 0, 1 and 2 use the sizes shown in their labels, and 3 reads the text boxes.
            switch (comboBox1.SelectedIndex) {
                case 0:
                    break;

                case 1:
                    width = 1400;
                    height = 800;
                    break;

                case 2:
                    width = 600;
                    height = 400;
                    break;

                case 3:
                    // If a box fails to parse or overflows int, parsing stops there and that
                    // dimension stays 0, e.g. width "abc" leaves both at 0, and width then becomes
                    // 50 below.
                    try {
                        width = int.Parse(textBox1.Text);
                        height = int.Parse(textBox2.Text);
                    }
                    catch (System.FormatException) {
                    }
                    catch (System.OverflowException) {
                    }
                    break;

                default:
                    break;
            }
            // Width is held between 50 and 5000, e.g. a custom 8000 becomes 5000.
            if ((width < 50)) {
                width = 50;
            }
            else {
                if ((height < 5)) {
                    height = 5;
                }
            }
            if ((width > 5000)) {
                width = 5000;
            }
            else {
                if ((height > 5000)) {
                    height = 5000;
                }
            }
            // The dialog starts in the user's documents folder with a localized default name and
            // adds .png when no extension is typed.
            Microsoft.Win32.SaveFileDialog saveImageDialog = new Microsoft.Win32.SaveFileDialog();
            saveImageDialog.Filter = LanleLia.Squid.Languages.Language.SaveImageFilter;
            saveImageDialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            saveImageDialog.FileName = LanleLia.Squid.Languages.Language.SaveImageName;
            saveImageDialog.AddExtension = true;
            saveImageDialog.DefaultExt = ".png";
            if (saveImageDialog.ShowDialog().Value) {
                // The chosen size and marker kinds go to the export; the kinds the dialog does
                // not offer in this mode keep the graph's own setting.
                if (aP) {
                    graph.Export(saveImageDialog.FileName, width, height, null, graph.ShowEventMarkers, graph.ShowFlightMarkers,
                        checkBox1.IsChecked == true, checkBox3.IsChecked == true, checkBox2.IsChecked == true);
                }
                else {
                    graph.Export(saveImageDialog.FileName, width, height, null, checkBox1.IsChecked == true, checkBox3.IsChecked == true,
                        graph.ShowTriggerMarkers, graph.ShowAudioMarkers, checkBox2.IsChecked == true);
                }
            }
            Close();
        }
        
        private void button2_Click(object sender, System.Windows.RoutedEventArgs e) {
            Close();
        }
        
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            comboBox1.Items.Add(LanleLia.Squid.Languages.Language.OnScreen);
            comboBox1.Items.Add((LanleLia.Squid.Languages.Language.Large + " (1400 x 800)"));
            comboBox1.Items.Add((LanleLia.Squid.Languages.Language.Small + " (600 x 400)"));
            comboBox1.Items.Add(LanleLia.Squid.Languages.Language.Custom);
            comboBox1.SelectedIndex = 0;
            label1.Content = LanleLia.Squid.Languages.Language.Size;
            label2.Content = LanleLia.Squid.Languages.Language.Width;
            label3.Content = LanleLia.Squid.Languages.Language.Height;
            // In aP mode checkBox1 and checkBox3 stand for trigger and audio markers, and the
            // audio box starts unchecked; otherwise they stand for event and flight markers.
            // checkBox2 is user markers in both modes.
            if (aP) {
                checkBox1.Content = LanleLia.Squid.Languages.Language.ShowTriggerMarkers;
                checkBox3.Content = LanleLia.Squid.Languages.Language.ShowAudioMarkers;
                checkBox3.IsChecked = false;
            }
            else {
                checkBox1.Content = LanleLia.Squid.Languages.Language.ShowEventMarkers;
                checkBox3.Content = LanleLia.Squid.Languages.Language.ShowFlightMarkers;
            }
            checkBox2.Content = LanleLia.Squid.Languages.Language.ShowUserMarkers;
            button1.Content = LanleLia.Squid.Languages.Language.Save;
            button2.Content = LanleLia.Squid.Languages.Language.Cancel;
            this.Title = LanleLia.Squid.Languages.Language.SaveImage;
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new System.Uri(ImageManager.GetPath("window")));
        }
    }
}
