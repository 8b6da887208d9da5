using System;

namespace Analyzer.Measurement
{
    /// <summary>
    /// Create a simple list of items
    /// </summary>
    public class SimpleListItem
    {
        private string type;
        private string value;
        private string units;
        
        /// <summary>
        /// Get of set the type of the list item
        /// </summary>
        public string Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Get or set the value of the list item
        /// </summary>
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Get or set the units of the list item
        /// </summary>
        public string Units
        {
            get { return units; }
            set { units = value; }
        }

        /// <summary>
        /// Create a new empty list 
        /// </summary>
        public SimpleListItem()
        {
        }

      
        
    }
}
