/*
 * Holds an annotation's enabled flag, colour and label, which derived classes can announce to
 * bindings through InvokePropertyChanged; the auto-property setters raise no event themselves.
 */
using System.ComponentModel;

namespace LanleLia.GUI {
    
    public class Annotation : INotifyPropertyChanged{
        public bool IsEnabled { get; set; }
        
        public Data.Colour Colour { get; set; }

        public string Label { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected Annotation() {}
        protected Annotation(Annotation item) {
            IsEnabled = item.IsEnabled;
            Colour = item.Colour;
            Label = item.Label;

        }

        /// <summary>
        /// Annotations built from a colour and label start enabled.
        /// </summary>
        protected Annotation(LanleLia.Data.Colour colour,string label) { 
            IsEnabled = true;
            Colour = colour;
            Label = label;
        }

        protected void InvokePropertyChanged(string propertyName) {
            // With no subscribers the event is null, so nothing is raised.
            if (PropertyChanged!=null)
                PropertyChanged(this, new PropertyChangedEventArgs( propertyName ) );
        }

    }
}
