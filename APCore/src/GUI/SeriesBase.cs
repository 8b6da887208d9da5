/*
 * Holds the label and line styling shared by graph series, with value equality over Label,
 * LineStyle, LineThickness and Colour. Only Colour can change after construction, through
 * ChangeColour.
 */
using System;
using System.Drawing;

namespace LanleLia.GUI
{
    public abstract class SeriesBase
    {
        public string Label { get; private set; }
        public GraphLineStyle LineStyle { get; private set; }
        public float LineThickness { get; private set; }
        public Color Colour { get; private set; }

        protected SeriesBase(string label, GraphLineStyle lineStyle, float lineThickness, Color colour)
        {
            Label = label;
            LineStyle = lineStyle;
            LineThickness = lineThickness;
            Colour = colour;
        }

        /// <summary>
        /// Colour takes part in GetHashCode and Equals, so changing it changes both results for
        /// this instance.
        /// </summary>
        public void ChangeColour(Color colour)
        {
            Colour = colour;
        }

        public override int GetHashCode()
        {
            // Combines the fields with the 17/23 multiply-add scheme; unchecked lets the products
            // wrap on overflow instead of throwing.
            unchecked
            {
                var hash = 17;
                hash = hash*23 + (Label != null ? Label.GetHashCode() : 0);
                hash = hash*23 + LineStyle.GetHashCode();
                hash = hash*23 + LineThickness.GetHashCode();
                hash = hash*23 + Colour.GetHashCode();
                return hash;
            }
        }

        public bool Equals(SeriesBase value)
        {
            if (value == null)
                return false;

            if (ReferenceEquals(this, value))
                return true;

            // A null Label equals only another null Label through Object.Equals; thickness uses
            // exact float equality.
            return (Object.Equals(Label, value.Label) && LineStyle.Equals(value.LineStyle) &&
                    LineThickness == value.LineThickness && Colour.Equals(value.Colour));
        }

        public override bool Equals(object obj)
        {
            var other = obj as SeriesBase;
            if (other == null)
                return false;
            return Equals(other);
        }
    }
}
