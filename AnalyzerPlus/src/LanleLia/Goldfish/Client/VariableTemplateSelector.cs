/*
 * Chooses the edit template for one report variable entry from its Type text, loading the
 * templates from Resources.xaml.
 */
using LanleLia.Squid;
using LanleLia.Squid.Report;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;


namespace LanleLia.Goldfish.Client {

    public class VariableTemplateSelector : DataTemplateSelector {

        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            if (item is KeyValuePair<String, Report.VariableData>) {
                KeyValuePair<String, Report.VariableData> kvp = (KeyValuePair<String, Report.VariableData>)item;

                // The dictionary is loaded anew on every call. Type matching is exact and
                // case-sensitive, and Range is checked only for other types. A "Number" variable
                // with a Range therefore still gets the simple template, as does any other type
                // without one.
                ResourceDictionary res = new ResourceDictionary();
                res.Source = new Uri("Resources.xaml", UriKind.RelativeOrAbsolute);
                if (kvp.Value.Type == "Boolean") {
                    return (DataTemplate)res["BooleanVariableEditTemplate"];
                } else if (kvp.Value.Type == "Text") {
                    return (DataTemplate)res["TextVariableEditTemplate"];
                } else if (kvp.Value.Type == "Number") {
                    return (DataTemplate)res["SimpleVariableEditTemplate"];
                } else if (kvp.Value.Range != null) {
                    return (DataTemplate)res["RangeVariableEditTemplate"];
                } else {
                    return (DataTemplate)res["SimpleVariableEditTemplate"];
                }
            }
            // Other items get the base result, which is null.
            return base.SelectTemplate(item, container);
        }
    }

}
