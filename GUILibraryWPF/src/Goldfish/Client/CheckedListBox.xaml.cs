/*
 * Holds one entry of a checkable list: a checked flag and a string, both set by the constructor,
 * plus an arbitrary Tag.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace LanleLia.Goldfish.Client
{
    public class CheckedListBoxItem
    {
        private bool isChecked;
        private string value;

        public CheckedListBoxItem(bool chk, string val)
        {

            isChecked = chk;
            value = val;
        }




        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public object Tag
        { get; set; }


        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void InvokePropertyChanged(string name)
        {
            // Raising is skipped when no handler is subscribed.
            if ( PropertyChanged != null )
                PropertyChanged((object)this, // sender
                    new PropertyChangedEventArgs(name));
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
            }
        }
     
        public string Value
        {
            get { return value; }
            // this.value is needed because the setter's value keyword hides the field.
            set { this.value = value; }
        }
    }
}
