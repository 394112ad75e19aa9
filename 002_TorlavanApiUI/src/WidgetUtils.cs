/*
 * Provides two helpers over a tree of widget definitions: a deep copy made by a JSON round-trip,
 * and a depth-first search for a widget by id. FindById tests the node itself first, then recurses
 * into each child collection its container kind exposes, returning the first match in pre-order or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Torlavan.Api.UI.Serialization;

namespace Torlavan.Api.UI
{
    public static class WidgetUtils
    {
        public static WidgetDefinition CloneWidget(WidgetDefinition def)
        {
            // The copy is rebuilt from the serializer's output, so it shares no references with
            // the source; a null result from deserializing throws instead of being returned.
            var json = JsonSerializer.Serialize(def);
            return JsonSerializer.Deserialize<WidgetDefinition>(json) ?? throw new InvalidOperationException("Failed to clone WidgetDefinition");
        }
        
        public static WidgetDefinition? FindById(WidgetDefinition current, string id)
        {
            // Ordinal, case-insensitive: an id of "okbutton" finds a widget whose Id is
            // "OkButton".
            if (string.Equals(current.Id, id, StringComparison.OrdinalIgnoreCase)) 
                return current;

            // Check specific children arrays
            IEnumerable<WidgetDefinition>? children = null;

            switch (current)
            {
                case ModalDefinition md:
                    // Body children are searched before footer children, so on duplicate ids the
                    // body match wins.
                    foreach(var child in md.Children) {
                        var res = FindById(child, id);
                        if (res != null) return res;
                    }
                    foreach(var child in md.FooterChildren) {
                        var res = FindById(child, id);
                        if (res != null) return res;
                    }
                    return null;
                    
                case PanelDefinition pd:
                    // Header actions come before body children, giving them priority on duplicate
                    // ids.
                    foreach(var child in pd.HeaderActions) {
                        var res = FindById(child, id);
                        if (res != null) return res;
                    }
                    foreach(var child in pd.Children) {
                        var res = FindById(child, id);
                        if (res != null) return res;
                    }
                    // A WindowDefinition that reaches this case also has its footer searched,
                    // last.
                    if (current is WindowDefinition wd) {
                        foreach(var child in wd.FooterChildren) {
                            var res = FindById(child, id);
                            if (res != null) return res;
                        }
                    }
                    return null;
                    
                // These containers hold one child list each and share the loop below; a widget
                // matching no case leaves children null and yields null.
                case StackDefinition sd: children = sd.Children; break;
                case GridDefinition gd: children = gd.Children; break;
                case ScrollBoxDefinition sbd: children = sbd.Children; break;
                case TabContainerDefinition tcd: children = tcd.Children; break;
                case TabItemDefinition tid: children = tid.Children; break;
                case WrapPanelDefinition wpd: children = wpd.Children; break;
                case ResponsiveGridDefinition rgd: children = rgd.Children; break;
            }

            if (children != null)
            {
                foreach(var child in children)
                {
                    var res = FindById(child, id);
                    if (res != null) return res;
                }
            }

            return null;
        }
    }
}
