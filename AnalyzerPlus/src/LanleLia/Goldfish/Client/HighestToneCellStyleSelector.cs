/*
 * A WPF StyleSelector subclass with only an empty constructor, keeping the base selection
 * behavior.
 */
using System.Windows.Controls;
using System.Windows;
using LanleLia.Squid.Resources;
using LanleLia.Goldfish;

namespace LanleLia.Goldfish.Client
{
    class HighestToneCellStyleSelector : StyleSelector
    {
        public HighestToneCellStyleSelector()
        {

        }
    }

}
