/*
 * Style selectors for tree view items pick each node's icon, and for some nodes its header
 * binding, from the type of the bound item. The base selector covers measurements, groups, people,
 * places and projects. InstrumentTreeCSS handles instruments, given either as objects or as keys
 * into an instrument dictionary, and passes everything else to the base. Each call builds a new
 * Style.
 */
using LanleLia.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LanleLia.Squid.Resources;

//http://www.telerik.com/community/forums/wpf/treeview/how-do-i-add-two-icons-to-a-radtreeviewitem-header-.aspx

namespace LanleLia.Goldfish.Client {
    class TreeContainerStyleSelector : StyleSelector {

        /// <summary>
        /// The container is cast to the tree view item type, so this selector only works on that
        /// tree. Person, Place and Project styles set only the image and leave the header to the
        /// default.
        /// </summary>
        public override Style SelectStyle(object item, System.Windows.DependencyObject container) {
            if (item is GoldfishMeasurement) {
                ((Telerik.Windows.Controls.RadTreeViewItem)container).IsLoadOnDemandEnabled = false;
                String img = ((GoldfishMeasurement)item).ImagePath;
                return new Style {
                    Setters = {
                        new Setter(Telerik.Windows.Controls.RadTreeViewItem.DefaultImageSrcProperty, img),
                        new Setter(HeaderedItemsControl.HeaderProperty, new Binding {Path = new PropertyPath("Description")}),
                    }
                };
            } else if (item is Group) {
                return new Style {
                    Setters = {
                        new Setter(Telerik.Windows.Controls.RadTreeViewItem.DefaultImageSrcProperty, ImageManager.GetPath("group")),
                        new Setter(HeaderedItemsControl.HeaderProperty, new Binding {Path = new PropertyPath("Name")}),
                    }
                };
            } else if (item is Person) {
                return new Style {
                    Setters = {
                        new Setter(Telerik.Windows.Controls.RadTreeViewItem.DefaultImageSrcProperty, ((Person)item).PictureThumbnail)
                    }
                };
            } else if (item is Place) {
                return new Style {
                    Setters = {
                        new Setter(Telerik.Windows.Controls.RadTreeViewItem.DefaultImageSrcProperty, ((Place)item).PictureThumbnail)
                    }
                };
            } else if (item is Project) {
                return new Style {
                    Setters = {
                        new Setter(Telerik.Windows.Controls.RadTreeViewItem.DefaultImageSrcProperty, ((Project)item).PictureThumbnail)
                    }
                };
            }
            // Other items get the base StyleSelector result, which is null, so the default
            // container style applies.
            return base.SelectStyle(item, container);
        }
    }


    /// <summary>
    /// The dictionary lets string items be resolved to instruments. The parameterless constructor
    /// leaves it null, and then only GoldfishInstrument items get a specific icon.
    /// </summary>
    class InstrumentTreeCSS : TreeContainerStyleSelector {
        Dictionary<String, GoldfishInstrument> instruments;

        public InstrumentTreeCSS() {
            this.instruments = null;
        }

        public InstrumentTreeCSS(Dictionary<String, GoldfishInstrument> instruments) {
            this.instruments = instruments;
        }

        /// <summary>
        /// Items are instruments, or their keys in the dictionary. The icon comes from the
        /// instrument's type, with colons removed before prefix matching. Unknown keys, unmatched
        /// prefixes or a null dictionary all fall back to the "instruments" image.
        /// </summary>
        public override Style SelectStyle(object item, System.Windows.DependencyObject container) {
            if (item is GoldfishInstrument || item is String) {
                String key = "instruments";
                GoldfishInstrument instrument = item as GoldfishInstrument;
                if (instrument == null && instruments != null && instruments.ContainsKey((String)item)) {
                    instrument = instruments[(String)item];
                }
                if (instrument != null) {
                    // For example, a type "CR:800" becomes "CR800" and gets the cr800 image, while
                    // a null type becomes empty and keeps the default. None of the tested prefixes
                    // overlap, so the check order does not change the result.
                    String type = (instrument.type ?? "").Replace(":", "");
                    if (type.StartsWith("CR15") || type.StartsWith("CR16") || type.StartsWith("CR17") || type.StartsWith("CR18") || type.StartsWith("CR19")) {
                        key = "optimus";
                    } else if (type.StartsWith("CR8")) {
                        key = "cr800";
                    } else if (type.StartsWith("CR11")) {
                        key = "dosebadge";
                    } else if (type.StartsWith("RC")) {
                        key = "reader";
                    }
                }
                return new Style {
                    Setters = {
                        new Setter(Telerik.Windows.Controls.RadTreeViewItem.DefaultImageSrcProperty, ImageManager.GetPath(key))
                    }
                };
            }
            // Items that are neither instruments nor strings use the base selector's type-based
            // styles.
            return base.SelectStyle(item, container);
        }
    }
}
