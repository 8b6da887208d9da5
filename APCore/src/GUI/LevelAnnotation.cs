/*
 * Annotation that also carries a float level; changing the level rewrites the old level's text
 * inside the label.
 */
using LanleLia.Data;
using System;
using Telerik.Windows.Controls;
using System.Windows;

namespace LanleLia.GUI {
	public class LevelAnnotation : Annotation {
		public LevelAnnotation() { }

		public LevelAnnotation(float level, Colour colour, string label) : base(colour, label) {
			this.Level = level;
		}

		public LevelAnnotation(LevelAnnotation item) : base(item) {
			this.Level = item.Level;
		}

		private float level;
		public float Level {
			get { return level; }
			set {
				// Uses the old level: with level 5 and label "Limit 5 dB", setting 7 gives "Limit
				// 7 dB". Nothing is rewritten while the old level is 0 or below.
				if(this.Level > 0 && this.Label != null && this.Label.Contains(level.ToString())) {
					this.Label = this.Label.Replace(level.ToString(), value.ToString());
					this.InvokePropertyChanged("Label");
				}
				level = value;
			}
		}
	}
}
