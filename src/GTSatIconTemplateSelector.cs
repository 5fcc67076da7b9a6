/*
 * Picks a WPF data template for each item. A GTSatellite whose ServiceType starts with "Passive",
 * in any case, gets PassiveTemplate. Everything else, including a null ServiceType or an item that
 * is not a satellite, gets ActiveTemplate.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FlexNetWatcher
{
    public class GTSatIconTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ActiveTemplate { get; set; }
        public DataTemplate PassiveTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is GTSatellite satellite)
            {
                return satellite.ServiceType?.StartsWith("Passive", StringComparison.OrdinalIgnoreCase) == true
                    ? PassiveTemplate
                    : ActiveTemplate;
            }

            return ActiveTemplate;
        }
    }
}
