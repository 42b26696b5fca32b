/*
 * Holds one object or sensor parameter row. It carries the parameter's definition (name, type,
 * default, possible values, display data), the value to save, and the object and sensor the row
 * belongs to.
 */
namespace NORTALIN.Web
{
    public class ObjectParamClass
    {
        public ulong object_id;
        public ulong sensor_id;

        public int section;
        public string sys_name;
        public string name;
        public string def;
        public string possible_values;
        public string descr;
        public string value;
        public bool show;
        public bool show_vis = false;
        public int param_id;
        public int param_parent_id;
        public string design;
        public string type;
        public bool mandatory;
        public string icon;
        public string own;
        public bool vis_value = false;

        internal byte order = 255; 
    }
}
