// Stand-in for ObjectListView's BrightIdeasSoftware.OLVColumn (the ObjectListView library is not
// served): a column header whose text and image come from getters over the row's model object.
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
    public delegate object AspectGetterDelegate(object rowObject);
    public delegate object ImageGetterDelegate(object rowObject);

    public class OLVColumn : ColumnHeader
    {
        /// <summary>The text shown for a model; the model's ToString when not set.</summary>
        public AspectGetterDelegate AspectGetter { get; set; }

        /// <summary>The image of a model: an index into SmallImageList, or a key.</summary>
        public ImageGetterDelegate ImageGetter { get; set; }

        /// <summary>The column takes the width the other columns leave.</summary>
        public bool FillsFreeSpace { get; set; }

        public string GetStringValue(object rowObject)
        {
            object aspect = AspectGetter != null ? AspectGetter(rowObject) : rowObject;
            return aspect == null ? "" : aspect.ToString();
        }

        public object GetImage(object rowObject)
        {
            return ImageGetter != null ? ImageGetter(rowObject) : null;
        }
    }
}
