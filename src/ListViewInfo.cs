/*
 * Holds a sort property name and sort order, both starting as empty strings.
 */
namespace emlCheckW {
    internal class ListViewInfo {
        public string sortProperty { get; set; }
        public string sortOrder { get; set; }
     
        public ListViewInfo()
        {
            sortProperty = "";
            sortOrder = "";
        }
    }
}
