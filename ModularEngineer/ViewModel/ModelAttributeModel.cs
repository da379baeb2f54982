/*
 * Plain holder of one attribute row: its discipline, subsystem, attribute name and value as
 * strings, raising no change notices.
 */
namespace ModularEngineer.ViewModel
{
    public class ModelAttributeModel
    {
        //专业
        public string propertyTypeName
        {
            get; set;
        }
        //分系统
        public string propertySetName
        {
            get; set;
        }
        //属性名称
        public string propertyname
        {
            get; set;
        }
        //属性值
        public string value
        {
            get; set;
        }
    }
}
