using System.Windows.Forms;

namespace Plugin.ExportAVI
{
    /// <summary>
    /// The AVI export dialog the entry opens: the export dialog of Plugin.ExportForm with the source
    /// fixed to the open AVI recordings (ControlCenter's AVIExporter). Its title shows the messages
    /// it is given.
    /// </summary>
    public class PluginForm : Plugin.ExportForm.PluginForm
    {
        public PluginForm()
        {
            Text = "Export AVI";
            cbSource.SelectedItem = "AVI";
            cbSource.Enabled = false;
        }
    }
}
