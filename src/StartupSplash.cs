using System.Windows.Forms;

namespace ElvaVan
{
    // Type of the unused MainForm._busySplash field; nothing shows it.
    internal sealed class StartupSplash : Form
    {
    }
}
