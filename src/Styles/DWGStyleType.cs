/*
 * IStyleGroup enumerates Style objects with a default, entity and style types, and name lookup by
 * id; DWGStyleType names drawing table kinds.
 */
using System;

namespace Telrarex.Styles {
    public interface IStyleGroup : System.Collections.Generic.IEnumerable<Style>, System.Collections.IEnumerable {
        Style DefaultStyle { get; set; }

        Guid DefaultStyleId { get; set; }

        Type EntityType { get; }

        System.Type StyleType { get; }

        string GetStyleName(Guid id);
    }

    enum DWGStyleType {
        TextStyle,
        DimensionStyle,
        LinetypeStyle,
        MLeaderStyle,
        TableStyle,
        LayerTableRecord
    }
}
