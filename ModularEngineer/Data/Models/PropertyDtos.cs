using ModularEngineer.ViewModel;
using System.Collections.Generic;

namespace ModularEngineer.Data.Models
{
    /// <summary>
    /// A distinct (group, name, value) of the custom properties, offered as suggestions.
    /// </summary>
    public class CustomPropertyValueDto : ModelAttributeModel
    {
    }

    /// <summary>
    /// A property row of a component. DataType tells where it comes from: 1 the model's own
    /// database, 2 a custom property of the project database (then id is ModelCustomProperty.id).
    /// </summary>
    public class ModelPropertyListDto : ModelAttributeModel
    {
        public int id { get; set; }
        public string externalId { get; set; }
        public int DataType { get; set; }
    }

    /// <summary>
    /// A property group and name.
    /// </summary>
    public class GroupPropertyDto
    {
        public string propertySetName { get; set; }
        public string propertyname { get; set; }
    }

    /// <summary>
    /// A property group and name with its source (see ModelPropertyListDto.DataType).
    /// </summary>
    public class PropertySetNameDto : GroupPropertyDto
    {
        public int DataType { get; set; }
    }

    /// <summary>
    /// The property groups and names found on the components under a tree node, and those
    /// components' ids.
    /// </summary>
    public class GroupPropertyResult
    {
        public List<GroupPropertyDto> propertys { get; set; } = new List<GroupPropertyDto>();
        public List<string> externalIds { get; set; } = new List<string>();
    }
}
