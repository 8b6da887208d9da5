/*
 * Builds a grid cell template from a GroupedMeasurement's Audit flag. True gives a 16x16
 * green-tick image with the verified tooltip, false gives a remove image with the failed tooltip,
 * and a null flag or any other kind of item gives an empty Border. A fresh template is built and
 * sealed on every call.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Resources;
using System.Windows.Media.Imaging;
using LanleLia.Squid.Languages;

namespace LanleLia.Goldfish.Client.SelectorConverter
{
    class AuditCellTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            GroupedMeasurement data = item as GroupedMeasurement;
            if (data != null)
            {
                bool? isAudit = data.Audit;
                // Null means there is no audit result, which falls through to the empty template
                // rather than to either icon.
                if (isAudit != null)
                {
                    DataTemplate template = new DataTemplate();
                    template.VisualTree = new FrameworkElementFactory(typeof(Image));
                    template.VisualTree.SetValue(Image.WidthProperty, 16.0);
                    template.VisualTree.SetValue(Image.HeightProperty, 16.0);

                    if (isAudit.Value)
                    {
                        template.VisualTree.SetValue(Image.SourceProperty, new BitmapImage(new Uri(ImageManager.GetPath("greentick"))));
                        template.VisualTree.SetValue(Image.ToolTipProperty, Language.AuditVerified);
                    }
                    else
                    {
                        template.VisualTree.SetValue(Image.SourceProperty, new BitmapImage(new Uri(ImageManager.GetPath("remove"))));
                        template.VisualTree.SetValue(Image.ToolTipProperty, Language.AuditVerifyFailed);
                    }
                    // Sealing fixes the template, so it cannot be changed after it is returned.
                    template.Seal();
                    return template;
                }
            }

            // A Border with no content keeps the cell blank while still returning a template, so
            // this method never returns null.
            DataTemplate emptyTemplate = new DataTemplate();
            emptyTemplate.VisualTree = new FrameworkElementFactory(typeof(Border));
            emptyTemplate.Seal();
            return emptyTemplate;
        }
    }
}
