using System.ComponentModel;

namespace IsolineEditing
{
    /// <summary>
    /// Lets a tool expand in the PropertyGrid so that its properties can be edited in place.
    /// </summary>
    public class DeformerConverter : ExpandableObjectConverter
    {
    }
}
