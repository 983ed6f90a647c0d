/*
 * The start-up splash form type: the type of MainForm's unused _busySplash field.
 */
using System.Windows.Forms;

namespace ElvaVan
{
    // Type of the unused MainForm._busySplash field; nothing shows it.
    internal sealed class StartupSplash : Form
    {
    }
}
