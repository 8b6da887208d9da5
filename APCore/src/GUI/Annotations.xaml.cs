/*
 * Lets the user edit the graph's level annotations in a grid, then applies them to the graph and
 * saves them. The constructor fills a working list from the graph's annotations, or, when the
 * graph has none, from a JSON array kept in the form-state store. Saving hands that list to the
 * graph, redraws it, and writes the level annotations back as JSON before closing. A shared colour
 * popup links its handlers through its Tag, which holds the annotation whose colour is being
 * picked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using LanleLia.Squid.Resources;
using LanleLia.Goldfish.Client;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Languages;
using LanleLia.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanleLia.GUI
{
	/// <summary>
	/// Interaction logic for Annotations.xaml
	/// </summary>
	public partial class Annotations : Window
	{
		GraphUI graph;
		List<Annotation> annotations;
		FormStateStore formState;

		public Annotations(GraphUI graph)
		{
			InitializeComponent();
			this.graph = graph;
			// The level annotations are kept in formstate.xml beside the program's other window
			// settings.
			this.formState = new FormStateStore("Annotations", LanleLia.Goldfish.GoldfishCore.MAIN_PATH);
			this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
			this.Title = LanleLia.Squid.Languages.Language.Annotations;
			this.lblDescription.Text = LanleLia.Squid.Languages.Language.LevelAnnotationsDescription;
			this.Resources.Add("RemoveImage", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));
			this.Resources.Add("RemoveToolTip", LanleLia.Squid.Languages.Language.Delete);
			this.Resources.Add("AddLevelAnnotation", LanleLia.Squid.Languages.Language.AddNewLevelAnnotation);
			this.Resources.Add("VisibleImage", new BitmapImage(new Uri(ImageManager.GetPath("greentick"))));
			annotations = new List<Annotation>();
			// Each graph annotation is passed through the LevelAnnotation constructor; the cast
			// throws if the graph holds any other Annotation type.
			foreach(var annotation in graph.Annotations) 
			{
				annotations.Add((LevelAnnotation) new LevelAnnotation((LevelAnnotation)annotation));
			}
			// Stored annotations are read only when the graph has none, so the graph's own
			// annotations take precedence.
			if (annotations.Count == 0)
			{
				formState.Load();
                if (formState.State.ContainsKey("LevelAnnotations"))
                {
                    foreach (JToken token in JArray.Parse(formState.State["LevelAnnotations"]))
                    {
                        var annotation = new LevelAnnotation();
                        // Each stored entry carries Level, Colour and Label, with the colour kept
                        // as the int written by Colour.ToInt on save.
                        annotation.Level = token.Value<float>("Level");
                        annotation.Colour = LanleLia.Data.Colour.FromInt(token.Value<int>("Colour"));
                        annotation.Label = token.Value<string>("Label");
                        annotations.Add(annotation);                    
                    }                                                   				
                }
			}
			this.grdAnnotations.ItemsSource = annotations;
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			GlassHelper.AllGlass(this);
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// The graph receives the working list itself, and the redraw shows the edits before
			// they are stored.
			graph.Annotations = annotations;
			graph.Draw();
			// Clearing first leaves the store holding only the freshly built LevelAnnotations
			// entry.
			formState.State.Clear();
			var array = new JArray();
			foreach(var annotation in annotations)
			{
				// Only LevelAnnotation entries are written, since only they have a Level to store.
				if (annotation is LevelAnnotation)
				{
					var jobject = new Newtonsoft.Json.Linq.JObject();
					jobject.Add("Level", ((LevelAnnotation)annotation).Level);
					jobject.Add("Colour", annotation.Colour.ToInt());
					jobject.Add("Label", annotation.Label);
					array.Add(jobject);
				}
			}
			formState.State.Add("LevelAnnotations", array.ToString());
			formState.Save();
			this.Close();
		}

		private void btnRemove_Click(object sender, RoutedEventArgs e)
		{
			// If currently editing, stop it first
			if (this.grdAnnotations.RowInEditMode != null)
            {
                this.grdAnnotations.RowInEditMode.CommitEdit();
            }

			// The clicked button's DataContext is the row's annotation.
			var o = ((Button)sender).DataContext;
			this.grdAnnotations.Items.Remove(o);
		}
				
		private void grdAnnotations_AddingNewDataItem(object sender, Telerik.Windows.Controls.GridView.GridViewAddingNewEventArgs e)
		{
			// A new row starts at level 80 in orange-red, labelled "80 dB".
			e.NewObject = new LevelAnnotation(80, (LanleLia.Data.Colour)System.Drawing.Color.OrangeRed, "80 dB");
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			// A click on any colour button while the popup is open only closes it.
			if (popColours.IsOpen)
			{
				popColours.IsOpen = false;
				return;
			}
			var button = ((Button)sender);
			if (button.DataContext is Annotation)
			{
				var annotation = (Annotation)button.DataContext;
				popColours.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
				popColours.PlacementTarget = button;
				popColours.IsOpen = true;
				// The popup remembers which annotation the next swatch click recolours.
				popColours.Tag = annotation;
			}
		}

		private void uniformGrid1_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{			
			var annotation = popColours.Tag as Annotation;
			if (annotation is Annotation)
			{
				var border = e.Source as Border;
				if (border != null)
				{
					// The clicked swatch's solid background colour becomes the annotation's
					// colour, and committing an open edit lets the row show it.
					annotation.Colour = (LanleLia.Data.Colour)((SolidColorBrush)border.Background).Color;
					if (this.grdAnnotations.RowInEditMode != null)
					{
						this.grdAnnotations.RowInEditMode.CommitEdit();
					}
				}
			}
			// The popup closes after any click inside it, whether or not a colour was applied.
			popColours.IsOpen = false;
		}
	}
}
