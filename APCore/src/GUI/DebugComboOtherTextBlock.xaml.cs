/*
 * A WPF user control that forwards its list properties to an inner combo box, cmb, which is
 * disabled and hidden, so the selected item is shown as text in txt. Selection changes on the
 * combo box are re-raised through this control's own event.
 */
using System.Windows.Controls;
using System.Collections;

namespace LanleLia.GUI {
  public partial class DebugComboOtherTextBlock : UserControl {
    public IEnumerable ItemsSource {
      get { return cmb.ItemsSource; }
      set { cmb.ItemsSource = value; }
    }

    public int SelectedIndex {
      get { return cmb.SelectedIndex; }
      set { cmb.SelectedIndex = value; }
    }

    public ItemCollection Items {
      get { return cmb.Items; }
      set {
        // Replaces the contents of the existing collection rather than the collection itself.
        cmb.Items.Clear();
        foreach (var item in (IEnumerable)value)
          cmb.Items.Add(item);
      }
    }

    public object SelectedItem
    {
        get { return cmb.SelectedItem; }
        set 
        { 
            cmb.SelectedItem = value; 
            // A null item clears the text. Otherwise the text shows the item's ToString().
            txt.Text = value == null ? string.Empty : value.ToString(); 
        }
    }

    public event SelectionChangedEventHandler SelectionChanged;

    public DebugComboOtherTextBlock() {
      InitializeComponent();
      cmb.IsEnabled = false;
      cmb.Visibility = System.Windows.Visibility.Hidden;
    }

    private void cmb_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // Raised only when there are subscribers. The sender is the inner combo box, not this
      // control.
      if (SelectionChanged != null)
        SelectionChanged(cmb, e);
    }

  }
}
