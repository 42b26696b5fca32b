namespace NORTALIN.Web
{
    /// <summary>
    /// Тип видимого элемента РНИС для группы пользователей (f_users_rnis_visible.elem_type)
    /// </summary>
    public enum VisableElementList { owner, district }
}
